/*
 * Matches when the ticket submitter's DepartmentID equals the configured DepartmentId, by plain
 * integer comparison.
 */
namespace HelpDesk.BusinessLayer;

[Description("Ticket comes from department...")]
public class DepartmentCondition : AutomationCondition
{
	public int DepartmentId { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		return ticket.SubmitterUserInfo.DepartmentID == DepartmentId;
	}
}
