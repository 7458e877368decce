/*
 * Matches tickets that have no public, non-system comment from any user, optionally disregarding
 * comments by the submitter.
 */
using Dapper;
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer;

[Description("Ticket has zero replies...")]
public class NoRepliesCondition : AutomationCondition
{
	public bool IgnoreSubmitterReplies { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		string sql = "SELECT TOP 1 CommentID FROM hdComments WHERE IssueID=@IssueID AND IsSystem=0 AND ForTechsOnly=0 AND UserID is not null";
		// The submitter filter is appended only when asked; submitterId is always passed but is
		// read only in that case. TOP 1 is enough because only existence matters.
		if (IgnoreSubmitterReplies) sql += " AND UserID <> @submitterId";

		using var cn = DBUtils.GetNewOpenConnection();
		var anyReplies = cn.Query(sql, new { IssueID = ticket.TicketID, submitterId = ticket.UserID }).Any();
		return !anyReplies;
	}
}
