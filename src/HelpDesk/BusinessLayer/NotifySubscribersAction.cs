/*
 * Emails the ticket's subscribers, optionally narrowed by SubscribersType, using the rule's text
 * and subject.
 */
using HelpDesk.Models;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
	[Description("Send email to all ticket subscribers...")]
	public class NotifySubscribersAction : AutomationAction
	{
		public string NotificationText { get; set; }
		public string NotificationSubject { get; set; }

		/// <summary>
		/// A value of 1 keeps only techs, 2 keeps only non-techs, and 3 drops administrators; any
		/// other value sends to every subscriber.
		/// </summary>
		public int SubscribersType { get; set; }

		protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			// Loads user records for all subscriber IDs in one call, and the filters below are
			// chained onto the resulting sequence.
			var subscribers = UserUtils.GetUserInfoById(TicketSubscribers.GetTicketSubscribersIds(ticket.TicketID));

			if (SubscribersType == 1)
				subscribers = subscribers.Where(u => u.IsTech);
			else if (SubscribersType == 2)
				subscribers = subscribers.Where(u => !u.IsTech);
			else if (SubscribersType == 3)
				subscribers = subscribers.Where(u => !u.IsAdministrator);

			return SendNotifications.SendAsync(ticket,
				NotificationText,
				NotificationType.AutomationRule,
				originatorUserId,
				false,
				recipients: subscribers,
				explicitSubject: NotificationSubject);
		}
	}
}
