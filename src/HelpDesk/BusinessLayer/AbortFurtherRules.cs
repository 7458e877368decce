/*
 * Sets the AbortFurtherRules flag on the shared ticket object and completes synchronously, doing
 * no other work.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web;

namespace HelpDesk.BusinessLayer
{
	[Description("Stop processing more rules...")]
	public class AbortFurtherRules : AutomationAction
	{
		protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
            ticket.AbortFurtherRules = true;
            return Task.CompletedTask;
		}
	}
}
