using System;
using System.ComponentModel;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web;

namespace HelpDesk.BusinessLayer
{
	///<summary>
	///Assigns the ticket to a specific user. Also has an option to remove the assignee
	///</summary>
	[Description("Assign to...")]
	public class AssignAction : AutomationAction
	{
		public int UserId { get; set; }
		public string SecondaryAssignees { get; set; } // a COMMA-SEPARATED list of user ID numbers
		public bool SkipNotification { get; set; }

		protected async override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{ 
			// -1 leaves the primary assignee unchanged, and -2 assigns to the user who triggered
			// the rule.
			if (UserId != -1) //-1 means no changes in the ticket primary assignee
			{
                if (UserId == -2)
                {
                    await TicketUtils.AssignTicketToUser(ticket.TicketID, originatorUserId, 0, SkipNotification, ticket);
                }
                else
                {
                    await TicketUtils.AssignTicketToUser(ticket.TicketID, UserId, 0, SkipNotification, ticket);
                }

                // 0 clears the primary assignee, and this branch then clears the secondary
                // assignees too.
                if (UserId == 0) //0 = None, will remove secondary assignees
				{
					TicketUtils.RemoveSecondaryAssignee(ticket.TicketID);
				}
			}

			//adding secondary assignees	
			if (!String.IsNullOrEmpty(SecondaryAssignees))
			{
				//the text is a comma-delimited list of user IDs.
                foreach (var secondaryAssignee in SecondaryAssignees.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Any entry that is not an integer throws here. Assignees earlier in the list
                    // stay added.
                    await TicketUtils.AddSecondaryAssignee(ticket.TicketID, Convert.ToInt32(secondaryAssignee), SkipNotification, ticket);
                }
			}	
		}
	}
}
