/*
 * Imports tickets, knowledge-base articles or users from CSV text into the current instance as
 * background work. Each entry point claims the instance through IsAnotherImportInProgress, which
 * refuses a second import while one runs, then hands its work to QueueImport, whose finally
 * releases the claim. The static _importInProgress list is the only state shared between requests
 * and is touched only under its own lock. The background work parses the CSV with TextFieldParser,
 * records per-row failures without stopping, and ends by emailing a summary to the user who
 * started the import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Threading;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace HelpDesk.Models
{
	public class ImportModel
	{
		/// <summary>
		/// Instance IDs with an import running. Because the list is static it spans all requests in
		/// the process, and an ID stays in it until CompleteImport removes it.
		/// </summary>
		private static List<int> _importInProgress { get; set; } = new List<int>();

		/// <summary>
		/// Returns true if the instance already has an import running; otherwise it records the
		/// instance as busy and returns false. Callers queue their work with QueueImport, which
		/// calls CompleteImport when it ends; else every later import for that instance is refused.
		/// </summary>
		private static bool IsAnotherImportInProgress(int instanceId)
		{
			// The Contains check and the add run under the same lock as CompleteImport.
			lock (_importInProgress)
			{
				if(_importInProgress.Contains(instanceId))
				{
					return true;
				}
				else
				{
					_importInProgress.Add(instanceId);
				}
			}

			return false;
		}

		private static void CompleteImport(int instanceId)
		{
			lock (_importInProgress)
			{
				if(_importInProgress.Contains(instanceId))
				{
					_importInProgress.Remove(instanceId);
				}
			}
		}

		/// <summary>
		/// Queues an import's background work and frees the instance when it ends, also when it throws.
		/// </summary>
		private static void QueueImport(int instanceId, Func<Task> import)
		{
			// The work is handed to BackgroundLauncherService instead of awaited here, so the
			// caller returns without waiting. The finally releases the instance whether the work
			// completes or throws.
			BackgroundLauncherService.QueueBackgroundWorkItem(async cancellationToken =>
			{
				try
				{
					await import();
				}
				finally
				{
					CompleteImport(instanceId);
				}
			});
		}

		public static void ImportFromCSV(string csv, string currentUserEmail)
		{
			// Every row is validated synchronously before anything is queued, so a bad file throws
			// to the caller and the instance is never marked busy.
			using (var parser = new TextFieldParser(new StringReader(csv)))
			{
				parser.TextFieldType = FieldType.Delimited;
				parser.SetDelimiters(",");
				while (!parser.EndOfData)
				{
					var fields = new string[0];

					try
					{
						//Processing row
						fields = parser.ReadFields();
						// This exception is not a MalformedLineException, so it passes out
						// unwrapped. A row with three fields stops validation with this message.
						if(fields.Count()<4)
						{
							throw new Exception("Every line must have at least 4 columns. This one has less: \n\n" + string.Join(",", fields));
						}
					}
					catch (MalformedLineException error)
					{
						// fields is still the empty array when ReadFields throws, so the parser's
						// own message carries the detail.
						throw new Exception("This line in your CSV file is invalid: \n\n " + string.Join(",", fields)+"\n\n"+error.Message);
					}
				}
			}

			// The instance is claimed only after validation passes. The ID is captured here and
			// passed into the background work.
			var instanceId = Jitbit.Utils.Instance.CurrentInstanceID;
			if (IsAnotherImportInProgress(instanceId))
			{
				throw new Exception("Another import is in progress. Please wait until it's completed and try again");
			}

			QueueImport(instanceId, () => BackgroundImportFromCSV(csv, instanceId, currentUserEmail));
		}

		/// <summary>
		/// Users, categories and ticket custom fields are loaded once into local lists. Those lists
		/// grow as rows create users and categories, so later rows reuse what earlier rows made.
		/// Columns are subject, body, requester email and category, then optional company names,
		/// assignee username, date and custom field values.
		/// </summary>
		private static async Task BackgroundImportFromCSV(string csv, int instanceId, string currentUserEmail)
		{
			//get all users in current helpdesk
			var model = new AdminUsersModel
			{
				ListMode = UserListMode.All,
				UsePaging = false
			};
			
			model.Search(instanceId);

			var allUsers = model.Users.ToList();
			var allCategories = TicketCategories.GetCategories(instanceId).ToList();

			//custom fields for this instance
			var customFields = CustomFields.GetCustomFields(instanceId, AccessType.ForAdminsOnly, false, 0, CustomFieldUsageType.Ticket);

			// Selection-combo options are loaded once, so each row can map its text to an option
			// ID without another query.
			foreach(var cf in customFields.Where(f => f.Type == CustomFieldType.SelectionCombo))
			{
				cf.SelectionComboOptions = CustomFields.GetFieldOptions(cf.FieldID, true).ToList();
			}

			using (var parser = new TextFieldParser(new StringReader(csv)))
			{
				parser.TextFieldType = FieldType.Delimited;
				parser.SetDelimiters(",");
				var errorMessages = new List<string>();
				while (!parser.EndOfData)
				{
					var fields = new string[0];
					//Processing row
					fields = parser.ReadFields();
					// ImportFromCSV already rejected rows with fewer than four fields, so this
					// check only guards the indexing below.
					if(fields.Length>=4)
					{
						string subj = fields[0];
						string body = fields[1];
						string email = fields[2];
						string categoryName = fields[3];
						string companyNames = fields.Length>4 ? fields[4] : null;
						string assigneeUsername = fields.Length > 5 ? fields[5] : null;

						try
						{								
							//optional date
							DateTime? dateUtc = null;
							// An unparsable date is ignored, and the ticket keeps the date it was
							// created with.
							if(fields.Length>6)
							{
								try
								{
									dateUtc = DateTime.Parse(fields[6]);
								}
								catch
								{ 
											
								}
							}
								
							var cfItems = new Dictionary<int, object>();
							if (fields.Length>7 && customFields.Any())
							{
								// Column i maps to customFields[i-7] in the order GetCustomFields
								// returned them, and columns past the field count are dropped.
								// Example: 10 columns and 2 fields read only columns 7 and 8.
								for (int i = 7; i < fields.Length && i-7 < customFields.Count(); i++)
								{
									if(customFields[i-7].Type == CustomFieldType.SelectionCombo)
									{
										// A combo value is stored as the ID of the option whose
										// text matches exactly, and as null when nothing matches.
										var selectedValue = customFields[i-7].SelectionComboOptions.Where(o => o.OptionValue == fields[i]).FirstOrDefault();
										fields[i] = selectedValue == null ? null : selectedValue.OptionID.ToString();
									}

									cfItems.Add(customFields[i-7].FieldID, fields[i]);
								}									
							}						


							//get user by email
							var existingUser = allUsers.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase) ||  string.Equals(u.Username, email, StringComparison.OrdinalIgnoreCase));
							var userID = 0;

							// The requester matches on Email or Username, ignoring case, and an
							// unknown one is created. The new entry in allUsers has only Email and
							// UserID set, so later rows find it by email but the assignee lookup
							// by username does not.
							if(existingUser == null)
							{
								userID = UserUtils.AddNewUser(email, CryptoUtils.GenerateRandomCode(8), email, "", "", "", "", "", instanceId, false);
								allUsers.Add(new UserInfo {Email = email, UserID = userID});
							}
							else
							{
								userID = existingUser.UserID;
							}

							//get the category
							var existingCategory = allCategories.FirstOrDefault(c => string.Equals(c.Name, categoryName, StringComparison.OrdinalIgnoreCase));
							var categoryID = 0;

							// Category names match ignoring case, so "Billing" and "billing" share
							// one category; a missing one is created and cached for later rows.
							if(existingCategory == null)
							{
								categoryID = TicketCategories.CreateCategory(categoryName, instanceId);
								allCategories.Add(new TicketCategory {Name = categoryName, CategoryID = categoryID});
							}
							else
							{
								categoryID = existingCategory.CategoryID;
							}

							if (!String.IsNullOrEmpty(companyNames))
							{
								UserUtils.UpdateUserCompanyByCompanyName(instanceId, userID, companyNames);
							}

							//optional: get assignee
							int? assigneeId = null;

							// An assignee username with no matching user leaves the ticket
							// unassigned and records no error.
							if(!string.IsNullOrEmpty(assigneeUsername))
							{
								var assignee = allUsers.FirstOrDefault(u => string.Equals(u.Username, assigneeUsername, StringComparison.OrdinalIgnoreCase));

								if(assignee != null)
								{
									assigneeId = assignee.UserID;
								}
							}

							//finally create a ticket
							int ticketID = await TicketUtils.AddNewTicketAsync(userID, categoryID, subj, body, (int)PriorityLevel.Normal,
									instanceId, null, null, cfItems, assigneeId, null);
							
							//manipulate the date if required
							if (dateUtc != null)
							{
								// The ticket is created first, its date is changed afterwards and
								// it is then closed, so imported tickets end up closed and carry
								// the CSV date.
								TicketUtils.ChangeTicketDate(ticketID, dateUtc.Value);
							}

							//close the ticket
							await TicketUtils.CloseIssue(ticketID, UserUtils.GetUserInfoById(UserUtils.CurrentUserID), true, true, null, false, false);
						}
						catch(Exception ex)
						{
							// Any failure in the row is recorded with the parser's line number,
							// and the loop goes on to the next row.
							errorMessages.Add("Line "+parser.LineNumber+": " + ex.Message);
						}
						
						// Sleeping blocks this thread; 1,000 valid rows add at least 100 seconds.
						Thread.Sleep(100); //prevents flooding the DB with writes
					}
				}

				parser.Close();							


				//send an email with results
				if(errorMessages.Any())
				{
					var errorMessage = "Ticket import has been completed with some errors:\n\n";

					foreach(var message in errorMessages)
					{
						errorMessage = errorMessage + message+"\n";
					}

					await SendMail.SendAsync(new[]{currentUserEmail}, "Ticket import completed with errors", errorMessage, instanceId, null);
				}
				else
				{
					await SendMail.SendAsync(new[]{currentUserEmail}, "Ticket import completed", "Ticket import has been successfully completed", instanceId, null);
				}

			}
		}



		/// <summary>
		/// Unlike the ticket import, rows are not checked before queueing, so every problem shows
		/// up only in the summary email.
		/// </summary>
		public static void ImportKbFromCSV(string csv, string currentUserEmail)
		{
			var currentInstanceId = Jitbit.Utils.Instance.CurrentInstanceID;

			if (IsAnotherImportInProgress(currentInstanceId))
			{
				throw new Exception("Another import is in progress. Please wait until it's completed and try again");
			}

			QueueImport(currentInstanceId, async () =>
			{
				// Categories are matched by exact, case-sensitive name here, so "Billing" and
				// "billing" become two categories.
				var allCategories = new CategoriesModel(currentInstanceId).Categories.ToList();
				var errorMessages = new List<string>();

				using (var parser = new TextFieldParser(new StringReader(csv)))
				{
					parser.TextFieldType = FieldType.Delimited;
					parser.SetDelimiters(",");
					while (!parser.EndOfData)
					{
						try
						{
							//Processing row
							var fields = parser.ReadFields();

							// Rows with fewer than three fields are recorded as errors and
							// skipped; fields after the third are ignored.
							if (fields.Length < 3)
							{
								throw new ArgumentOutOfRangeException(
									"Number of fields in the csv file supplied does not match the expected value. Make sure the file is in the correct format.");
							}

							var title = fields[0];
							var body = fields[1];
							var categoryName = fields[2];
							var existingCategory = allCategories.FirstOrDefault(c => c.Name == categoryName);
							var categoryID = 0;

							if (existingCategory == null)
							{
								categoryID = TicketCategories.CreateCategory(categoryName, currentInstanceId);
								allCategories.Add(new TicketCategory {Name = categoryName, CategoryID = categoryID});
							}
							else
							{
								categoryID = existingCategory.CategoryID;
							}


							// Angle brackets in title and body are replaced with entities, so the
							// CSV text is stored as text instead of markup.
							await KBUtils.CreateKBArticleAsync(Instance.CurrentInstanceID,
								UserUtils.CurrentUserID,
								categoryID,
								title.Replace("<", "&lt;").Replace(">", "&gt;"),
								body.Replace("<", "&lt;").Replace(">", "&gt;"), false);
						}
						catch (Exception ex)
						{
							//do not cancel import on invalid lines - just send an email afterwards
							errorMessages.Add("Line " + parser.LineNumber + ": " + ex.Message);
						}
					}

					parser.Close();

					if (errorMessages.Any())
					{
						var errorMessage = "KB import has been completed with some errors:\n\n";

						foreach (var message in errorMessages)
						{
							errorMessage = errorMessage + message+"\n";
						}

						await SendMail.SendAsync(new[] {currentUserEmail}, "KB import completed with errors", errorMessage, currentInstanceId, null);
					}
					else
					{
						await SendMail.SendAsync(new[] {currentUserEmail}, "KB import completed", "KB import has been successfully completed", currentInstanceId, null);
					}
				}
			});
		}


		internal static void ImportUsersCSV(string csvStr, bool sendWelcome, string currentUserEmail)
		{
			// The trial limit counts newline-separated pieces, so 100 lines ending in a newline
			// give 101 and are refused.
			if (Instance.IsTrial() && csvStr.Split('\n').Length > 100)
			{
				throw new Exception("You cannot import more than 100 users in a trial");
			}

			var instanceId = Jitbit.Utils.Instance.CurrentInstanceID;
			
			if (IsAnotherImportInProgress(instanceId))
			{
				throw new Exception("Another import is in progress. Please wait until it's completed and try again");
			}
				
			QueueImport(instanceId, async () =>
			{
				var importErrors = new List<string>();

				using (var parser = new TextFieldParser(new StringReader(csvStr)))
				{
					parser.TextFieldType = FieldType.Delimited;
					parser.SetDelimiters(",");
					while (!parser.EndOfData)
					{
						// ReadFields runs outside the try, so a malformed line ends the background
						// work before the summary email is sent; QueueImport still releases the
						// instance.
						var fields = parser.ReadFields();

						try
						{
							// Columns are name, surname, email, title, location, company, mobile
							// phone and office phone, each truncated to its limit except surname.
							// A row with fewer than eight fields throws on indexing and is
							// recorded as a line error.
							var name = fields[0] == null ? null : Jitbit.Utils.StringUtils.Truncate(fields[0], 200);
							var surename = fields[1];
							var email = fields[2] == null ? null : Jitbit.Utils.StringUtils.Truncate(fields[2], 200);
							var title = fields[3] == null ? null : Jitbit.Utils.StringUtils.Truncate(fields[3], 255);
							var location = fields[4] == null ? null : Jitbit.Utils.StringUtils.Truncate(fields[4], 255);
							var companyName = fields[5] == null ? null : Jitbit.Utils.StringUtils.Truncate(fields[5], 255);
							var mobilePhone = fields[6] == null ? null : Jitbit.Utils.StringUtils.Truncate(fields[6], 50);

							var officePhone = fields[7] == null ? null : Jitbit.Utils.StringUtils.Truncate(fields[7], 1000);

							// process the company name
							Dictionary<string, int?> companyLookup = new Dictionary<string, int?>();
							int? tryGetValue = null;
							// The lookup is created anew for each row, so every row that names a
							// company calls GetOrCreateCompanyByName.
							if(!String.IsNullOrEmpty(companyName) && !companyLookup.TryGetValue(companyName, out tryGetValue))
							{
								tryGetValue = UserUtils.GetOrCreateCompanyByName(instanceId, companyName);
								companyLookup.Add(companyName, tryGetValue);
							}
							int? companyId = tryGetValue;
							
							var userId = UserUtils.GetUserIDByEmail(email, instanceId);

							// A user found by email within the instance is updated; an ID of 0
							// means none was found, and a new user is created.
							if (userId == 0)
							{
								UserUtils.AddNewUser(name, surename, email, title, location, mobilePhone, officePhone, "", instanceId, sendWelcome, companyId);
							}
							else
							{
								UserUtils.UpdateUser(userId, name, email, title, location, "", mobilePhone, officePhone, "", (bool?) null, companyId, null);
							}
						}
						catch (Exception ex)
						{
							//do not cancel import on invalid lines - just send an email afterwards
							importErrors.Add("Line " + parser.LineNumber + ": " + ex.Message);
						}

						//prevents flooding the DB with writes
						Thread.Sleep(500);
					}

					parser.Close();

					if (importErrors.Any())
					{
						var errorMessage = "User import has been completed with some errors:\n\n";

						foreach (var message in importErrors)
						{
							errorMessage = errorMessage + message+"\n";
						}

						await SendMail.SendAsync(new[] {currentUserEmail}, "User import completed with errors", errorMessage, instanceId, null);
					}
					else
					{
						await SendMail.SendAsync(new[] {currentUserEmail}, "User import completed", "User import has been successfully completed", instanceId, null);
					}
				} // parser
			});
		}
	}


	
}
