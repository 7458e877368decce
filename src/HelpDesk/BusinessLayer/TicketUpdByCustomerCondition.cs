/*
 * Matches exactly when the ticket's UpdatedByUser flag is set, with no other checks.
 */
namespace HelpDesk.BusinessLayer;

[Description("Ticket is 'updated by customer'")]
public class TicketUpdByCustomerCondition : AutomationCondition
{
	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		return ticket.UpdatedByUser;
	}
}
