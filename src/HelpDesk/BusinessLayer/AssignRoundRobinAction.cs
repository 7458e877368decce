using HelpDesk.Models;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
	[Description("Assign using Round Robin...")]
	public class AssignRoundRobinAction : AutomationAction
	{
		/// <summary>
		/// This value is saved with the rule, so the rotation position carries over between runs.
		/// </summary>
		public int PreviouslyAssignedTechId { get; set; }

		protected override async Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			//exclude admins and techs currently oot
			var techIDs = (from t in UserUtils.GetTechUsersForCategory(ticket.InstanceID, ticket.CategoryID, null, true, false)
                           where !t.IsAdministrator && !t.OutOfOffice
						   orderby t.Username
						   select t.UserID).ToList();

            // IndexOf gives -1 when the previous tech is no longer eligible, so index+1 restarts
            // at the first tech.
            var index = techIDs.IndexOf(PreviouslyAssignedTechId);

			int assignTo;
			// With an empty list, index is -1 and Count-1 is -1, so this branch is taken and gives
			// 0.
			if (index == techIDs.Count - 1) //is this the very last user in the list?
			{
				assignTo = techIDs.FirstOrDefault(); //(yes) then assign to the very first
			}
			else
			{
                assignTo = techIDs[index+1]; //not the last - assign to the next user in the tech list
			}

            // 0 means there is no tech to assign, and it is still saved as the previous tech.
            if (assignTo != 0)
			{
                await TicketUtils.AssignTicketToUser(ticket.TicketID, assignTo, 0, false, ticket);
            }

			PreviouslyAssignedTechId = assignTo;
			_rule.SaveToDb();
        }
    }
}
