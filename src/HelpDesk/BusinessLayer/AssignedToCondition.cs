/*
 * Matches a ticket whose assigned user equals the configured UserID; an unassigned ticket never
 * matches.
 */
namespace HelpDesk.BusinessLayer;

[Description("Ticket is assigned to...")]
public class AssignedToCondition : AutomationCondition
{
	public int UserID { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		if (ticket.AssignedToUserID != null)
		{
			return (ticket.AssignedToUserID.Value == UserID);
		}
		else
		{
			return false;
		}
	}
}
