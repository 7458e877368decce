using Dapper;
using HelpDesk.Models;
using System.ComponentModel;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web;
using static HelpDesk.BusinessLayer.AutomationRule;

namespace HelpDesk.BusinessLayer
{
	///<summary>
	///Adds a subscriber to the ticket. Also has an option to remove the subscriber
	///</summary>
	[Description("Add/remove subscriber...")]
	public class AddSubscriberAction : AutomationAction
	{
		public int UserId { get; set; }

		public bool Remove { get; set; }

		/// <summary>
		/// The same UserId is used whether the subscriber is added or removed.
		/// </summary>
		protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			//adding a subscriber
			if (!Remove)
			{
				TicketSubscribers.AddSubscriber(ticket.TicketID, UserId);
			}
			else
			{
				TicketSubscribers.RemoveSubscriber(ticket.TicketID, UserId);
			}

			return Task.CompletedTask;
		}
	}
}
