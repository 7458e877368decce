/*
 * Matches when the author of the newest non-system comment that has a user is not among the
 * ticket's subscribers.
 */
using Dapper;

namespace HelpDesk.BusinessLayer;

[Description("Latest reply came from a non-subscriber...")]
public class LatestCommentFromNonSubCondition : AutomationCondition
{
	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		using var cn = DBUtils.GetNewOpenConnection();

		var userId = cn.ExecuteScalar<int>("SELECT TOP 1 UserID FROM hdComments WHERE IssueID = @IssueID AND IsSystem=0 AND UserID IS NOT NULL ORDER BY CommentID DESC", new { IssueID = ticket.TicketID });
		// With no such comment the scalar comes back as 0, and the condition returns false rather
		// than treating the author as a non-subscriber.
		if (userId == 0) return false;

		var subscribers = TicketSubscribers.GetTicketSubscribersIds(ticket.TicketID);
		return !subscribers.Contains(userId);
	}
}
