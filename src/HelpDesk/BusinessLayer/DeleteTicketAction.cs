/*
 * Deletes the ticket, then sets TicketID to 0 on the shared ticket object.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web;

namespace HelpDesk.BusinessLayer
{
	///<summary>
	///Deletes the ticket
	///</summary>
	[Description("Delete ticket...")]
	public class DeleteTicketAction : AutomationAction
	{
		protected override async Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
            await TicketUtils.DeleteTicketAsync(ticket.TicketID, false, false, 0, ticket);
			// Zeroing the ID means later steps that hold this same object no longer carry the
			// deleted ticket's ID.
			ticket.TicketID = 0;
        }
	}
}
