/*
 * Matches by category or by section, using the sign of CategoryId to choose which.
 */
namespace HelpDesk.BusinessLayer;

[Description("Ticket category or section is...")]
public class CategoryCondition : AutomationCondition
{
	public int CategoryId { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		// Zero never matches; a positive value is a category ID, and a negative one is a negated
		// section ID, so -5 matches section 5.
		if (CategoryId == 0) return false;

		if (CategoryId > 0)
		{
			return (CategoryId == ticket.CategoryID);
		}
		else
		{
			return ticket.SectionId == -CategoryId;
		}
	}
}
