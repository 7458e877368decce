/*
 * Runs two maintenance passes over every instance returned by GetInstanceIDs. FindAndCloseTickets
 * closes tickets with StatusID 2 that have been idle longer than DaysToCloseAfter.
 * DeleteClosedTickets deletes tickets with StatusID 3 older than DaysToDeleteAfter, in batches of
 * up to 500. Both read the ticket IDs on a short-lived connection, then handle the tickets one by
 * one, checking the token before and after each ticket and pausing between them.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;

namespace HelpDesk.BusinessLayer
{
	public class TicketAutoCloser
	{
		public static async Task FindAndCloseTickets(CancellationToken cancellationToken)
		{
			foreach (var instanceId in Jitbit.Utils.Instance.GetInstanceIDs())
			{
				var settings = Settings.Get(instanceId);
				// A setting of zero or less turns auto-closing off for this instance.
				if (settings.DaysToCloseAfter <= 0) continue;

				IEnumerable<int> list;
				using (var connection = DBUtils.GetNewOpenConnection())
				{
					// Only tickets with no due date qualify, and only when their flags show an
					// update by the performer and none by the user or for the tech view.
					list = DBUtils.Query<int>(connection, @"SELECT hdIssues.IssueID
							FROM hdIssues WITH(NOLOCK)
							WHERE hdIssues.StatusID=2 
							AND hdIssues.LastUpdated < dateadd(day, -@DaysToCloseAfter, getdate())
							AND hdIssues.DueDate is null
							AND hdIssues.InstanceID = @instanceId
							AND hdIssues.UpdatedForTechView=0
							AND hdIssues.UpdatedByPerformer=1
							AND hdIssues.UpdatedByUser=0", new { instanceId, settings.DaysToCloseAfter });
				}

				foreach (int issueID in list)
				{
					if (cancellationToken.IsCancellationRequested) return;
					await TicketUtils.CloseIssue(issueID, null, false, true, TicketEventDescription.GetEventDescription(TicketEvents.CloseTicket, instanceId) + " [automatically - inactivity]", false, true);
					if (cancellationToken.IsCancellationRequested) return;
					// Passing the token makes the delay throw on cancellation instead of returning
					// quietly.
					await Task.Delay(500, cancellationToken); //send out HALF-SECOND APART to make sure emails are sent with fractions of seconds apart
				}
			}
		}

		public static async Task DeleteClosedTickets(CancellationToken cancellationToken)
		{
			var instanceIds = Jitbit.Utils.Instance.GetInstanceIDs();
			var startTime = Environment.TickCount64; //to prevent infinite cycles
			int count = 0;

			// Each pass drops instances that have no work left, so the loop ends when none remain
			// or after 7,200,000 ms.
			while (instanceIds.Any() && Environment.TickCount64 - startTime < 2 * 60 * 60 * 1000) //timeout in 2 hours 
			{
				// Walking the list backwards lets RemoveAt drop an instance without skipping the
				// next one.
				for (int i = instanceIds.Count - 1; i >= 0; i--)
				{
					if (cancellationToken.IsCancellationRequested) return;

					var instanceID = instanceIds[i];
					var settings = Settings.Get(instanceID);

					if (settings.DaysToDeleteAfter <= 0 || settings.DaysToDeleteAfter > 9999) //if not specified, or "mistake" value
					{
						instanceIds.RemoveAt(i);
						continue;
					}

					List<int> list;

					using (var connection = DBUtils.GetNewOpenConnection())
					{
						// Tickets still listed in hdIssueSchedule are kept; with DaysToDeleteAfter
						// set to 30, only tickets last updated more than 31 days ago are selected.
						list = DBUtils.Query<int>(connection, @"SELECT TOP 500 hdIssues.IssueID
							FROM hdIssues WITH(NOLOCK)
							WHERE hdIssues.StatusID=3
							AND hdIssues.InstanceID = @instanceId
							AND hdIssues.IssueID NOT IN (SELECT IssueID FROM hdIssueSchedule)
							AND hdIssues.LastUpdated < dateadd(day, -@DaysToDeleteAfter, getdate())",
							new { instanceId = instanceID, DaysToDeleteAfter = settings.DaysToDeleteAfter + 1 }).AsList(); //add 1 day, just for safety
					}

					if (!list.Any())
					{
						instanceIds.RemoveAt(i);
						continue;
					}

					foreach (var issueID in list)
					{
						if (cancellationToken.IsCancellationRequested) return;

						await TicketUtils.DeleteTicketAsync(issueID, true, false);
						count++;

						if (cancellationToken.IsCancellationRequested) return;
						await Task.Delay(200, cancellationToken); //delay 0.2 second between tickets. Spread the load
					}
				}
			}

			ExceptionHandler.LogDebugInfo($"TicketAutoDeleter finished - deleted {count} tickets");
		}
	}
}
