/*
 * Matches when the latest reply contains Text, ignoring case.
 */
using Dapper;

namespace HelpDesk.BusinessLayer;

[Description("Latest reply contains...")]
public class LatestCommentContainsCondition : AutomationCondition
{
	public string Text { get; set; }

	public bool SubmitterRepliesOnly { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		string text;
		// With SubmitterRepliesOnly, it queries the newest non-system comment written by the
		// ticket's submitter; otherwise it uses the ticket's LatestCommentBody.
		if (SubmitterRepliesOnly)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			text = cn.ExecuteScalar<string>("SELECT TOP 1 Body FROM hdComments WHERE IssueID = @IssueID AND IsSystem=0 AND UserID=@UserID ORDER BY CommentID DESC", new { IssueID = ticket.TicketID, ticket.UserID });
		}
		else
		{
			text = ticket.LatestCommentBody;
		}

		// If no text was found, the null-conditional result is null and the comparison yields
		// false.
		return text?.IndexOf(Text, StringComparison.OrdinalIgnoreCase) > -1;
	}
}
