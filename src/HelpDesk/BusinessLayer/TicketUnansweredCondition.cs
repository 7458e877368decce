/*
 * Matches when the status is Unanswered or the ticket carries either the updated-by-user or the
 * updated-for-tech-view flag.
 */
namespace HelpDesk.BusinessLayer;

[Description("Ticket is 'unanswered'")]
public class TicketUnansweredCondition : AutomationCondition
{
	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		return ticket.StatusID == (int)IssueStatus.Unanswered
			|| ticket.UpdatedByUser
			|| ticket.UpdatedForTechView;
	}
}
