/*
 * Emails the techs in the ticket's category who accept email, optionally excluding admins and
 * attaching the ticket's files together with their file data.
 */
using HelpDesk.Models;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
	///<summary>
	///Sends email to users in ticket's category
	///</summary>
	[Description("Send email to all techs in the ticket category...")]
	public class NotifyTechsAction : AutomationAction
	{
		public string NotificationText { get; set; }
		public string NotificationSubject { get; set; }
		public bool IncludeTicketAttachments { get; set; }
		public bool ExcludeAdmins { get; set; }

		protected async override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
            IEnumerable<UserInfo> techUsers;
            // A connection is opened only for the tech lookup and is disposed before attachments
            // are loaded and mail is sent.
            using (var cn = Jitbit.Utils.DBUtils.GetNewOpenConnection())
                techUsers = UserUtils.GetTechUsersForCategory(ticket.InstanceID, ticket.CategoryID, cn, ExcludeAdmins);

			// attachments stays null when IncludeTicketAttachments is false, and that null is what
			// SendAsync receives.
			List<FileAttachment> attachments = null;
            if (IncludeTicketAttachments)
				attachments = await Attachments.GetTicketAttachmentsWithFileData(ticket.TicketID); //get attachments

            await SendNotifications.SendAsync(ticket, 
				NotificationText, 
				NotificationType.AutomationRule,
				originatorUserId,
				false,
				recipients: techUsers.Where(x => x.SendEmail),
				attachments: attachments,
				explicitSubject: NotificationSubject);
		}
	}
}
