/*
 * Builds and sends an email forward of a helpdesk ticket. Create prefills the subject, an HTML
 * body that quotes the ticket's public comments and then the original ticket text, the visible
 * attachments and the category. Send works only from the bound properties, so a posted model needs
 * no prior Create call. Send gathers recipients from typed addresses and user ids, loads the
 * chosen attachments and the category's sender address, and cleans the body before mailing it. It
 * then logs a system comment on the ticket with an HTML copy of what went out.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using HelpDesk.Resources;
using Jitbit.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace HelpDesk.Models
{
    public class TicketForwardModel
    {
        public string To { get; set; }

        public List<int> ToUserIds {get; set;}


        [Required]
        public string Subject { get; set; }
        
        [Required]
        public string Body { get; set; }

        [Required]
        public int TicketId { get; set; }

        public int CategoryId { get; set; }

        public List<int> IncludeFileIds { get; set; } = new List<int>();
        public List<FileAttachment> Attachments { get; set; } = new List<FileAttachment>();

        public TicketForwardModel()
        {
        }

        public static async Task<TicketForwardModel> Create(int ticketId, int instanceId)
        {
            var model = new TicketForwardModel();
            model.TicketId = ticketId;
            var ticketModel = await ViewTicketModel.CreateModel(ticketId, instanceId, false, false, false);
            
            // The ticket submitter's email goes into the quote header for the original ticket text
            // at the end of the body.
            var fromEmail = UserUtils.GetUserInfoById(ticketModel.UserID).Email;

            // The tripled braces produce literal braces, so ticket 42 with subject Printer gives
            // "Fwd: {42}: Printer".
            model.Subject = $"Fwd: {{{ticketId}}}: {ticketModel.Subject.ToString()}";

            var bodySb = new StringBuilder("<!--html--><br>\n<br>\n---------- Forwarded message ----------<br>\n");

            TicketCommentsModel comments = new TicketCommentsModel(ticketId, new List<FileAttachment>(), ticketModel, 0, Enumerable.Empty<UserInfo>());

            // System entries and tech-only notes are skipped, so internal notes are never quoted
            // to outside recipients.
            foreach (var comment in comments.Comments.Where(c => !c.IsSystem && !c.ForTechsOnly))
            {
                bodySb.Append($"<div style='color:#888'>On {comment.CommentDate} <b>{comment.Email}</b> wrote:</div>\n<br>\n{StringUtils.BBCode2HTML(comment.Body, "", false)}");
                bodySb.Append("<br>\n<br>\n");
            }
            
            // Attachments hidden from tickets are filtered out below, leaving only those the
            // forward form can offer.
            model.Attachments = ticketModel.Attachments;

            //exclude hidden attachments from email body
            model.Attachments = model.Attachments.Where(c => !c.HiddenFromTickets).ToList();

            // The original ticket text is appended after every comment, so it is quoted last.
            bodySb.Append($"<div style='color:#888'>On {ticketModel.IssueDate} <b>{fromEmail}</b> wrote:</div>\n<br>\n{StringUtils.BBCode2HTML(ticketModel.Body, "", false)}</div>");

            model.Body = bodySb.ToString();

            model.CategoryId = ticketModel.CategoryID;
            
            return model;
        }

        public async Task Send(int instanceId)
        {
            string[] to = [];

            if (!string.IsNullOrEmpty(To))
            {
                to = To.Split(',', StringSplitOptions.RemoveEmptyEntries).Take(3).Where(t => t.IsValidEmail()).ToArray();
            }

            if (ToUserIds != null && ToUserIds.Any())
            {
                // User emails are appended without a cap or validation, so these may take the
                // total past three.
                var technicianEmails = UserUtils.GetUserInfoById(ToUserIds, instanceId).Select(x => x.Email).ToArray();
                to = to.Concat(technicianEmails).ToArray();
            }

            IEnumerable<FileAttachment>? attachments = null;

            // When no file ids are chosen, attachments stays null and the mail goes out without
            // files.
            if (IncludeFileIds.Any())
            {
                var allAttachments = await HelpDesk.BusinessLayer.Attachments.GetTicketAttachmentsWithFileData(TicketId, 0, false);
                // This filter is deferred, so it runs again each time attachments is enumerated
                // for the mail and the comment.
                attachments = allAttachments.Where(f => IncludeFileIds.Contains(f.FileID));
            }

            string? fromaddress = null;
            bool fromaddressInReplyTo;

            using (var connection = DBUtils.GetNewOpenConnection())
            {
                // The sender address and the reply-to flag come from the category of the ticket as
                // stored in the database, not from CategoryId on the model.
                var results = connection.Query("SELECT hdCategories.FromAddress, hdCategories.FromAddressInReplyTo FROM hdCategories JOIN hdIssues ON hdCategories.CategoryID=hdIssues.CategoryID WHERE IssueID=@TicketId", new
                {
                    TicketId = TicketId
                });

                var first = results.FirstOrDefault();
                fromaddress = first.FromAddress;
                fromaddressInReplyTo = first.FromAddressInReplyTo;
            }
            

            // Cleaning happens before both the send and the comment, so the stored copy matches
            // the mail.
            Body = Body.SanitizeHtml(encodeMasterTags: false, allowVideos: false, useSemanticTags: true);

            // The instance-wide sender name is used when that setting is on; otherwise the current
            // user's full name is used.
            var fromName = Settings.Get(instanceId).UseFromNameForUserOriginatedMsgs ? Settings.Get(instanceId).FromName : UserUtils.GetUserFullName(UserUtils.CurrentUserID);

            var ticketInfo = TicketUtils.GetTicketInfoWithBody(TicketId);

            //we're sending to one-to-many emails
            await SendMail.SendAsync(to, Subject, Body, instanceId, fromName
               , true, attachments, nonStandardFromAddress: fromaddress,
               useNonStandardFromAsReplyto: fromaddressInReplyTo,
               ticketInfo: ticketInfo);

            // The subject is HTML-encoded because it is plain text, while Body is already cleaned
            // HTML and goes in as is.
            var bodyForComment = $"<b>Forwarded to:</b> {to.StringJoin(',')}<br>\r\n" +
                                $"<b>Subject:</b> {System.Net.WebUtility.HtmlEncode(Subject)}" + "<br>\r\n" +
                                $"Body:<br><br>\r\n" +
                                $"{Body}";
            
            if (attachments != null && attachments.Any())
            {
                bodyForComment += $"\n\nIncluded attachments:\n";
                foreach (var attachment in attachments)
                    bodyForComment = bodyForComment + attachment.FileName + "\n";
            }

            //fix for double HTML markup on comments
            bodyForComment = $"<html><head><meta charset='UTF-8'></head><body>{bodyForComment}</body></html>";

            // The record of the forward is stored as an HTML file whose UTF-8 bytes match the
            // charset declared in its head.
            var attachmentForComment = new FileAttachment
            {
                FileName = "Forwarded message.html",
                FileData = Encoding.UTF8.GetBytes(bodyForComment),
                InstanceID = instanceId
            };


            // The comment text is the localized forward label plus the recipients. It is a system
            // comment visible to non-techs and does not update the ticket's last-updated time.
            await TicketComments.AddCommentToTicketAsync(
               ticketInfo,
               UserUtils.CurrentUserID,
               LangStringsUtils.Get(LangStrings.ResourceManager, "Forward_ticket_by_email", instanceId) + " : " + to.StringJoin(','),
               isSystem: true,
               suppressNotification: false,
               suppressLastUpdatedWrite: true,
               forTechsOnly: false, recipientIds: null,
               attachments: [attachmentForComment]);
        }

    }
}
