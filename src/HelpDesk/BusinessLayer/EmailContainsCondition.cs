/*
 * Matches on the submitter's email address, ignoring case; a null or empty Text never matches.
 */
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer;

[Description("Ticket submitter email contains...")]
public class EmailContainsCondition : AutomationCondition
{
	public string Text { get; set; }

	public bool ExactMatch { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		if (string.IsNullOrEmpty(Text)) return false;

		// Substring mode trims only Text; exact mode compares both values after trimming, through
		// StringUtils.EqualsTrimmed.
		if (!ExactMatch)
		{
			return ticket.SubmitterUserInfo.Email.IndexOf(Text.Trim(), StringComparison.OrdinalIgnoreCase) > -1;
		}
		else
		{
			return StringUtils.EqualsTrimmed(ticket.SubmitterUserInfo.Email, Text, StringComparison.OrdinalIgnoreCase);
		}
	}
}
