/*
 * Links the asset chosen in the rule, by AssetID, to the ticket within its instance, passing null
 * as the second argument, and completes synchronously.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web;

namespace HelpDesk.BusinessLayer
{

	[Description("Add related asset to the ticket...")]
	public class AddAssetAction : AutomationAction
	{
		public int AssetID { get; set; }
		public string AssetName { get; set; }

		protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			Assets.AddAssetToTicket(AssetID, null, ticket.TicketID, ticket.InstanceID);
            return Task.CompletedTask;
		}
	}
}
