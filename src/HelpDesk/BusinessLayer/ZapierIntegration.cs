/*
 * Manages Zapier webhook subscriptions for each instance. Subscribing stores a target URL per
 * event and sets the instance's integration flag. Polling returns the ten most recently updated
 * tickets. On a ticket event, a JSON payload is posted to every URL subscribed to that event. A
 * subscriber that replies 410 Gone is deleted, while other failures are reported and the loop
 * moves on. Each method opens and disposes its own connection.
 */
using Dapper;
using Jitbit.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
namespace HelpDesk.BusinessLayer
{
	public static class ZapierIntegration
	{
		public static int CreateSubscription(int instanceId, string eventName, string targetUrl)
		{
			int subId;
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				// Enum.Parse accepts only an EventType member name or a numeric string, else it
				// throws before anything is inserted. @@IDENTITY comes back as a decimal, hence
				// Query<decimal> and the cast to int.
				subId = (int)conn.Query<decimal>(@"INSERT INTO ZapierSubscriptions (InstanceID, EventID, TargetURL) VALUES(@instanceId, @eventId, @targetUrl) SELECT @@IDENTITY", new { instanceId, eventId = (int)Enum.Parse(typeof(EventType), eventName), targetUrl }).Single();
				conn.Execute("UPDATE Integrations SET ZapierEnabled = 1 WHERE InstanceID = @instanceId", new { instanceId });
			}
			return subId;
		}
		public static IEnumerable<ZapierTicketBasicInfo> GetTicketsForPolling(int instanceId)
		{
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				var tickets = conn.Query<ZapierTicketBasicInfo>(@"SELECT TOP 10 Subject, IssueID as TicketID, IssueID as id, CategoryID, IssueDate, DueDate, LastUpdated, Priority, hdIssues.InstanceID,
								AssignedToUserID, StatusID, UserID, UpdatedByUser, UpdatedForTechView
							FROM hdIssues WITH(NOLOCK)
							where hdIssues.InstanceID = @instanceId
							order by lastupdated desc", new { instanceId });
				// Dapper buffers results by default, so the URLs set here stay on the returned
				// list after the connection is disposed.
				foreach (var ticket in tickets)
					ticket.TicketURL = TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID);
				return tickets;
			}
		}
		/// <summary>
		/// The instance filter means an id belonging to another instance deletes nothing.
		/// </summary>
		public static void DeleteSubscription(int instanceId, int subscriptionId)
		{
			using (var conn = DBUtils.GetNewOpenConnection())
				conn.Execute("DELETE FROM ZapierSubscriptions WHERE SubscriptionID = @subscriptionId AND InstanceID = @instanceId", new { instanceId, subscriptionId });
		}
		// When event is triggered, we must find all webhook subscriptions for this instance and do POST to each
		public static void ProcessHooksForEvent(TicketBasicInfo ticketDetails, EventType eventType)
		{
			// Copies the ticket into the Zapier shape, with id repeating TicketID.
			var ticket = new ZapierTicketBasicInfo
			{
				Subject = ticketDetails.Subject,
				TicketID = ticketDetails.TicketID,
				CategoryID = ticketDetails.CategoryID,
				IssueDate = ticketDetails.IssueDate,
				DueDate = ticketDetails.DueDate,
				LastUpdated = ticketDetails.LastUpdated,
				Priority = ticketDetails.Priority,
				InstanceID = ticketDetails.InstanceID,
				UserID = ticketDetails.UserID,
				AssignedToUserID = ticketDetails.AssignedToUserID,
				StatusID = ticketDetails.StatusID,
				StatusName = ticketDetails.StatusName,
				UpdatedByPerformer = ticketDetails.UpdatedByPerformer,
				UpdatedByUser = ticketDetails.UpdatedByUser,
				UpdatedForTechView = ticketDetails.UpdatedForTechView,
				StartDate = ticketDetails.StartDate,
				id = ticketDetails.TicketID
			};
			ticket.TicketURL = TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID);
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				var hooks = conn.Query("SELECT * FROM ZapierSubscriptions WHERE InstanceID = @instanceId AND EventID = @eventId", new { instanceId = ticket.InstanceID, eventId = (int)eventType });
				// Serialized once and posted unchanged to every hook, as a one-element array.
				var jsonData = JsonConvert.SerializeObject(new[] { ticket });
				foreach (var hook in hooks)
				{
					using (var webClient = new WebClientWithTimeout())
					{
						try
						{
							string webHookUrl = hook.TargetURL;
							webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
							webClient.UploadString(webHookUrl, jsonData); //we don't even care about the response
						}
						catch (WebException webex)
						{
							// ProtocolError means the server answered with an error status. Only
							// 410 removes the subscription, and other statuses are ignored without
							// a report.
							if (webex.Status == WebExceptionStatus.ProtocolError)
							{
								var resp = webex.Response as HttpWebResponse;
								if (resp != null && resp.StatusCode == HttpStatusCode.Gone)
									DeleteSubscription(ticket.InstanceID, (int)hook.SubscriptionID); //remove expired subscription
							}
							else ExceptionHandler.SendErrorReport(webex);
						}
						catch (Exception e)
						{
							ExceptionHandler.SendErrorReport(e);
						}	
					}
				}
			}
		}
		public class ZapierTicketBasicInfo : TicketBasicInfo
		{
			public int id { get; set; } //required by Zapier
			public string TicketURL { get; set; } //required by Zapier
		}
		/// <summary>
		/// These numbers are stored as EventID in ZapierSubscriptions, so changing them would
		/// orphan existing rows.
		/// </summary>
		public enum EventType
		{
			TicketClosed = 0,
			TicketCreated = 1
		}
	}
}
