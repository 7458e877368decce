/*
 * Sends the notifications for one ticket event. It resolves the submitter, picks subject and body
 * templates by notification type, and builds or filters the recipient list. It then sends to some
 * or all of mobile push, browser push over SignalR, a WhatsApp reply and email. SendAsync drives
 * the whole flow. GetStandardRecipients supplies database recipients when the caller passes none,
 * and SendPushNotificationsAsync with CreateJsonPayloadForPush posts the mobile push. All
 * templates render through one MailTemplateBuilder, and the submitter's address is handled apart
 * from the others so they can get an autologin link or a separate confirmation.
 */
using Jitbit.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace HelpDesk.BusinessLayer
{
    public static class SendNotifications
    {
        /// <summary>
        /// Returns an empty sequence when an automation rule aborts email, notifications are off
        /// for the instance, or a non-new-ticket template is blank. Otherwise it returns the
        /// filtered recipient addresses; in the new-ticket path the submitter stays in that result
        /// only when their confirmation was sent. skipOriginator drops the user who caused the
        /// event, but for new tickets with supplied recipients it is not applied. Mail is handed to
        /// SendMail.SendAsync with sendInBackground set, and the mobile push task is discarded, so
        /// push failures do not reach the caller.
        /// </summary>
        public static async Task<IEnumerable<string>> SendAsync(TicketBasicInfoWithBody ticketInfo, string whatHappened,
            NotificationType notificationtype, int originatorUserId, bool techsOnly = false, IEnumerable<UserInfo> recipients = null, List<FileAttachment> attachments = null, string[] emailAddressToSkip = null,
            string explicitSubject = null, UserInfo originatorUserInfo = null, UserInfo submitterUserInfo = null, bool skipOriginator = true, Action<Exception> extraErrorHandler = null)
        {
            //if the rule is set to "don't notify user", we abort any further processing
            if (ticketInfo is AutomationTicketInfo { AbortFurtherEmail: true })
            {
                return [];
            }

            //if we have files with url for google drive - copy them in the email
            if (attachments != null && attachments.Count > 0)
            {
                // Attachments with no file data but a Google Drive URL are not attached. Each one
                // becomes an HTML-encoded link appended to the event text, before the short text
                // is derived from it.
                foreach (var f in attachments)
                {
                    if (f.FileData == null && !string.IsNullOrEmpty(f.GoogleDriveUrl))
                        whatHappened += "<br><a href=\"" + HttpUtility.HtmlAttributeEncode(f.GoogleDriveUrl) + "\">" + HttpUtility.HtmlEncode(f.FileName) + "</a>";
                }
            }

            //get issue submitter UserInfo only if we don't have one
            submitterUserInfo ??= (recipients != null && recipients.Any(u => u.UserID == ticketInfo.UserID)) ?
                    recipients.Where(u => u.UserID == ticketInfo.UserID).First()
                    : (originatorUserInfo != null && originatorUserInfo.UserID == ticketInfo.UserID) ?
                        originatorUserInfo
                        : (ticketInfo is AutomationTicketInfo ati) ? ati.SubmitterUserInfo : UserUtils.GetUserInfoById(ticketInfo.UserID);
            // submitterUserInfo was resolved just above in this order: the caller's value, a
            // matching entry in recipients, the originator when it is the submitter, the
            // automation ticket's submitter, and only then a database lookup by ticketInfo.UserID.
            // The address read here is later compared with plain string equality against recipient
            // addresses to split the submitter from everyone else.
            var issueUserEmail = submitterUserInfo.Email;

            var settings = Settings.Get(ticketInfo.InstanceID);
            // Checked per instance. When off, nothing is pushed, sent over WhatsApp or mailed, and
            // the result is empty.
            if (!settings.EmailNotificationsEnabled)
                return [];

            // The short text is the event text cut by SmartTrim to about 100 characters. It feeds
            // the browser push and the template builder, and the AutomationRule case replaces it.
            var whatHappenedShort = StringUtils.SmartTrim(whatHappened, 100);

            // The category's default templates stay in place for every type the switch does not
            // handle, such as comments, assignments and takeovers.
            string bodytemplate = settings.GetEmailTemplate(ticketInfo.CategoryID).EmailTemplate, subjtemplate = settings.GetEmailTemplate(ticketInfo.CategoryID).EmailSubjectTemplate;
            switch (notificationtype)
            {
                case NotificationType.NewTicketCreated:
                    bodytemplate = settings.GetEmailTemplate(ticketInfo.CategoryID).NewIssueEmailTemplate;
                    subjtemplate = settings.GetEmailTemplate(ticketInfo.CategoryID).NewIssueEmailSubject;
                    // Live chat tickets get a marker prefixed to the subject template, and it is
                    // kept unless explicitSubject replaces the whole subject.
                    if (ticketInfo.Origin == TicketOrigin.LiveChat)
                    {
                        subjtemplate = "🔴 (Live Chat) " + subjtemplate;
                    }
                    break;

                case NotificationType.TicketClosed:
                    bodytemplate = settings.GetEmailTemplate(ticketInfo.CategoryID).ClosedTicketEmailTemplate;
                    subjtemplate = settings.GetEmailTemplate(ticketInfo.CategoryID).ClosedTicketEmailSubject;

                    //if submitter closes the ticket, and #RatingLink is in body template - we show notodfication to them so they can rate
                    if (originatorUserId == ticketInfo.UserID && bodytemplate.Contains("#RatingLink"))
                    {
                        // The closer would normally be dropped as originator. When the submitter
                        // closes the ticket and the body asks for #RatingLink, they must stay in
                        // the list to receive the rating link.
                        skipOriginator = false;
                    }

                    break;

                case NotificationType.AutomationRule:
                    // For automation rules the caller's text becomes the body template itself. The
                    // event text, short text and subject all become a fixed label, so the subject
                    // is that label unless explicitSubject is given.
                    bodytemplate = whatHappened;
                    whatHappenedShort = subjtemplate = whatHappened = "Automation rule notification";
                    break;
            }

            //overriding subject with the external subject if neccessary
            subjtemplate = string.IsNullOrEmpty(explicitSubject) ? subjtemplate : explicitSubject;

            // New-ticket events are exempt because the submitter's confirmation uses separate
            // templates and can still be sent when the tech templates are blank. For other types a
            // blank subject and body stop everything here, including push.
            if (notificationtype != NotificationType.NewTicketCreated && IsTemplateEmpty(subjtemplate, bodytemplate))
            {
                return [];
            }

            //read form settings who to notify, build recipients list
            using (var con = DBUtils.GetNewOpenConnection())
            {
                // With no recipients supplied, the list comes from the database. 0 is passed when
                // skipOriginator is false so the UserID<>@UserID filters there do not exclude the
                // originator.
                if (recipients == null)
                {
                    recipients = GetStandardRecipients(con, ticketInfo, notificationtype, techsOnly, skipOriginator ? originatorUserId : 0,
                            issueUserEmail, submitterUserInfo.SendEmail, settings);
                }
                else
                {
                    // Null entries survive this filter and are dropped later by the email filter.
                    if (skipOriginator && notificationtype != NotificationType.NewTicketCreated)
                        recipients = recipients.Where(u => u == null || u.UserID != originatorUserId).ToList();
                    //exclude non-techs if TechsOnly comment
                    if (techsOnly)
                    {
                        // Tech-only comments keep administrators and users that have a permission
                        // row for the ticket's category; null entries are removed here.
                        var techs = DBUtils.Query<int>(con, "SELECT UserID FROM hdCategoryPermissions WHERE CategoryID=@CategoryID", new { ticketInfo.CategoryID });
                        recipients = recipients.Where(r => r != null && (r.IsAdministrator || techs.Any(t => t == r.UserID)));
                    }
                }
            }

            // The mobile push call below is not awaited and its task is discarded, so mail sending
            // does not wait on the push request.
            int ticketID = ticketInfo.TicketID;

            //if a new ticket is created - send mobile push
            if (notificationtype == NotificationType.NewTicketCreated)
                _ = SendPushNotificationsAsync(recipients, ticketInfo.Origin == TicketOrigin.LiveChat ? "🔴 Live Chat: " + ticketInfo.Subject : ticketInfo.Subject, ticketInfo.Body, ticketID, ticketInfo.Origin == TicketOrigin.LiveChat);

            //send push signalr about new ticket
            if (notificationtype == NotificationType.CommentAdded || notificationtype == NotificationType.TechnicianAssigned || notificationtype == NotificationType.NewTicketCreated)
            {
                // Browser push goes to each recipient with the HTML-stripped short text. This runs
                // before the Disabled, SendEmail and address filtering, so users who get no email
                // can still receive it.
                foreach (var recepient in recipients)
                    HelpdeskSignalrHub.SendBrowserPushToUser(ticketInfo.InstanceID, recepient.Username, StringUtils.StripHTMLFast(whatHappenedShort, false), (ticketInfo.Origin == TicketOrigin.LiveChat ? "🔴 " : "") + ticketInfo.Subject, ticketID);
            }

            //if the ticket was created from WhatsAPp - send simple text message in return
            if (ticketInfo.Origin == TicketOrigin.WhatsApp && settings.Integration.WhatsAppEnabled && notificationtype == NotificationType.CommentAdded && recipients.Any(r => r.UserID == ticketInfo.UserID)
                )
            {
                try
                {
                    // The reply carries the full event text and goes only when the submitter is
                    // still among recipients, meaning they were not removed as originator or by
                    // the tech-only filter.
                    await Integrations.WhatsApp.SendMessage(submitterUserInfo, whatHappened);
                }
                catch (Exception ex)
                {
                    // Failures surface only through extraErrorHandler, wrapped as a
                    // MailAggregateException keyed by the submitter's phone. Without a handler
                    // they are dropped and email sending continues.
                    if (extraErrorHandler != null)
                    {
                        var mailerror = new MailError(new List<String>() { submitterUserInfo.Phone }, $"WhatsApp error: {ex.Message}");
                        extraErrorHandler(new MailAggregateException([mailerror]));
                    }

                }
            }

            // From here on only enabled users who accept email and have an address remain.
            recipients = recipients.Where(r => r != null && !r.Disabled && r.SendEmail && !string.IsNullOrEmpty(r.Email));
            //exclude some email addresses?
            if (emailAddressToSkip != null)
            {
                // Skipped addresses are matched without regard to case.
                recipients = recipients.Where(u => !LinqUtils.ContainsIgnoreCase(emailAddressToSkip, u.Email));
            }

            // recipientsEmails is a deferred LINQ query over the chained filters, so each later
            // Any, Contains, Except or ToArray runs them again.
            var recipientsEmails = recipients.Select(r => r.Email);
            if (!recipientsEmails.Any())
            {
                return recipientsEmails; //recipients could be only push
            }

            TicketCategory category = TicketCategories.GetCategory(ticketInfo.InstanceID, ticketInfo.CategoryID);//Category name is required for email subject, body
            // The category supplies the name passed to templates and the from address and name.
            // Without it no mail is sent, but the selected addresses are still returned.
            if (category == null)
                return recipientsEmails; 

            string url = TicketUtils.GetIssueUrl(ticketID, ticketInfo.InstanceID),
                originatorDisplayName = ""; //who changed the issue/added a comment
            // An originatorUserId of 0 means no originator, so the display name stays empty. A
            // supplied originatorUserInfo is reused instead of a second lookup.
            if (originatorUserId != default)
            {
                originatorUserInfo ??= UserUtils.GetUserInfoById(originatorUserId);
                originatorDisplayName = UserUtils.GetUserFullName(originatorUserInfo);
            }

            // The techs-only marker is appended after push and WhatsApp have run, so only the
            // email text carries it.
            if (techsOnly)
                whatHappened += "<br><br>***This comment is for techs only***";

            // One builder serves every render below. The submitter, category name, originator
            // name, attachments and final recipient list are fixed here; only the template, text,
            // URL and flags change per call.
            MailTemplateBuilder mailBuilder = new(ticketInfo, submitterUserInfo, category.NameWithSection, originatorDisplayName, attachments, recipients);

            //standard email
            var mailbody = await mailBuilder.ProcessStringEmailTemplate(bodytemplate, whatHappened, whatHappenedShort, url, notificationtype, techsOnly, false);
            //to tech
            var mailsubj = await mailBuilder.ProcessStringEmailTemplate(subjtemplate, StringUtils.StripHTMLFast(whatHappened, false), StringUtils.StripHTMLFast(whatHappenedShort, false), url, notificationtype, techsOnly, false);
            //mail subj is limited to 240 chars
            mailsubj = StringUtils.Left(StringUtils.StripHTMLFast(mailsubj, false), 220);
            // The subject was rendered from stripped text, then stripped again and cut to 220
            // characters. The #Tech# and ticket-id suffixes are added after that cut, so the final
            // subject can be longer than 220.
            if (techsOnly) mailsubj += " #Tech#";

            // The ticket id in braces is added unless the rendered subject already holds it.
            mailsubj = AddTicketIdToSubject(mailsubj, ticketID);

            string fromName = originatorDisplayName;
            // A display name that is an email address keeps only the part before '@'. A non-blank
            // category from-name replaces it; otherwise the instance from-name is used when
            // UseFromNameForUserOriginatedMsgs is set.
            if (fromName.Contains('@'))
                fromName = fromName[..fromName.IndexOf('@')];
            //for comments we want to use the commenter's name as the from name - but we offer an instance setting for that
            if (!string.IsNullOrWhiteSpace(category.FromName))
                fromName = category.FromName;
            else if (settings.UseFromNameForUserOriginatedMsgs)
                fromName = settings.FromName;

            // Every type except comments and automation rules gets the X-Jitbit-discard header set
            // to true. Comments and automation mail get no extra headers.
            var extraMailHeaders = notificationtype != NotificationType.CommentAdded && notificationtype != NotificationType.AutomationRule ? new Dictionary<string, string> { { "X-Jitbit-discard", "true" } } : null;

            if (notificationtype != NotificationType.NewTicketCreated)
            {
                //send to everybody except owner
                if (settings.CcForOutgoingEmails && notificationtype != NotificationType.TicketClosed)
                {
                    // With CC enabled, and only for types other than closing, one message goes to
                    // all addresses, submitter included, with the plain ticket URL. The method
                    // returns here, so no separate submitter copy or autologin link is made.
                    await SendMail.SendAsync(recipientsEmails.ToArray(), mailsubj, mailbody, ticketInfo.InstanceID, fromName,
                        sendInBackground: true, attachments: attachments,
                        category.FromAddress, category.FromAddressInReplyTo,
                        ticketInfo, ticketInfo.Priority == TicketPriority.Critical,
                        false, extraErrorHandler, extraMailHeaders);

                    return recipientsEmails;
                }

                // Everyone but the submitter gets the standard rendering. Distinct and Except also
                // collapse duplicate addresses into one.
                await SendMail.SendAsync(recipientsEmails.Distinct().Except(new[] { issueUserEmail }).ToArray(), mailsubj, mailbody, ticketInfo.InstanceID, fromName,
                    sendInBackground: true, attachments: attachments,
                    category.FromAddress, category.FromAddressInReplyTo,
                    ticketInfo, ticketInfo.Priority == TicketPriority.Critical,
                    false, extraErrorHandler, extraMailHeaders);

                // The submitter's copy uses an autologin URL only outside Windows authentication,
                // when autologin links are not disabled, and when the submitter has no two-factor
                // auth and is not a tech.
                if (recipientsEmails.Contains(issueUserEmail))
                {
                    //send to ticket owner (end user) as well, maybe with autologin link
                    if (!ADUtils.IsWindowsAuthentication() && !settings.DisableAutologinLinks && !submitterUserInfo.TwoFactorAuthEnabled && !submitterUserInfo.IsTech)
                    {
                        //generate autologin link with username+emailhash
                        url = TicketUtils.GetIssueUrl(ticketID, ticketInfo.InstanceID, submitterUserInfo.Username, issueUserEmail);
                    }

                    // Rendered again with techsOnly false, the last flag true and the possibly
                    // replaced URL, so the submitter's body differs from the one sent to the
                    // others.
                    mailbody = await mailBuilder.ProcessStringEmailTemplate(bodytemplate, whatHappened, whatHappenedShort, url, notificationtype, false, true);
                    await SendMail.SendAsync(new string[] { issueUserEmail }, mailsubj, mailbody, ticketInfo.InstanceID, fromName,
                        sendInBackground: true, attachments: attachments,
                        category.FromAddress, category.FromAddressInReplyTo,
                        ticketInfo, ticketInfo.Priority == TicketPriority.Critical,
                        false, extraErrorHandler, extraMailHeaders);
                }
            }
            else
            {
                //send to everybody except user himself
                //don't send email if template is totally empty (subject and body both)
                if (!IsTemplateEmpty(subjtemplate, bodytemplate)) //if user totally disabled some mail templates

                    await SendMail.SendAsync(recipientsEmails.Distinct().Except(new[] { issueUserEmail }).ToArray(), mailsubj, mailbody, ticketInfo.InstanceID, fromName,
                            sendInBackground: true, attachments: attachments,
                            category.FromAddress, category.FromAddressInReplyTo,
                            ticketInfo, ticketInfo.Priority == TicketPriority.Critical,
                            false, extraErrorHandler, extraMailHeaders);

                else
                    recipientsEmails = recipientsEmails.Where(r => r == issueUserEmail); //techs were not notified

                // The confirmation needs the setting enabled and the submitter still listed. With
                // standard recipients they are listed only under that same setting, and when the
                // tech templates are blank only they remain.
                if (!settings.DisableTicketConfirmationNotification && recipientsEmails.Contains(issueUserEmail))
                {
                    //notify ticket owner (end user) nicely
                    subjtemplate = settings.GetEmailTemplate(ticketInfo.CategoryID).NewIssueConfirmationSubj;
                    bodytemplate = settings.GetEmailTemplate(ticketInfo.CategoryID).NewIssueConfirmationBody;

                    // With blank confirmation templates the submitter is taken out of the returned
                    // addresses and nothing more is sent.
                    if (IsTemplateEmpty(subjtemplate, bodytemplate)) //if user totally disbaled  templates
                        return recipientsEmails.Distinct().Except(new[] { issueUserEmail }).ToArray();

                    //standart email
                    mailbody = await mailBuilder.ProcessStringEmailTemplate(bodytemplate, whatHappened, whatHappenedShort, url, notificationtype, false, false);
                    mailsubj = await mailBuilder.ProcessStringEmailTemplate(subjtemplate, whatHappened, whatHappenedShort, url, notificationtype, false, false);
                    // The confirmation subject is cut to 240 characters without HTML stripping
                    // before the ticket id is added.
                    mailsubj = AddTicketIdToSubject(StringUtils.Left(mailsubj, 240), ticketID);
                    if (!ADUtils.IsWindowsAuthentication() && !settings.DisableAutologinLinks && !submitterUserInfo.TwoFactorAuthEnabled && !submitterUserInfo.IsTech)
                    {
                        //generate autologin link with username+emailhash

                        url = TicketUtils.GetIssueUrl(ticketID, ticketInfo.InstanceID, submitterUserInfo.Username, issueUserEmail);
                    }
                    // The body is rendered again after url may have switched to the autologin
                    // link, so the sent body carries the final link.
                    mailbody = await mailBuilder.ProcessStringEmailTemplate(bodytemplate, whatHappened, whatHappenedShort, url, notificationtype, false, false);

                    // The confirmation's from-name ignores the originator: it is the category
                    // from-name, or else the instance from-name.
                    await SendMail.SendAsync(new string[] { issueUserEmail }, mailsubj, mailbody, ticketInfo.InstanceID, (string.IsNullOrWhiteSpace(category.FromName)) ? settings.FromName : category.FromName,
                            sendInBackground: true, attachments: attachments,
                            category.FromAddress, category.FromAddressInReplyTo,
                            ticketInfo, ticketInfo.Priority == TicketPriority.Critical,
                            true, extraErrorHandler, extraMailHeaders);
                }
                else
                    recipientsEmails = recipientsEmails.Except(new[] { issueUserEmail });
            }

            return recipientsEmails;
        }

        /// <summary>
        /// Blank means the subject is empty or whitespace and the body is empty, whitespace, or
        /// equal to the &lt;!--html--&gt; marker regardless of case. For example, subject "" with
        /// body "&lt;!--HTML--&gt;" is blank, while any subject text makes the pair non-blank.
        /// </summary>
        static bool IsTemplateEmpty(string subjectTemplate, string bodyTemplate)
        {
            return string.IsNullOrWhiteSpace(subjectTemplate)

                 //body can also be "empty" because classic editor will enter some garbage into the the field occasionally, even after the  box is emptied
                 && (string.IsNullOrWhiteSpace(bodyTemplate) || StringUtils.EqualsTrimmed(bodyTemplate, "<!--html-->", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Appends the id in braces unless it is already present. Subject "Printer broken" with id
        /// 42 gives "Printer broken {42}", and a subject already holding "{42}" is returned
        /// unchanged. A null subject gives " {42}".
        /// </summary>
        static string AddTicketIdToSubject(string subject, int ticketId)
        {
            return subject != null && subject.Contains($"{{{ticketId}}}") ? subject : $"{subject} {{{ticketId}}}";
        }

        /// <summary>
        /// Runs only in a multi-instance app, and only when a Firebase key or a sender id is
        /// configured; both empty means no push. HTML is stripped from the body, and the payload is
        /// posted to the FCM send endpoint with key and id headers. A non-success response or an
        /// exception inside the request is reported to ExceptionHandler with the payload instead of
        /// being rethrown.
        /// </summary>
        public static async Task SendPushNotificationsAsync(IEnumerable<UserInfo> recipients, string subject, string body, int ticketId, bool withSound)
        {
            if (!Instance.IsMultiInstanceApp) return;

            body = StringUtils.StripHTMLFast(body, false);

            const string url = "https://fcm.googleapis.com/fcm/send";
            var serverKey = Startup.StaticConfiguration["FireBaseKey"];
            var senderId = Startup.StaticConfiguration["FireBaseSender"];
            if (string.IsNullOrEmpty(serverKey) && string.IsNullOrEmpty(senderId))
                return;

            var uri = new Uri(url);
            string json = "";
            try
            {
                // Users without a push token are skipped here. A null payload means no recipient
                // had a token, and no request is made.
                json = CreateJsonPayloadForPush(recipients.Where(r => !string.IsNullOrEmpty(r.PushToken)).Select(r => r.PushToken), subject, body, ticketId, withSound);
                if (json != null)
                {
                    var httpMessage = new HttpMessage()
                    {
                        RequestUri = uri,
                        Method = HttpMethod.Post,
                        Content = new StringContent(json, Encoding.UTF8, "application/json")
                    };

                    httpMessage.Headers.TryAddWithoutValidation("Authorization", "key=" + serverKey);
                    httpMessage.Headers.TryAddWithoutValidation("Sender", "id=" + senderId);

                    var resp = await JitbitHttpClient.SendAsyncMsg(httpMessage, 20000);

                    if (!resp.IsSuccessStatusCode)
                        ExceptionHandler.SendErrorReport((await resp.Content.ReadAsStringAsync()) + "\n\n" + json, (Exception)null);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.SendErrorReport(json, ex);
            }
        }

        /// <summary>
        /// One token uses the single-target "to" field, and several use "registration_ids"; for
        /// example, tokens a and b give "registration_ids": [ "a","b" ]. Subject and body are
        /// JavaScript-string encoded, and the body is trimmed to about 100 characters. Sound is
        /// added only when withSound is set, and the ticket id goes into data as a number.
        /// </summary>
        private static string CreateJsonPayloadForPush(IEnumerable<string> tokens, string subject, string body, int ticketId, bool withSound)
        {

            if (!tokens.Any())
                return null; //nothing to send to anyways

            string firstPart;
            if (tokens.Count() == 1)
                firstPart = "\"to\":\"" + tokens.First() + "\"";
            else
                firstPart = "\"registration_ids\": [ " + string.Join(',', tokens.Select(t => ("\"" + t + "\""))) + " ]";

            // In this $$ raw string, {{...}} interpolates values and single braces are literal
            // JSON.
            return $$"""
                {
                    {{firstPart}},
                    "notification":{
                        "title":"{{HttpUtility.JavaScriptStringEncode(subject)}}",
                        "body":"{{HttpUtility.JavaScriptStringEncode(StringUtils.SmartTrim(body, 100))}}"
                        {{(withSound ? ", \"sound\" : \"default\"" : "")}}
                    },
                    "data":{
                        "ticketId": {{ticketId}}
                    }
                }
                """;
        }

        /// <summary>
        /// Builds the default recipients for each notification type; types without a case, such as
        /// AutomationRule, get an empty list. The originator is excluded in every query except the
        /// TechnicianAssigned one, and the synthetic submitter entry for new tickets is not
        /// filtered either. The final Distinct compares with UserInfo's default equality.
        /// </summary>
        public static IEnumerable<UserInfo> GetStandardRecipients(Microsoft.Data.SqlClient.SqlConnection cn, TicketBasicInfoWithBody ticket,
            NotificationType notificationType, bool techsOnly, int originatorUserId, string ticketUserEmail, bool ticketUserSendEmail, Settings.InstanceSettings instanceSettings)
        {
            IEnumerable<UserInfo> users = Enumerable.Empty<UserInfo>();

            switch (notificationType)
            {
                case NotificationType.CommentAdded:
                case NotificationType.TicketClosed:
                    // Comments and closing reach the submitter, the assignee (sent as 0 when none)
                    // and subscribers, minus the originator and disabled users. For tech-only
                    // comments the appended clause keeps only admins and users with a permission
                    // row for the category.
                    users = DBUtils.Query<UserInfo>(cn, """
                        SELECT hdUsers.UserID, hdUsers.Email, hdUsers.PushToken, hdUsers.Username, hdUsers.SendEmail
                        FROM hdUsers
                        WHERE	(
                                    UserID=@TicketUserID OR
                                    UserID=@AssignedToUserID OR 
                                    UserID IN (SELECT UserID FROM hdIssueSubscribers WHERE IssueID=@IssueID)
                                )
                        AND UserID<>@UserID AND Disabled=0
        """ + (techsOnly ? " AND (IsAdministrator=1 OR UserID IN (SELECT UserID FROM hdCategoryPermissions WHERE CategoryID=@CategoryID)) " : ""), new
                    {
                        IssueID = ticket.TicketID,
                        UserID = originatorUserId,
                        TicketUserID = ticket.UserID,
                        AssignedToUserID = ticket.AssignedToUserID ?? 0,
                        ticket.CategoryID
                    });

                    //if "Notify all techs on new comment" setting is enabled - also add all techs of the ticket's category
                    if (instanceSettings.NotifyAllTechsOnReply && ticket.UserID == originatorUserId && notificationType == NotificationType.CommentAdded)
                    {
                        //the person who creates new comment is the ticket owner himself, add the category techs
                        var techsInvolvedInTicket = UserUtils.GetTechUsersForCategory(ticket.InstanceID, ticket.CategoryID, cn);
                        // Category techs are added only when the submitter is the commenter,
                        // skipping those who turned email off. Overlap with the assignee is left
                        // to the final Distinct.
                        users = users.Concat(techsInvolvedInTicket.Where(x => x.SendEmail && x.UserID != originatorUserId));
                    }

                    break;

                case NotificationType.NewTicketCreated:

                    // New-ticket techs are users with a permission row for the category and
                    // SendNewTicketTechEmail set. IsTech is selected as 1 so they are marked as
                    // techs.
                    var techUsers = instanceSettings.SendTechniciansEmailOnNewIssue ? DBUtils.Query<UserInfo>(cn, """
                            SELECT hdUsers.UserID, hdUsers.Email, hdUsers.PushToken, 1 AS IsTech, hdUsers.Username, hdUsers.SendEmail
                            FROM hdUsers
                            INNER JOIN hdCategoryPermissions ON hdUsers.UserID = hdCategoryPermissions.UserID
                            WHERE hdCategoryPermissions.CategoryID = @CategoryID
                            AND hdUsers.Disabled=0 AND hdUsers.SendNewTicketTechEmail=1 AND hdUsers.UserID<>@UserID
                        """, new { UserID = originatorUserId, ticket.CategoryID })
                        : [];

                    users = users.Concat(techUsers); //SendNewTicketTechEmail check is inside the query

                    if (instanceSettings.SendAdminEmailOnNewIssue)
                    {
                        var adminUsers = DBUtils.Query<UserInfo>(cn, """
                            SELECT hdUsers.UserID, hdUsers.Email, hdUsers.PushToken, 1 AS IsTech, hdUsers.Username, hdUsers.SendEmail FROM hdUsers
                            WHERE IsAdministrator=1 AND hdUsers.Disabled=0 AND hdUsers.SendNewTicketTechEmail=1 AND InstanceID=@InstanceID AND hdUsers.UserID<>@UserID
                        """, new { UserID = originatorUserId, ticket.InstanceID });

                        // Admins are limited to the ticket's instance and merged with DistinctBy
                        // on UserID, so an admin who is also a category tech appears once.
                        users = users.Concat(adminUsers).DistinctBy(s => s.UserID);
                    }

                    if (!instanceSettings.DisableTicketConfirmationNotification)
                    {
                        // The submitter entry is built from the passed email rather than read from
                        // hdUsers, so it has no username or push token and mobile push skips it.
                        // SendAsync later separates it by address.
                        if (ticketUserSendEmail)
                        {
                            //mix in end-user
                            users = users.Concat([new UserInfo { UserID = ticket.UserID, Email = ticketUserEmail, IsTech = false, SendEmail = true }]);
                            //we filter the end user out later when sending the email
                        }
                    }

                    break;

                case NotificationType.EmailOtherTechsOnTakeover:

                    // Takeover mail goes to category techs with SendNewTicketTechEmail set and,
                    // when EmailOnTakeoverIncludeAdmins is on, to admins who accept email. The
                    // originator is left out of both.
                    if (instanceSettings.EmailOtherTechsOnTakeover)
                    {
                        var techs = DBUtils.Query<UserInfo>(cn, """
                            SELECT hdUsers.UserID, hdUsers.Email, hdUsers.PushToken, hdUsers.Username, hdUsers.SendEmail
                            FROM hdUsers
                            INNER JOIN hdCategoryPermissions ON hdUsers.UserID = hdCategoryPermissions.UserID
                            WHERE hdCategoryPermissions.CategoryID = @CategoryID
                            AND hdUsers.Disabled=0 AND hdUsers.UserID<>@UserID AND hdUsers.SendNewTicketTechEmail=1
                        """, new { UserID = originatorUserId, ticket.CategoryID }); //SendTech check inside the query

                        users = users.Concat(techs);

                        if (instanceSettings.EmailOnTakeoverIncludeAdmins)
                        {
                            users = users.Concat(UserUtils.GetAdminUsers(ticket.InstanceID)
                                    .Where(u => u.SendEmail && u.UserID != originatorUserId));
                        }
                    }

                    break;

                case NotificationType.TechnicianAssigned:
                    // Only the enabled assigned tech is returned, even if they made the assignment
                    // themselves. A null AssignedToUserID is sent as 0.
                    var assignedTech = DBUtils.Query<UserInfo>(cn, """
                        SELECT hdUsers.UserID, hdUsers.Email, hdUsers.PushToken, hdUsers.Username, hdUsers.SendEmail
                        FROM hdUsers
                        WHERE Disabled=0 AND UserID=@AssignedToUserID
                    """, new { AssignedToUserID = ticket.AssignedToUserID ?? 0 });
                    users = users.Concat(assignedTech);
                    break;
            }

            return users.Distinct();
        }
    }
}
