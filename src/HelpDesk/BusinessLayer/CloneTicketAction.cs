using Jitbit.Utils;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web;

namespace HelpDesk.BusinessLayer
{
	///<summary>
	///Clones the ticket
	///</summary>
	[Description("Clone the ticket...")]
	public class CloneTicketAction : AutomationAction
	{
        protected override async Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			// 0 is passed as the creator.
			await TicketUtils.CloneTicketAsync(ticket.TicketID, ticket.CategoryID, 0); //cloned ticket can't be the same as an original creator (because these details are copied/generated and can't be changed)
		}
    }
}
