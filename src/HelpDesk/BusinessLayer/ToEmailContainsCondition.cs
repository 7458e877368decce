/*
 * Matches when the email headers stored on the ticket's first comment (lowest CommentID) contain
 * Email, ignoring case.
 */
using Dapper;

namespace HelpDesk.BusinessLayer;

[Description("Ticket comes via email and the TO field contains...")]
public class ToEmailContainsCondition : AutomationCondition
{
	public string Email { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		using var cn = DBUtils.GetNewOpenConnection();
		var emailHeaders = cn.ExecuteScalar<string>("SELECT TOP 1 EmailHeaders FROM hdComments WHERE IssueID=@IssueID ORDER BY CommentID", new { IssueID = ticket.TicketID });

		// The search covers the whole header text; missing headers or a null Email give false.
		return emailHeaders != null && Email != null && emailHeaders.IndexOf(Email, StringComparison.OrdinalIgnoreCase) > -1;
	}
}
