/*
 * Imports contacts, tickets and ticket conversations from a Freshdesk account's v2 REST API into
 * one help desk instance as a queued background job. ImportTickets refuses to start while another
 * import is running and otherwise queues StartImport. StartImport picks a default category and
 * pulls contacts updated in the last two years, recording each Freshdesk contact id against a
 * local user id in a shared dictionary. It then pulls tickets and their conversations, inserting
 * them as issues and comments. Contacts must load first, because tickets and comments whose
 * requester or author is missing from that dictionary are skipped.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
	public class Freshdesk
	{
		private int _instanceId;
		private string _baseUrl;
		/// <summary>
		/// Filled by GetAndCreateUsers and read by GetTickets and GetComments, so contacts must be
		/// loaded before tickets.
		/// </summary>
		Dictionary<long, int> _users = new Dictionary<long, int>();
		private int _defaultCategoryId;
		public string ApiKey { get; set; }
		public string Domain { get; set; }
		private string _currentUserEmail;
		/// <summary>
		/// Set once per run in StartImport and used by every later request, delay and loop check.
		/// </summary>
		CancellationToken _cancellationToken;

		public Freshdesk(string apikey, string domain, int instanceId, string currentUserEmail)
		{
			ApiKey = apikey;
			Domain = domain;
			_instanceId = instanceId;
			_baseUrl = $"https://{Domain}.freshdesk.com/api/v2/";
			_currentUserEmail = currentUserEmail;
		}

		public void ImportTickets()
		{
			if (ImportUtils.IsAnotherImportInProgress(_instanceId, true))
				throw new Exception("Another import is in progress. Please wait until it's completed and try again");

			Jitbit.Utils.BackgroundLauncherService.QueueBackgroundWorkItem(StartImport);
		}

		private async Task StartImport(CancellationToken cancellationToken)
		{
			_cancellationToken = cancellationToken;
			var Errors = new List<string>();
			try
			{
				var settings = Settings.Get(_instanceId);
				// A value of -1 means no default is configured, so the first listed category is
				// used; First throws if the instance has none, which ends the import through the
				// catch below.
				_defaultCategoryId = settings.NewIssuesDefaultCategoryID;
				if (_defaultCategoryId == -1)
				{
					_defaultCategoryId = TicketCategories.GetCategories(_instanceId).First().CategoryID;
				}

				var twoYearsAgo = DateTime.UtcNow.AddYears(-2);
				string twoYearsAgoISO = twoYearsAgo.ToString("o"); // Converts the DateTime to its ISO 8601 representation as a string

				await GetAndCreateUsers(_baseUrl + "contacts?_updated_since=" + twoYearsAgoISO + "&per_page=100");

				await GetTickets(_baseUrl + "tickets?updated_since=" + twoYearsAgoISO + "&per_page=100");
			}
			catch (Exception e)
			{
				Errors.Add(e.Message + "\n\n" + e.StackTrace);
			}
			// Runs after both success and failure; on success the error list is empty.
			await ImportUtils.CompleteImport(_instanceId, _currentUserEmail, Errors);
		}

		public async Task GetAndCreateUsers(string url, int page = 1)
		{
			// Authenticates with the API key as user name and a fixed "X" as password;
			// throwOnError makes a failed response throw, which aborts the whole import.
			var str = (await JitbitHttpClient.SendAsync(new HttpMessage()
			{
				RequestUri = new Uri(url + "&page=" + page.ToString()),
				BasicAuthorization = (ApiKey, "X"),

				Headers = { { "Accept", "application/json" } }
			}, cancellationToken: _cancellationToken, throwOnError: true));

			dynamic data = JsonConvert.DeserializeObject(str);
			int count = 0;

			foreach (var item in data)
			{
				if (_cancellationToken.IsCancellationRequested)
					return;

				// A contact that is already mapped is counted but not processed again.
				if (!_users.ContainsKey((long)item.id))
				{
					if (!string.IsNullOrEmpty((string)item.email))	// we skip empty emails contacts
					{
						// if the user already exists, we don't need to create it
						var existingUserId = UserUtils.GetUserIDByEmail((string)item.email, _instanceId);
						if (existingUserId == 0)
						{
							var randomPassword = CryptoUtils.GenerateRandomCode(15, 4);
							existingUserId = UserUtils.AddNewUser((string)item.email, randomPassword, (string)item.email, (string)item.name, "", (string)item.phone, null, null, _instanceId, false, null);
						}

						_users.Add((long)item.id, existingUserId);
					}

				}
				count++;
			}

			// A full page of 100 means there may be more, so the next page is fetched recursively.
			// For example, 250 contacts take three requests of 100, 100 and 50 items. If the total
			// is an exact multiple of 100, one extra request returns an empty page and ends the
			// recursion.
			if (count == 100)
			{
				await Task.Delay(1000, _cancellationToken); // add a small delay to avoid rate limiting
				await GetAndCreateUsers(url, page + 1);
			}
		}

		private async Task GetTickets(string url, int page = 1)
		{
			var str = (await JitbitHttpClient.SendAsync(new HttpMessage()
			{
				RequestUri = new Uri(url + "&page=" + page.ToString()),
				BasicAuthorization = (ApiKey, "X"),
				Headers = { { "Accept", "application/json" } }
			}, cancellationToken: _cancellationToken, throwOnError: true));

			int ticketCount = 0;

			dynamic data = JsonConvert.DeserializeObject(str);
			using (var cn = DBUtils.GetNewOpenReportsConnection())
				foreach (var ticket in data)
				{
					if (_cancellationToken.IsCancellationRequested)
						return;

					// Tickets whose requester was never mapped, such as contacts without an email,
					// are skipped but still count toward the full-page check.
					if (_users.TryGetValue((long)ticket.requester_id, out var userId))
					{
						// Every ticket is stored with status 3, priority 0 and the default
						// category, and updated_at is used as both resolved and last-updated date;
						// the returned identity links the comments to the new issue.
						var result = cn.Query<int>(
							"INSERT INTO hdIssues (UserID, CategoryID, Subject, Body, Priority, InstanceID, IssueDate, ResolvedDate, LastUpdated, StatusId)\r\n\t\t\t\t\tVALUES (@UserID, @CategoryID, @Subject, @Body, @Priority, @InstanceID, @IssueDate, @ResolvedDate, @LastUpdated, @Statusid)\r\n\t\t\t\t\tSELECT CAST(SCOPE_IDENTITY() as int)",
							new { UserID = userId, CategoryID = _defaultCategoryId, Subject = (string)ticket.subject, Body = "<!--html-->" + (string)ticket.description, Priority = 0, InstanceID = _instanceId, IssueDate = (DateTime)ticket.created_at, ResolvedDate = (DateTime)ticket.updated_at, LastUpdated = (DateTime)ticket.updated_at, StatusId = 3 },
							commandTimeout: 200
							).First();

						// query & add all comments for this issue
						await GetComments((long)ticket.id, result, cn);
					}
					ticketCount++;

				}
			if (ticketCount == 100)
			{
				await Task.Delay(1000, _cancellationToken); // add a small delay to avoid rate limiting
				await GetTickets(url, page + 1);
			}

		}
		/// <summary>
		/// Fetches only the first page of up to 100 conversations per ticket.
		/// </summary>
		private async Task GetComments(long freshdeskId, int jitbitId, SqlConnection cn)
		{
			var str2 = (await JitbitHttpClient.SendAsync(new HttpMessage()
			{
				RequestUri = new Uri(_baseUrl + "" + "tickets/" + freshdeskId.ToString() + "/conversations" + "?per_page=100"),
				BasicAuthorization = (ApiKey, "X"),
				Headers = { { "Accept", "application/json" } }
			}, cancellationToken: _cancellationToken, throwOnError: true));

			dynamic data = JsonConvert.DeserializeObject(str2);
			foreach (var comment in data)
			{
				if (_cancellationToken.IsCancellationRequested)
					return;

				// Conversations by authors who are not mapped are dropped.
				if (_users.TryGetValue((long)comment.user_id, out var userId))
				{
					var result = cn.Query<int>(
						"INSERT INTO hdComments\r\n\t\t\t\t\t(IssueID, UserID, Body, ForTechsOnly, CommentDate, IsSystem, Recipients, InstanceID)\r\n\t\t\t\t\tVALUES (@IssueID, @UserID, @Body, @ForTechsOnly, @CommentDate, @IsSystem, @Recipients, @InstanceID)\r\n\t\t\t\t\tSELECT cast(@@IDENTITY as int)",
						new { IssueID = jitbitId, UserID = userId, Body = (string)comment.body_text, ForTechsOnly = !(bool)comment.@private, CommentDate = (DateTime)comment.created_at, IsSystem = false, Recipients = "", InstanceID = _instanceId },
						commandTimeout: 200
						).First();
				}
			}
			// Runs once per imported ticket, so a page of 100 mapped tickets waits at least 100
			// seconds plus the page delay.
			await Task.Delay(1000, _cancellationToken); // add a small delay to avoid rate limiting

		}
	}

}
