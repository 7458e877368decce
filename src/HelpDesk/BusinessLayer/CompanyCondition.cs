/*
 * Matches when the submitter's company equals CompanyId, using nullable comparison, so a null
 * CompanyId matches only a null company.
 */
namespace HelpDesk.BusinessLayer;

[Description("Ticket comes from company...")]
public class CompanyCondition : AutomationCondition
{
	public int? CompanyId { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		return ticket.SubmitterUserInfo.CompanyId == CompanyId;
	}
}
