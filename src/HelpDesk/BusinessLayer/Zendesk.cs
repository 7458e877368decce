/*
 * Imports users, tickets and comments from a remote help-desk REST API at the configured Domain
 * into the local database for one instance, running in the background. StartImport loads all
 * remote users first and fills _zendeskUsers, which maps each remote user ID to a local user ID,
 * then loads tickets and their comments and resolves each author through that map. Paged responses
 * are followed through their next_page links, and each page is fetched by GetJsonFromAPI with
 * retries. Any failure is passed to ImportUtils.CompleteImport at the end.
 */
using Dapper;
using Jitbit.Utils;
using Newtonsoft.Json;
using System.Net;

// api docs: https://developer.zendesk.com/rest_api/docs/core/introduction
namespace HelpDesk.BusinessLayer {
	public class Zendesk {
		/// <summary>
		/// Filled only by GetAndCreateAllUsers, so it must run before any ticket or comment lookup.
		/// </summary>
		private Dictionary<long, int> _zendeskUsers; //zendesk ID and local HD ID
		private int _defaultCategoryId;
		private int _instanceId;
		private string _currentUserEmail;
		/// <summary>
		/// Kept in a field so every helper and every retry can check it without passing it along.
		/// </summary>
		private CancellationToken _cancellationToken;

		public string Email { get; set; }
		public string Password { get; set; }
		public string Domain { get; set; }

		public Zendesk(string email, string password, string domain, int instanceId, string currentUserEmail) {
			Email = email;
			Password = password;
			Domain = domain;
			_instanceId = instanceId;
			_currentUserEmail = currentUserEmail;
		}

		/// <summary>
		/// Checks for a running import for this instance and throws if one is found, then queues
		/// StartImport and returns without waiting for it.
		/// </summary>
		public void ImportTickets() {
			if (ImportUtils.IsAnotherImportInProgress(_instanceId)) {
				throw new Exception("Another import is in progress. Please wait until it's completed and try again");
			}

			BackgroundLauncherService.QueueBackgroundWorkItem(StartImport);
		}

		private async Task StartImport(CancellationToken cancellationToken) {
			_cancellationToken = cancellationToken;
			var errors = new List<string>();
			try {
				var instanceSettings = HelpDesk.BusinessLayer.Settings.Get(_instanceId);
				_defaultCategoryId = instanceSettings.NewIssuesDefaultCategoryID;
				// With no default category set (ID below 1), the instance's first listed category
				// is used.
				if (_defaultCategoryId < 1) _defaultCategoryId = TicketCategories.GetCategories(_instanceId).First().CategoryID;

				_zendeskUsers = new();

				var url = string.Format("https://{0}.zendesk.com/api/v2/users.json", Domain);
				// Users must be imported first, because tickets and comments are only kept when
				// their remote author is already in _zendeskUsers.
				await GetAndCreateAllUsers(url);
				url = string.Format("https://{0}.zendesk.com/api/v2/tickets.json?start_time=0", Domain);
				await CreateTickets(url);
			} catch (Exception ex) {
				errors.Add(ex.Message + "\n\n" + ex.StackTrace);
			}

			// Runs even when an exception was caught, so the error list reaches CompleteImport and
			// the import is closed out either way.
			await ImportUtils.CompleteImport(_instanceId, _currentUserEmail, errors);
		}

		private async Task CreateTickets(string url) {
			dynamic results = await GetJsonFromAPI(url);

			var exceptions = new List<Exception>();
			using (var cn = DBUtils.GetNewOpenReportsConnection()) {
				foreach (var ticket in results.tickets) {
					// Stopping here returns without raising the errors already collected for this
					// page.
					if (_cancellationToken.IsCancellationRequested) return;

					try {
						// Tickets whose submitter is not in the map are skipped without any error.
						if (_zendeskUsers.TryGetValue((long)ticket.submitter_id, out var submitterId)) {
							var newId = cn.Query<int>(
							@"INSERT INTO hdIssues (UserID, CategoryID, Subject, Body, Priority, InstanceID, IssueDate, ResolvedDate, LastUpdated, StatusId)
					VALUES (@UserID, @CategoryID, @Subject, @Body, @Priority, @InstanceID, @IssueDate, @ResolvedDate, @LastUpdated, @Statusid)
					SELECT CAST(SCOPE_IDENTITY() as int)", new {
						UserID = submitterId,
						CategoryID = _defaultCategoryId,
						Subject = (string)ticket.subject,
						Body = (string)ticket.description,
						Priority = 0,
						InstanceID = _instanceId,
						IssueDate = (DateTime)ticket.created_at,
						ResolvedDate = (DateTime)ticket.updated_at,
						LastUpdated = (DateTime)ticket.updated_at,
						StatusId = 3,
					}, commandTimeout: 200).First();

							// Reuses the open connection, so each ticket's comments are inserted
							// straight after the ticket row, using the new local ID.
							await CreateComments((long)ticket.id, newId, cn);
						}
					} catch (Exception ex) {
						exceptions.Add(ex);
					}
				}
			}

			// The next page is imported before this page's errors are raised, so one bad ticket
			// does not stop later pages.
			if (!String.IsNullOrEmpty((string)results.next_page)) {
				await CreateTickets((string)results.next_page);
			}

			if (exceptions.Any()) {
				// Only the first error of this page is rethrown, and it ends up in StartImport's
				// error list.
				throw exceptions.First();
			}
		}

		private async Task CreateComments(long zendeskTicketId, int localTicketId, Microsoft.Data.SqlClient.SqlConnection cn) {
			var url = string.Format("https://{0}.zendesk.com/api/v2/tickets/{1}/comments.json", Domain, zendeskTicketId);
			dynamic results = await GetJsonFromAPI(url);

			foreach (var comm in results.comments) {
				if (_cancellationToken.IsCancellationRequested) return;

				// Comments by authors missing from the map are dropped without notice.
				if (_zendeskUsers.TryGetValue((long)comm.author_id, out var authorId)) {
					var newId = cn.Query<int>(
							@"INSERT INTO hdComments
					(IssueID, UserID, Body, ForTechsOnly, CommentDate, IsSystem, Recipients, InstanceID)
					VALUES (@IssueID, @UserID, @Body, @ForTechsOnly, @CommentDate, @IsSystem, @Recipients, @InstanceID)
					SELECT cast(@@IDENTITY as int)", new {
								IssueID = localTicketId,
								UserID = authorId,
								Body = (string)comm.body,
								ForTechsOnly = (bool)comm["public"] == false,
								CommentDate = (DateTime)comm.created_at,
								IsSystem = false,
								Recipients = "",
								InstanceID = _instanceId,
							}, commandTimeout: 200).First();
				}
			}
		}

		private async Task GetAndCreateAllUsers(string url) {
			dynamic results = await GetJsonFromAPI(url);
			foreach (var user in results.users) {
				if (_cancellationToken.IsCancellationRequested) return;

				var zendeskId = (long)user.id;
				// A missing email is replaced by a fixed placeholder address, so those users share
				// one lookup key.
				var email = (string)user.email ?? "no@email.com";
				if (!String.IsNullOrEmpty(email)) {
					//1) search according to email
					var userId = UserUtils.GetUserIDByEmail(email, _instanceId);
					//2) add to dic
					if (userId != 0) {
						// Lookup order is email first, then username, and only then a new user
						// with a random 15-character password.
						_zendeskUsers.Add(zendeskId, userId);
					} else {
						//check with username as well
						userId = UserUtils.GetUserIDByUsername(email, _instanceId);

						//3) add to dic
						if (userId != 0) {
							_zendeskUsers.Add(zendeskId, userId);
						} else {
							//4) add new user
							userId = UserUtils.AddNewUser(email,
								Jitbit.Utils.CryptoUtils.GenerateRandomCode(15), email, (string)user.name,
								null, null, null, null, _instanceId);
							_zendeskUsers.Add(zendeskId, userId);
						}
					}
				}
			}

			//redo for next_page
			if (!String.IsNullOrEmpty((string)results.next_page)) {
				await GetAndCreateAllUsers((string)results.next_page);
			}
		}

		/// <summary>
		/// Retries on empty responses and on most exceptions, waiting 10000 between tries. Starting
		/// from 0, the tenth failure raises triesNumber to 10 and returns null, so there are 10
		/// attempts in all.
		/// </summary>
		private async Task<dynamic> GetJsonFromAPI(string url, int triesNumber = 0) {
			try {
				var response = await Jitbit.Utils.JitbitHttpClient.SendAsync(new() {
					RequestUri = new Uri(url),
					BasicAuthorization = (Email, Password)
				}, 10000, _cancellationToken, validateAndLogResponse: true);

				if (!string.IsNullOrEmpty(response)) {
					triesNumber = 0;
					return JsonConvert.DeserializeObject<dynamic>(response);
				}
			} catch (HttpRequestException reqEx) {
				// Not found and unauthorized will not change on retry, so they are rethrown at
				// once.
				if (reqEx.StatusCode == HttpStatusCode.NotFound || reqEx.StatusCode == HttpStatusCode.Unauthorized) {
					throw;
				}
			} catch { }

			triesNumber++;
			if (triesNumber < 10) {
				await Task.Delay(10000, _cancellationToken);
				// A cancelled wait returns null rather than trying again.
				if (_cancellationToken.IsCancellationRequested) return null;
				return await GetJsonFromAPI(url, triesNumber);
			} else
				return null;
		}
	}
}
