/*
 * Matches when the ticket's status ID equals the configured StatusId exactly.
 */
namespace HelpDesk.BusinessLayer;

[Description("Ticket status is...")]
public class StatusCondition : AutomationCondition
{
	public int StatusId { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		return (StatusId == ticket.StatusID);
	}
}
