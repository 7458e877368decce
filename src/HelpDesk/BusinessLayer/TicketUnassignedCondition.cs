/*
 * Matches any ticket with no assigned user, whatever else is set on it.
 */
namespace HelpDesk.BusinessLayer;

[Description("Ticket is unassigned")]
public class TicketUnassignedCondition : AutomationCondition
{
	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		return ticket.AssignedToUserID == null;
	}
}
