/*
 * Closes the ticket through TicketUtils.CloseIssue, passing the shared ticket object and returning
 * that task without awaiting it.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web;

namespace HelpDesk.BusinessLayer
{
	///<summary>
	///Closes the ticket
	///</summary>
	[Description("Close the ticket...")]
	public class CloseTicketAction : AutomationAction
	{
        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			return TicketUtils.CloseIssue(ticket.TicketID, null, false, true, null, false, false, ticket);
        }
	}
}
