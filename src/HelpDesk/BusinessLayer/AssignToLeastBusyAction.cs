/*
 * Assigns the ticket to the technician in its category with the fewest assigned tickets, skipping
 * administrators and techs who are out of office.
 */
using HelpDesk.Models;
using Microsoft.Data.SqlClient;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
	[Description("Assign to least busy technician...")]
	public class AssignToLeastBusyAction : AutomationAction
    {
		protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
            //exclude admins and techs currently oot
            var usersWithTicketCounts = (from t in TicketDetailsModel.GetTechUsersForCategoryWithTicketCounts(ticket.CategoryID, ticket.InstanceID, true)
                                         where !t.IsAdministrator && !t.OutOfOffice
                                         orderby t.TicketsAssigned
                                         select t.UserID).FirstOrDefault(); //get the user with the fewest assigned tickets

            // FirstOrDefault over a sequence of int IDs yields 0 when no tech qualifies, so 0
            // means nobody is eligible and the ticket is left as it is.
            if (usersWithTicketCounts == 0) //nobody to assign to :(
                return Task.CompletedTask;
			
            // The assignment task is returned directly rather than awaited inside this method.
            return TicketUtils.AssignTicketToUser(ticket.TicketID, usersWithTicketCounts, 0, false, ticket);
        }
	}
}
