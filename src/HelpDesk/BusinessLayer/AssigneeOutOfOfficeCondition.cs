/*
 * Matches when the ticket's assignee is flagged out of office, looking the user up by ID on each
 * check; unassigned tickets never match.
 */
namespace HelpDesk.BusinessLayer;

[Description("Ticket's assigned tech is 'out of office'")]
public class AssigneeOutOfOfficeCondition : AutomationCondition
{
	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		if (ticket.AssignedToUserID.HasValue)
		{
			var technician = UserUtils.GetUserInfoById(ticket.AssignedToUserID.Value);

			return technician.OutOfOffice;
		}

		return false;
	}
}
