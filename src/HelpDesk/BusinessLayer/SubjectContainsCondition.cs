/*
 * Matches on the ticket subject in one of three modes: exact equality, whole word or substring.
 */
using System.Text.RegularExpressions;

namespace HelpDesk.BusinessLayer;

[Description("Ticket subject contains or equals...")]
public class SubjectContainsCondition : AutomationCondition
{
	public string Text { get; set; }

	public bool ShouldBeEqual { get; set; }

	public bool MatchWholeWord { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		// Equal mode is an exact, case-sensitive comparison; the other two modes ignore case.
		if (ShouldBeEqual)
		{
			return ticket.Subject == Text;
		}
		else
		{
			// Whole-word mode escapes Text and wraps it in \b, so 'bug' matches 'Bug report' but
			// not 'debugging'.
			if (MatchWholeWord)
			{
				return Regex.IsMatch(ticket.Subject, @"\b" + Regex.Escape(Text) + @"\b", RegexOptions.IgnoreCase);
			}
			else
			{
				return ticket.Subject.IndexOf(Text, StringComparison.OrdinalIgnoreCase) > -1;
			}
		}
	}
}
