/*
 * Matches when the email of the newest non-system comment's author contains Text, ignoring case.
 */
using Dapper;

namespace HelpDesk.BusinessLayer;

[Description("Latest responder's email contains...")]
public class LatestResponderEmailContainsCondition : AutomationCondition
{
	public string Text { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket,
		AutomationRule.ExtraTicketData extraTicketData = null)
	{
		using var cn = DBUtils.GetNewOpenConnection();
		// The inner join drops comments without a matching user row, so the newest comment that
		// has a user is used; if there is none, email is null and the result is false.
		var email = cn.ExecuteScalar<string>(@"SELECT TOP 1 Email FROM hdComments INNER JOIN hdUsers on hdUsers.UserID = hdComments.UserID
					WHERE IssueID = @IssueID AND IsSystem=0 ORDER BY CommentID DESC", new { IssueID = ticket.TicketID });
		return email?.IndexOf(Text, StringComparison.OrdinalIgnoreCase) > -1;
	}
}
