/*
 * Matches when the ticket's origin equals the configured TicketOrigin value, by direct enum
 * equality.
 */
namespace HelpDesk.BusinessLayer;

[Description("Ticket comes via...")]
public class OriginCondition : AutomationCondition
{
	public TicketOrigin Origin { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		return (ticket.Origin == Origin);
	}
}
