/*
 * Matches exactly when the ticket's UpdatedByPerformer flag is set, with no other checks.
 */
namespace HelpDesk.BusinessLayer;

[Description("Ticket is 'updated by tech'")]
public class TicketUpdByTechCondition : AutomationCondition
{
	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		return ticket.UpdatedByPerformer;
	}
}
