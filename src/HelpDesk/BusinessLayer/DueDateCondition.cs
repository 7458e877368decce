/*
 * Matches any ticket that has a due date, whatever its value.
 */
namespace HelpDesk.BusinessLayer;

[Description("Ticket due date is set")]
public class DueDateCondition : AutomationCondition
{
	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		return ticket.DueDate != null;
	}
}
