/*
 * Sends outgoing WhatsApp text messages, defines the classes that incoming WhatsApp webhook JSON
 * is read into, manages Zapier subscriptions, and holds one instance's integration settings.
 * SendMessage reads the instance's settings, builds the JSON body by hand and posts it to the
 * Graph API. The Zapier code stores a target URL per event, serves the ten most recently updated
 * open tickets for polling, and pushes a ticket as a one-element JSON array to every subscriber of
 * an event. IntegrationSettings is written back to the Integrations table, and the row is inserted
 * first when missing so the following UPDATE always has a row to change.
 */
using Dapper;
using Jitbit;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace HelpDesk.BusinessLayer
{
	public static partial class Integrations
	{
		public static partial class WhatsApp
		{
			/// <summary>
			/// Returns without sending when the user has no phone or the instance has WhatsApp
			/// turned off; send failures are reported and then rethrown to the caller.
			/// </summary>
			public static async Task SendMessage(UserInfo user, string text)
			{
				// This check comes before the settings lookup, so a user without a phone costs no
				// settings read.
				if (string.IsNullOrWhiteSpace(user.Phone))
					return;
				var integration = Settings.Get(user.InstanceID).Integration;
				if (!integration.WhatsAppEnabled) return;
				// The recipient number has every "+" and space removed, so "+12 345 678" becomes
				// "12345678". The text has its HTML stripped and is then
				// JavaScript-string-encoded, so quotes, backslashes and line breaks in it cannot
				// end the JSON string early.
				var payload = $@"{{
								  ""messaging_product"": ""whatsapp"",
								  ""to"": ""{user.Phone.Replace("+", "").Replace(" ", "")}"",
								  ""type"": ""text"",
								  ""text"": {{
									""body"": ""{HttpUtility.JavaScriptStringEncode(Jitbit.Utils.StringUtils.StripHTMLFast(text, false))}""
									}}
								}}";
				try
				{
					// The phone number id goes into the request path and the token into a Bearer
					// header; both come from the same instance settings that were checked above.
					await JitbitHttpClient.SendAsync(new HttpMessage()
					{
						RequestUri = new Uri("https://graph.facebook.com/v15.0/" + integration.WhatsAppPhoneNumberId + "/messages"),
						Headers = { { "Authorization", "Bearer " + integration.WhatsAppToken } },
						Method = HttpMethod.Post,
						Content = new StringContent(payload, Encoding.UTF8, "application/json")
					});
				}
				catch (Exception ex)
				{
					// The error is reported here and then rethrown, so the caller still sees the
					// failed send.
					ExceptionHandler.SendErrorReport(ex);
					throw;
				}
			}
		}

		/// <summary>
		/// Root of the incoming webhook body. Property names are lowercase to match the JSON keys,
		/// because System.Text.Json matches names case-sensitively when no options are given, as in
		/// ProcessIncomingMessage.
		/// </summary>
		public class WaPayload
		{
			public Entry[] entry { get; set; }
		}

		public class Entry
		{
			public string id { get; set; }
			public Change[] changes { get; set; }
		}

		public class Change
		{
			public Value value { get; set; }
			public string field { get; set; }
		}

		public class Value
		{
			public string messaging_product { get; set; }
			public Metadata metadata { get; set; }
			public Contact[] contacts { get; set; }
			/// <summary>
			/// Stays null for changes that carry no messages; the incoming handler skips those
			/// changes.
			/// </summary>
			public Message[] messages { get; set; }
		}

		public class Metadata
		{
			public string display_phone_number { get; set; }
			public string phone_number_id { get; set; }
		}

		public class Contact
		{
			public Profile profile { get; set; }
			public string wa_id { get; set; }
		}

		public class Profile
		{
			public string name { get; set; }
		}

		public class Message
		{
			/// <summary>
			/// The sender's number arrives without a leading plus; the handler adds it before
			/// looking up the user.
			/// </summary>
			public string from { get; set; }
			public string id { get; set; }
			public string timestamp { get; set; }
			/// <summary>
			/// Read by the handler only when type is "text".
			/// </summary>
			public Text text { get; set; }
			public string type { get; set; }
		}

		public class Text
		{
			public string body { get; set; }
		}

		public static class ZapierIntegration
		{
			/// <summary>
			/// Adds a lowercase id and a ticket link to the shared ticket fields, together with
			/// submitter fields filled from the joined hdUsers row when polling.
			/// </summary>
			public class ZapierTicketBasicInfo : AutomationTicketInfo
			{
				public int id { get; set; }

				public string TicketURL { get; set; }

				public string SubmitterEmail { get; set; }
				public string SubmitterUserName { get; set; }
				public string SubmitterFullName { get; set; }
			}

			/// <summary>
			/// The numeric value of each member is stored as EventID: TicketClosed is 0 and
			/// TicketCreated is 1 by declaration order, so reordering these members changes what
			/// stored subscriptions mean.
			/// </summary>
			public enum EventType
			{
				TicketClosed,
				TicketCreated
			}

			public static int CreateSubscription(int instanceId, string eventName, string targetUrl)
			{
				int subscriptionId;
				using (var conn = DBUtils.GetNewOpenConnection())
				{
					subscriptionId = (int)DBUtils.Query<decimal>(conn, "INSERT INTO ZapierSubscriptions (InstanceID, EventID, TargetURL) VALUES(@instanceId, @eventId, @targetUrl) SELECT @@IDENTITY", new { instanceId, eventId = (int)Enum.Parse(typeof(EventType), eventName), targetUrl }).Single();
					conn.Execute("UPDATE Integrations SET ZapierEnabled = 1 WHERE InstanceID = @instanceId", new { instanceId });
					Settings.Get(instanceId).Integration.ZapierEnabled = true;
				}

				return subscriptionId;
			}

			/// <summary>
			/// Returns at most ten tickets of the instance, newest LastUpdated first, leaving out
			/// status 3 and any StatusID not above -1.
			/// </summary>
			public static IEnumerable<ZapierTicketBasicInfo> GetTicketsForPolling(int instanceId)
			{
				using (var conn = DBUtils.GetNewOpenConnection())
				{
					var tickets = DBUtils.Query<ZapierTicketBasicInfo>(conn, @"SELECT TOP 10 hdIssues.IssueID as TicketID, hdIssues.UserID, hdIssues.AssignedToUserID,
						hdIssues.IssueDate, hdIssues.Subject, hdIssues.Body, hdIssues.StatusID, hdIssues.Priority,
						hdIssues.StatusID, hdIssues.CategoryID, hdIssues.DueDate, 
						hdIssues.ResolvedDate, hdIssues.TimeSpentInSeconds, hdIssues.StartDate, hdIssues.StartDate,
						hdIssues.UpdatedByUser, hdIssues.UpdatedByPerformer, hdIssues.UpdatedForTechView, hdIssues.LastUpdated,
						hdIssues.Origin, hdUsers.Email as SubmitterEmail, hdUsers.UserName as SubmitterUserName, hdUsers.FirstName + ' ' + hdUsers.LastName as SubmitterFullName
							FROM hdIssues WITH(NOLOCK)
							JOIN hdUsers ON hdUsers.UserID = hdIssues.UserID
							where hdIssues.InstanceID = @instanceId and hdIssues.StatusID > -1 and hdIssues.StatusID <> 3
							order by lastupdated desc", new { instanceId }).ToList();

					foreach (var ticket in tickets)
					{
						// id and TicketURL are not columns of the query, so they are filled per
						// ticket after loading.
						ticket.id = ticket.TicketID;
						ticket.TicketURL = TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID, null, null);
					}

					return tickets;
				}
			}

			/// <summary>
			/// Filtering on InstanceID as well means a subscription id belonging to another
			/// instance deletes nothing.
			/// </summary>
			public static void DeleteSubscription(int instanceId, int subscriptionId)
			{
				using (var conn = DBUtils.GetNewOpenConnection())
				{
					conn.Execute("DELETE FROM ZapierSubscriptions WHERE SubscriptionID = @subscriptionId AND InstanceID = @instanceId", new { instanceId, subscriptionId });
				}
			}

			/// <summary>
			/// Copies the ticket into the Zapier shape, loads this instance's subscriptions for the
			/// event, and posts the same payload to each one in turn. A failing hook does not stop
			/// the remaining hooks.
			/// </summary>
			public static async Task ProcessHooksForEvent(AutomationTicketInfo ticketDetails, ZapierIntegration.EventType eventType)
			{
				ZapierTicketBasicInfo ticket = PropMapper.From(ticketDetails);
				ticket.id = ticket.TicketID;
				ticket.TicketURL = TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID, null, null);

				IEnumerable<dynamic> zapierHooks;
				using (var conn = DBUtils.GetNewOpenConnection())
				{
					// Dapper buffers query results by default, so the rows stay readable after the
					// connection is disposed at the end of this block.
					zapierHooks = conn.Query("SELECT * FROM ZapierSubscriptions WHERE InstanceID = @instanceId AND EventID = @eventId", new { ticket.InstanceID, eventId = (int)eventType });
				}

				// Serialized once before the loop and sent as a one-element array to every hook.
				var payload = JsonConvert.SerializeObject(new[] { ticket });
				foreach (var hook in zapierHooks)
				{
					string targetUrl = (string)hook.TargetURL;
					try
					{
						await JitbitHttpClient.SendAsync(new HttpMessage()
						{
							RequestUri = new Uri(targetUrl),
							Method = HttpMethod.Post,
							Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json")
						});
					}
					catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Gone)
					{
						// A 410 Gone reply removes that subscription, so later events are no
						// longer sent to this URL.
						DeleteSubscription(ticket.InstanceID, (int)hook.SubscriptionID);
					}
					catch (Exception ex)
					{
						// Any other failure is only reported, and the loop moves on to the next
						// hook.
						ExceptionHandler.SendErrorReport(ex);
					}
				}
			}
		}

		/// <summary>
		/// Each member has an explicit number, so reordering the members does not change the value
		/// passed with it, as in the Vso work item link.
		/// </summary>
		public enum IntegrationDataType
		{
			Asana = 0,
			Github = 1,
			Bitbucket = 2,
			Jira = 3,
			Harvest = 4,
			Trello = 5,
			Vso = 6,
			GitLab = 7,
			Basecamp = 8,
			ClickUp = 9,
			SnipeIt = 10,
			Lansweeper = 11
		}
	}

	/// <summary>
	/// Text fields up to LansweeperSiteId that have initializers start as empty strings, while the
	/// later text fields without initializers start as null.
	/// </summary>
	[MapDataReader.GenerateDataReaderMapper]
	public class IntegrationSettings
	{
		public int InstanceID { get; set; }
		public bool BitbucketEnabled { get; set; }
		public string BitbucketUsername { get; set; } = "";
		public string BitbucketPassword { get; set; } = "";
		public bool JiraEnabled { get; set; }
		public string JiraUsername { get; set; } = "";
		public string JiraPassword { get; set; } = "";
		public string JiraUrl { get; set; } = "";
		public bool DropboxEnabled { get; set; }
		public bool SlackEnabled { get; set; } = false;
		public string SlackWebhookURL { get; set; } = "";
		public bool GitHubEnabled { get; set; }
		public string GitHubUsername { get; set; } = "";
		public string GitHubPassword { get; set; } = "";
		public string GithubEnterpriseUrl { get; set; } = "";
		public string GitHubToken { get; set; } = "";

		public bool UserLookupEnabled { get; set; }

		public bool UserLookupBasicAuthEnabled { get; set; }

		public string UserLookupURL { get; set; } = "";
		public string UserLookupUsername { get; set; } = "";
		public string UserLookupPassword { get; set; } = "";

		public bool AsanaEnabled { get; set; } = false;
		public string AsanaAccessToken { get; set; } = "";
		public string AsanaRefreshToken { get; set; } = "";

		public bool TrelloEnabled { get; set; } = false;

		public bool VSOEnabled { get; set; } = false;
		public bool VSOSelfHosted { get; set; } = false;
		public string VSOAccountName { get; set; } = "";
		public string VSOUsername { get; set; } = "";
		public string VSOToken { get; set; } = "";
		public string VSOCollectionName { get; set; } = "";

		public bool HarvestEnabled { get; set; } = false;
		public string HarvestUsername { get; set; } = "";
		public string HarvestPassword { get; set; } = "";
		public string HarvestAccount { get; set; } = "";

		public bool ZapierEnabled { get; set; }

		public bool GoogleDriveEnabled { get; set; }

		public bool HighriseEnabled { get; set; }
		public string HighriseUrl { get; set; } = "";
		public string HighriseToken { get; set; } = "";

		public bool GitLabEnabled { get; set; }
		public string GitLabToken { get; set; } = "";
		public string GitLabBaseUrl { get; set; } = "";

		public bool SurveyMonkeyEnabled { get; set; }
		public string SurveyMonkeyToken { get; set; } = "";

		public bool StripeEnabled { get; set; }
		public string StripeToken { get; set; } = "";

		public bool BasecampEnabled { get; set; }
		public string BasecampToken { get; set; } = "";
		public string BasecampAccID { get; set; } = "";

		public bool MsTeamsEnabled { get; set; }
		public string MsTeamsWebhookUrl { get; set; } = "";

		public bool OneDriveEnabled { get; set; }

		public bool BoxEnabled { get; set; }

		public bool TeamViewerEnabled { get; set; }
		public int? TeamViewerFieldID { get; set; }
		public bool ClickUpEnabled { get; set; }
		/// <summary>
		/// The name must stay identical to the column and parameter in UpdateIntegrationSettings,
		/// because Dapper binds parameters by property name.
		/// </summary>
		public string ClieckUpToken { get; set; }
		public bool WhatsAppEnabled { get; set; }
		public string WhatsAppPhoneNumberId { get; set; }
		public string WhatsAppToken { get; set; }
		public bool SnipeItEnabled { get; set; }
		public string SnipeItUrl { get; set; }
		public string SnipeItToken { get; set; }
		public bool GPTEnabled { get; set; }
		public string GPTApiKey { get; set; }
		public bool GPTIncludeKB { get; set; } = false;

		public bool LansweeperEnabled { get; set; }
		public string LansweeperToken { get; set; }
		public string LansweeperSiteId { get; set; }

		/// <summary>
		/// Returns ticket-level integration data only for a tech user and only when at least one of
		/// the listed integrations is enabled; in every other case, and when the ticket has no row,
		/// the result is empty.
		/// </summary>
		public Dictionary<string, string?> GetIntegrationsData(int ticketId)
		{
			if (UserUtils.IsCurrentUserTech() && (AsanaEnabled || BitbucketEnabled || GitHubEnabled || GitLabEnabled || BasecampEnabled || JiraEnabled || TrelloEnabled || VSOEnabled || HarvestEnabled || ClickUpEnabled || SnipeItEnabled || LansweeperEnabled))
			{
				using (var conn = DBUtils.GetNewOpenConnection())
				{
					var res = (IDictionary<string, object>)conn.Query("SELECT * FROM IntegrationTicketData WHERE IssueID=@ticketId", new Params { ["ticketId"] = ticketId }).FirstOrDefault();
					if (res == null)
						return new Dictionary<string, string?>();
					// Each column of the row becomes a key; values that are not strings, including
					// database nulls, become null because of the "as string" cast.
					var dict = res.ToDictionary(p => p.Key, p => p.Value as string);
					// IssueID is the lookup key rather than integration data, so it is removed
					// from the result.
					dict.Remove("IssueID");
					return dict;
				}
			}

			return new Dictionary<string, string?>();
		}

		/// <summary>
		/// Saves every listed setting of this instance; Dapper takes each parameter from the
		/// property of the same name on this object.
		/// </summary>
		public void UpdateIntegrationSettings()
		{
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				// Inserts an empty row for the instance first when none exists, because the UPDATE
				// below changes nothing without a row.
				if (!DBUtils.Query<int>(conn, "SELECT InstanceID FROM Integrations WHERE InstanceID=@InstanceID", new { InstanceID }).Any())
					conn.Execute("INSERT INTO Integrations(InstanceID) VALUES (@InstanceID)", new { InstanceID });

				conn.Execute(@"UPDATE Integrations SET 
					BitbucketEnabled=@BitbucketEnabled,
					BitbucketUsername=@BitbucketUsername,
					BitbucketPassword=@BitbucketPassword,
					JiraEnabled=@JiraEnabled,
					JiraUsername=@JiraUsername,
					JiraPassword=@JiraPassword,
					JiraUrl=@JiraUrl,
					DropboxEnabled=@DropboxEnabled,
					SlackEnabled = @SlackEnabled,
					SlackWebhookURL = @SlackWebhookURL,
					GitHubEnabled=@GitHubEnabled,
					GitHubUsername=@GitHubUsername,
					GitHubPassword=@GitHubPassword,
					GitHubToken=@GitHubToken,
					GithubEnterpriseUrl=@GithubEnterpriseUrl,
                    UserLookupURL = @UserLookupURL,
                    UserLookupEnabled = @UserLookupEnabled,
					UserLookupBasicAuthEnabled = @UserLookupBasicAuthEnabled,
					UserLookupUsername = @UserLookupUsername,
					UserLookupPassword = @UserLookupPassword,
					AsanaEnabled = @AsanaEnabled,
					AsanaAccessToken = @AsanaAccessToken,
					AsanaRefreshToken = @AsanaRefreshToken,
					TrelloEnabled = @TrelloEnabled,
					VSOEnabled = @VSOEnabled,
					VSOSelfHosted = @VSOSelfHosted,
					VSOAccountName = @VSOAccountName,
					VSOUsername = @VSOUsername,
					VSOToken = @VSOToken,
					HarvestEnabled = @HarvestEnabled,
					HarvestUsername = @HarvestUsername,
					HarvestPassword = @HarvestPassword,
					HarvestAccount = @HarvestAccount,
					ZapierEnabled = @ZapierEnabled,
					GoogleDriveEnabled=@GoogleDriveEnabled,
					HighriseEnabled = @HighriseEnabled,
					HighriseUrl = @HighriseUrl,
					HighriseToken = @HighriseToken,
					GitLabEnabled = @GitLabEnabled,
					GitLabToken = @GitLabToken,
					GitLabBaseUrl = @GitLabBaseUrl,
					VSOCollectionName = @VSOCollectionName,
					SurveyMonkeyEnabled = @SurveyMonkeyEnabled,
					SurveyMonkeyToken = @SurveyMonkeyToken,
					StripeEnabled = @StripeEnabled,
					StripeToken = @StripeToken,
					BasecampEnabled = @BasecampEnabled,
					BasecampToken = @BasecampToken,
					BasecampAccID = @BasecampAccID,
					MsTeamsEnabled = @MsTeamsEnabled,
					MsTeamsWebhookUrl = @MsTeamsWebhookUrl,
					OneDriveEnabled = @OneDriveEnabled,
					BoxEnabled = @BoxEnabled,
					TeamViewerEnabled = @TeamViewerEnabled,
					TeamViewerFieldID = @TeamViewerFieldID,
					ClickUpEnabled=@ClickUpEnabled,
					ClieckUpToken=@ClieckUpToken,
					WhatsAppEnabled=@WhatsAppEnabled,
					WhatsAppPhoneNumberId=@WhatsAppPhoneNumberId,
					WhatsAppToken=@WhatsAppToken,
					SnipeItEnabled=@SnipeItEnabled,
					SnipeItUrl=@SnipeItUrl,
					SnipeItToken=@SnipeItToken,
					GPTEnabled=@GPTEnabled,
					GPTApiKey=@GPTApiKey,
					GPTIncludeKB=@GPTIncludeKB,
					LansweeperEnabled=@LansweeperEnabled,
					LansweeperToken=@LansweeperToken,
					LansweeperSiteId=@LansweeperSiteId
					WHERE InstanceID=@InstanceID", this);
			}
		}
	}
}
