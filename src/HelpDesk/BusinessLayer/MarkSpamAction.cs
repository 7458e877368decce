/*
 * Marks the ticket as spam. The ID is copied first because TicketID on the shared object is zeroed
 * before the spam call starts.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web;

namespace HelpDesk.BusinessLayer
{
	//Marks ticket as Spam
	[Description("Mark ticket as spam...")]
	public class MarkSpamAction : AutomationAction
	{
		protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
            var ticketId = ticket.TicketID;
            ticket.TicketID = 0;
            return TicketUtils.MarkAsSpamAsync(ticketId);
        }
	}
}
