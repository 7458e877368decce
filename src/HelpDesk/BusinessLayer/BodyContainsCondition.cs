/*
 * Matches when the ticket's plain-text body contains Text, ignoring case.
 */
using System.Text.RegularExpressions;

namespace HelpDesk.BusinessLayer;

[Description("Ticket body contains...")]
public class BodyContainsCondition : AutomationCondition
{
	public string Text { get; set; }

	public bool MatchWholeWord { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		var body = ticket.PlainTextBody;

		// Whole-word mode escapes Text and wraps it in \b boundaries, so 'bug' matches 'a bug
		// here' but not 'debugging'.
		if (MatchWholeWord)
		{
			return Regex.IsMatch(body, @"\b" + Regex.Escape(Text) + @"\b", RegexOptions.IgnoreCase);
		}
		else
		{
			return body.ToString().IndexOf(Text, StringComparison.OrdinalIgnoreCase) > -1;
		}
	}
}
