/*
 * Runs the periodic automation pass for time-based rules. Run first prunes old trigger logs during
 * Saturday's early UTC hours, then, inside SqlApplicationLock.RunOrSkip, processes 'ticket not
 * updated' rules followed by 'ticket overdue' rules. ProcessIssuesAsync walks every instance that
 * has automation rules. For each one it loads candidate tickets and the (rule, ticket) pairs
 * already recorded in that trigger's log table, then hands each remaining pair to the rule.
 * Cancellation is checked between instances, after the ticket query and before each rule, and a
 * failure in one instance is logged and reported without stopping the others.
 */
using Dapper;
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer;

public class AutomationJob
{
	/// <summary>
	/// For each instance, deletes rows from both trigger log tables for tickets with status 3 that
	/// were resolved more than 30 days ago, pausing two seconds between the two deletes. The try
	/// wraps the whole loop, so the first error stops the remaining instances; the error is
	/// reported and not rethrown.
	/// </summary>
	private static async Task CleanUpOldLogs()
	{
		try
		{
			foreach (var instanceId in Instance.GetInstanceIDs())
			{
				using var cn = DBUtils.GetNewConnection();
				//delete old untriggered logs
				await cn.ExecuteAsync(@"delete OverdueAutomationLog
						from OverdueAutomationLog 
						join hdIssues on hdIssues.issueid = OverdueAutomationLog.IssueID 
						where hdIssues.InstanceID=@instanceId AND hdIssues.StatusID=3 and hdissues.ResolvedDate<getdate()-30",
					new { instanceId }, commandTimeout: 10);

				await Task.Delay(2000);

				await cn.ExecuteAsync(@"delete NonupdatedAutomationLog
						from NonupdatedAutomationLog 
						join hdIssues on hdIssues.issueid = NonupdatedAutomationLog.IssueID 
						where hdIssues.InstanceID=@instanceId AND hdIssues.StatusID=3 and hdissues.ResolvedDate<getdate()-30",
					new { instanceId }, commandTimeout: 10);
			}
		}
		catch (Exception ex)
		{
			// we don't care...
			ExceptionHandler.SendErrorReport(ex);
		}
	}

	public static async Task Run(CancellationToken cancellationToken)
	{
		var currTime = DateTime.UtcNow;
		// The check uses UTC: cleanup runs on every call made on a Saturday between 01:00 and
		// 02:59 UTC.
		if (currTime.DayOfWeek == DayOfWeek.Saturday && (currTime.Hour == 1 || currTime.Hour == 2))
		{
			await CleanUpOldLogs(); //sometime on weekend, do the automation logs cleanup. Once a day, max.
		}

		// Not-updated rules are processed before overdue rules, and both passes run as one unit
		// under the named lock.
		await SqlApplicationLock.RunOrSkip(async () =>
		{
			await ProcessIssuesAsync(TriggerType.TicketNotUpdated, cancellationToken);

			await ProcessIssuesAsync(TriggerType.TicketOverdue, cancellationToken);
		}, "Automation Job");
	}

	public static async Task ProcessIssuesAsync(TriggerType type, CancellationToken cancellationToken)
	{
		// Any other trigger type is ignored, since the query below only knows the LastUpdated and
		// DueDate columns and their two log tables.
		if (type != TriggerType.TicketNotUpdated && type != TriggerType.TicketOverdue)
		{
			return;
		}

		if (cancellationToken.IsCancellationRequested)
		{
			return;
		}

		List<int> distinctInstances;
		try
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// Only instances with at least one automation rule are visited; if this query fails,
			// nothing is processed in this call.
			distinctInstances = DBUtils.Query<int>(cn, "SELECT DISTINCT InstanceID FROM AutomationRules").AsList();
		}
		catch (Exception ex)
		{
			ExceptionHandler.LogException($"Error in automation job - {type} - initialization", ex);
			ExceptionHandler.SendErrorReport(ex);
			return;
		}

		string columnToCheck = type == TriggerType.TicketNotUpdated ? "LastUpdated" : "DueDate";
		string triggeredTable = type == TriggerType.TicketNotUpdated ? "NonupdatedAutomationLog" : "OverdueAutomationLog";

		foreach (var instanceId in distinctInstances)
		{
			try
			{
				//load all instance rules
				var allRulesByInstanceId = AutomationRule.GetRulesByInstanceId(instanceId);
				var instanceRules = allRulesByInstanceId.Where(r => r.Type == type);

				// Instances with no rules of this trigger type, and expired instances, are skipped
				// before any ticket query runs.
				if (!instanceRules.Any())
				{
					//no rules for this instance and trigger type - skip
					continue;
				}

				var instanceIdInt = instanceId;
				if (Instance.IsInstanceExpired(instanceIdInt)) continue;

				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}

				//"not updated for 30 minutes or more" is a hard condition here so we will always be filtering out recent tickets
				var dateThreshold = type == TriggerType.TicketNotUpdated
					? DateTimeUtils.GetCurrTime(instanceId).AddMinutes(-30)
					: DateTimeUtils.GetCurrTime(instanceId);

				IEnumerable<TicketBasicInfo> issuesToProcess;
				// Holds (rule, ticket) pairs already written to this trigger's log table; a pair
				// found here is skipped, so a rule does not re-fire for a ticket while its log row
				// exists.
				HashSet<(int /*ruleId*/, int /*ticketId*/)> ticketsAlreadyProcessed;
				// Tickets are picked by comparing LastUpdated or DueDate with dateThreshold. If
				// the instance clock reads 14:00, a not-updated pass takes tickets last updated
				// before 13:30 and an overdue pass takes tickets due before 14:00. Closed tickets
				// and negative statuses are excluded.
				using (var cn = DBUtils.GetNewOpenConnection())
				{
					//load tickets to process, and exit early if the app is shutting down
					issuesToProcess = DBUtils.Query<TicketBasicInfo>(cn, @$"SELECT Subject, IssueID as TicketID, CategoryID, IssueDate, DueDate, LastUpdated, Priority, InstanceID,
								AssignedToUserID, StatusID, UserID, UpdatedByUser, UpdatedForTechView, UpdatedByPerformer, StartDate, ResolvedDate, Origin, TimeSpentInSeconds
							FROM hdIssues WITH(NOLOCK)
							where hdIssues.StatusID<>{(int)IssueStatus.Closed}
							and hdIssues.StatusID>-1
							and hdIssues.InstanceID = @instanceId
							and hdIssues.{columnToCheck} < @dateThreshold"
						, new { instanceId, dateThreshold });

					if (cancellationToken.IsCancellationRequested)
					{
						return;
					}

					//load a list of already triggered rules for these tickets
					ticketsAlreadyProcessed = DBUtils.Query<
						(int ruleId, int issueId)
					>(cn, $"SELECT RuleID, IssueID FROM {triggeredTable} WHERE RuleID IN (SELECT RuleID FROM AutomationRules WHERE InstanceID=@instanceId)",
						new { instanceId }).ToHashSet();
				}

				foreach (var ticket in issuesToProcess)
				{
					// The ticket is wrapped once, and the same object is passed to every rule.
					var ticketDetails = AutomationTicketInfo.Create(ticket);

					foreach (var rule in instanceRules)
					{
						if (cancellationToken.IsCancellationRequested)
						{
							return;
						}

						if (ticketsAlreadyProcessed.Contains((rule.RuleID, ticket.TicketID)))
							continue; //already processed

						if (type == TriggerType.TicketOverdue)
						{
							// For overdue rules, a ticket whose DueDate is not before the
							// threshold, including a null DueDate, ends the rule loop for that
							// ticket through break, so none of its remaining rules are tried.
							if (!(ticketDetails.DueDate < dateThreshold))
							{
								break;
							}
						}

						// A rule that returns true is followed by a 35 ms pause; otherwise the
						// thread only yields.
						if (await rule.ProcessRuleAsync(ticketDetails))
						{
							await Task.Delay(35);
						}
						else
						{
							Thread.Yield();
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
				return;
			}
			catch (Exception ex)
			{
				// Other errors are logged with the trigger type and instance ID, and the loop
				// moves on to the next instance.
				ExceptionHandler.LogException($"Error in automation job - {type} - instanceid=" + instanceId, ex);
				ExceptionHandler.SendErrorReport(ex);
			}
		}
	}
}
