/*
 * Emails the enabled users of the configured department in the ticket's instance who accept email,
 * using the rule's text and subject.
 */
using Dapper;
using HelpDesk.Models;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using System.ComponentModel;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
	[Description("Send email to users in a department...")]
	public class NotifyDepartmentAction : AutomationAction
	{
		public string NotificationText { get; set; }
		public string NotificationSubject { get; set; }
		public int DepartmentID { get; set; }

		protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
            using (var cn = DBUtils.GetNewOpenConnection())
            {
				var users = DBUtils.Query<UserInfo>(cn, 
					"SELECT * FROM hdUsers WHERE InstanceID=@InstanceID AND SendEmail=1 AND Disabled=0 AND DepartmentID=@DepartmentID", new { DepartmentID, ticket.InstanceID });

                // If no users match, nothing is sent and an already-completed task is returned.
                if (users.Count == 0)
					return Task.CompletedTask;

				// The users are already held in a collection that has a Count, so the connection
				// is closed before the send task is started and returned.
				cn.Close();

                return SendNotifications.SendAsync(ticket, NotificationText, NotificationType.AutomationRule, originatorUserId, false, users, explicitSubject: NotificationSubject);
            }			
		}
	}
}
