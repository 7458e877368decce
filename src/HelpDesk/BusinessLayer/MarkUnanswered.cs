using Dapper;
using Jitbit.Utils;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web;

namespace HelpDesk.BusinessLayer
{
	///<summary>
	///Marks the ticket as unanswered
	///</summary>
	[Description("Mark the ticket as unanswered...")]
	public class MarkUnanswered : AutomationAction
	{
		protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			// The stored badge and the in-memory flags are updated together, so later conditions
			// in this run agree with the database.
			TicketUtils.SetUpdatedByCustomerBadge(ticket.TicketID);
            ticket.UpdatedByUser = true;
            ticket.UpdatedByPerformer = false;

			CommentBuffer.AddSystemComment(ticket, 0, "Marked as unanswered by an automation rule", true);
			return Task.CompletedTask;

        }
	}


    ///<summary>
    ///Marks the ticket as updated for techs
    ///</summary>
    [Description("Mark the ticket as 'upd FOR tech'...")]
    public class MarkUpdForTech : AutomationAction
    {
        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            // This sets the in-memory flags that the badge call below stores.
            ticket.UpdatedByUser = false;
            ticket.UpdatedByPerformer = false;
			ticket.UpdatedForTechView = true;
            TicketUtils.SetUpdatedForTechsViewBadge(ticket.TicketID);

            return Task.CompletedTask;
        }
    }

    ///<summary>
    ///Marks the latest reply as visible to techs only
    ///</summary>
    [Description("Mark latest reply 'for techs only'...")]
    public class MarkLatestCommentAsTech : AutomationAction
    {
        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
			{
				// only normal comments count, not system comments, getting the ID of the latest one
				var lastCommentId = cn.ExecuteScalar<int>("SELECT TOP 1 CommentID FROM hdComments WHERE IssueID = @IssueID AND IsSystem=0 ORDER BY CommentID DESC", new { IssueID = ticket.TicketID });

				// mark the comment as for techs only
				cn.Execute("UPDATE hdComments SET ForTechsOnly=1 WHERE CommentID=@CommentID", new { CommentID = lastCommentId });
            }
			
			return Task.CompletedTask;
        }
    }

    ///<summary>
    ///Marks the ticket as answered
    ///</summary>
    [Description("Mark the ticket as answered...")]
	public class MarkAnswered : AutomationAction
	{
		protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
            // This is the reverse of MarkUnanswered: the answered flag is set and the
            // customer-update and tech-view flags are cleared.
            TicketUtils.SetUpdatedByTechBadge(ticket.TicketID);
            ticket.UpdatedByPerformer = true;
            ticket.UpdatedByUser = false;
            ticket.UpdatedForTechView = false;

            CommentBuffer.AddSystemComment(ticket, 0, "Marked as answered by an automation rule", true);
			return Task.CompletedTask;
		}
	}
}
