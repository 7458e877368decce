/*
 * Emails the instance's administrators who have SendEmail set, using the rule's text and subject,
 * and passes the originating user ID through to SendNotifications.
 */
using System.ComponentModel;
using System.Linq;
using static HelpDesk.BusinessLayer.AutomationRule;
using System.Web;
using System.Net.Mail;
using global::HelpDesk.Models;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
	[Description("Send email to admins...")]
	public class NotifyAdminsAction : AutomationAction
	{
		public string NotificationText { get; set; }
		public string NotificationSubject { get; set; }

		protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			// The Where filter on recipients is deferred, so it runs when SendAsync enumerates the
			// recipients.
			return SendNotifications.SendAsync(ticket, 
				NotificationText,
				NotificationType.AutomationRule,
				originatorUserId,
				false,
				recipients: UserUtils.GetAdminUsers(ticket.InstanceID).Where(x => x.SendEmail),
				explicitSubject: NotificationSubject);
		}
	}
}
