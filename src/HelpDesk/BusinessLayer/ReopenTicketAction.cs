/*
 * Reopens the ticket through TicketUtils.ReOpenTicket, passing the shared ticket object and
 * returning that task directly.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web;

namespace HelpDesk.BusinessLayer
{
	//Reopens the ticket
	[Description("Reopen the ticket...")]
	public class ReopenTicketAction : AutomationAction
	{
        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			return TicketUtils.ReOpenTicket(ticket.TicketID, 0, ticket, true);
		}
	}
}
