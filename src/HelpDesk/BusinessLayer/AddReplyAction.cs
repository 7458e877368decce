using HelpDesk.Models;
using Jitbit.Utils;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
	///<summary>
	///Adds an automatic reply to the ticket
	///</summary>
	[Description("Add reply to the ticket...")]
	public class AddReplyAction : AutomationAction
	{
		public string NotificationText { get; set; }

		public bool ForTechsOnly { get; set; }

		public bool IncludeAssigneeSignature { get; set; }

		public bool System { get; set; }

		public bool GenerateWithGPT { get; set; }

		protected async override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			string text;

			// The template path wraps the text as HTML and fills the placeholders. The GPT path
			// uses the text as returned.
			if (!GenerateWithGPT)
			{
				var mailBuilder = new MailTemplateBuilder(ticket, ticket.SubmitterUserInfo);

				// The "<!--html-->" marker stops the template builder from converting the text to
				// HTML a second time.
				text = await mailBuilder.ProcessStringEmailTemplate(
					"<!--html-->" + NotificationText.UnknownToHtml(), //for a message to make sense - prepend it with "<!-- html -->" so we don't convert it again
					String.Empty, //no custom fields in this email, so we're skipping
					String.Empty, //no custom "user" fields in this email, so skipping
					TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID), //used for {ticketURL} parameter
					NotificationType.AutomationRule);
			}
			else
			{
				//let's call ChatGPT API to generate a response based on the email thread
				//get comments, only non-system ones, in chronological order
				var comments = Integrations.GPT.PrepareComments(TicketCommentsModel.GetComments(ticket.TicketID, false, 0).Where(c => !c.IsSystem).OrderBy(c => c.CommentDate)).ToList();

				text = await Integrations.GPT.GetGPTResponseNonStreaming(Settings.Get(ticket.InstanceID), ticket.PlainTextBody, comments);
				if (text == null) //no API key, no reply
					return;
			}

			// 0 posts the reply as no user. This is replaced with the assignee when their
			// signature is appended.
			int commentingUserId = 0;

			//we should add assignee signature if present
			UserInfo assignee = null;
			// If there is no assignee, the signature option does nothing and the comment stays
			// authored by 0.
			if (IncludeAssigneeSignature && ticket.AssignedToUserID.HasValue)
			{
				assignee = UserUtils.GetUserInfoById(ticket.AssignedToUserID.Value);
				text += "<br><br>" + assignee.Signature.UnknownToHtml();
				commentingUserId = ticket.AssignedToUserID.Value;
			}

			await TicketComments.AddCommentToTicketAsync(ticket, commentingUserId, text, ForTechsOnly, this.System, null, false, this.System, null, null, null, true, true, true, assignee);
		}
	}
}
