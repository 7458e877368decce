/*
 * Matches when the ticket's numeric priority equals the configured Priority value exactly.
 */
namespace HelpDesk.BusinessLayer;

[Description("Ticket priority is...")]
public class PriorityCondition : AutomationCondition
{
	public int Priority { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		return (Priority == ticket.Priority);
	}
}
