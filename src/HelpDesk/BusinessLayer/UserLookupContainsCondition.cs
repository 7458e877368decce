/*
 * Matches when the lookup data fetched for the submitter's email and instance contains Text.
 */
using Dapper;

namespace HelpDesk.BusinessLayer;

[Description("Ticket submitter's 'user-lookup' data contains...")]
public class UserLookupContainsCondition : AutomationCondition
{
	public string Text { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		// The synchronous override returns true unconditionally; the lookup check itself happens
		// only in the async override.
		return true;
	}

	protected override async Task<bool> CheckConditionInternalAsync(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		// Lookup data is fetched again on every check, keyed by the submitter's email and the
		// ticket's instance.
		var lookupData = await UserUtils.GetLookupData(ticket.SubmitterUserInfo.Email, ticket.InstanceID);

		return (lookupData.Contains(Text));
	}
}
