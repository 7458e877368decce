/*
 * Matches exactly when the ticket's UpdatedForTechView flag is set, with no other checks.
 */
namespace HelpDesk.BusinessLayer;

[Description("Ticket is 'updated for tech'")]
public class TicketUpdForTechCondition : AutomationCondition
{
	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		return ticket.UpdatedForTechView;
	}
}
