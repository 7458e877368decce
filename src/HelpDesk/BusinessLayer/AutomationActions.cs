/*
 * Defines the automation actions a rule can run against a ticket. Each class keeps its settings in
 * public properties and overrides ExecuteAsync, which receives the ticket object and the id of the
 * user who triggered the rule. An action sends notifications through SendNotifications, writes to
 * the database through TicketUtils, TagUtils or direct Dapper queries, or sends an HTTP request.
 * Several actions also change the in-memory ticket after writing (due date, time spent, submitter,
 * tags, abort flag), so later actions on the same object see the new values. Actions that use
 * _rule reach the owning rule through it and handle it being null.
 */
using Dapper;
using static HelpDesk.BusinessLayer.Integrations;
using Jitbit.Utils;
using Microsoft.AspNetCore.Mvc.TagHelpers;
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Web;

namespace HelpDesk.BusinessLayer
{
    /// <summary>
    /// Emails the primary assignee, optionally the secondary assignees as well, and can also send a
    /// push notification to the same recipients.
    /// </summary>
    [Description("Send email to assigned tech...")]
    public class NotifyAssignee : AutomationAction
    {
        public string NotificationText { get; set; }
        public string NotificationSubject { get; set; }
        public bool IncludeSecondary { get; set; }
        public bool SendPush { get; set; }
        protected override async Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            // An unassigned ticket gets no email and no push; the method ends here.
            if (ticket.AssignedToUserID == null)
                return;

            var recipients = new List<UserInfo>(1)
            { 
                UserUtils.GetUserInfoById(ticket.AssignedToUserID.Value)
            };

            var instanceSettings = Settings.Get(ticket.InstanceID);



            // Secondary assignees are added only when the action requests them and the instance
            // has multi-assign enabled; if either is off, the list holds just the primary
            // assignee.
            if (IncludeSecondary && instanceSettings.EnableMultiAsssign)
                recipients.AddRange(TicketUtils.GetSecondaryAssignees(ticket.TicketID));

            await SendNotifications.SendAsync(ticket, NotificationText, NotificationType.AutomationRule, originatorUserId, false, recipients, null, null, NotificationSubject);


            // The push goes to the same recipient list as the email, so secondary assignees get a
            // push only when they were added above.
            if (SendPush)
            {
                // The builder expands template variables in the subject and the text; the results
                // are then stripped of HTML before being sent as push notifications.
                var builder = new MailTemplateBuilder(ticket, ticket.SubmitterUserInfo);

                var subj = await builder.ProcessStringEmailTemplate(
                                    NotificationSubject.UnknownToHtml(), "", "", "", NotificationType.AutomationRule
                                );

                var body = await builder.ProcessStringEmailTemplate(
                                NotificationText.UnknownToHtml(), "", "", "", NotificationType.AutomationRule
                            );

                await SendNotifications.SendPushNotificationsAsync(recipients,
                        subj.StripHTMLFast(decode: false),
                        body.StripHTMLFast(decode: false),
                        ticket.TicketID, true
                    );
            }
        }
    }

    [Description("Send email to ticket submitter...")]
    public class NotifySubmitter : AutomationAction
    {
        public string NotificationText { get; set; }
        public string NotificationSubject { get; set; }

        protected override async Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            // The submitter is the only recipient; subject and text are passed to SendAsync as
            // configured.
            await SendNotifications.SendAsync(ticket, NotificationText, NotificationType.AutomationRule, originatorUserId, false, new List<UserInfo>(1) { ticket.SubmitterUserInfo }, null, null, NotificationSubject);
        }
    }

    [Description("Send email to ticket submitter's manager(s)...")]
    public class NotifyManager : AutomationAction
    {
        public string NotificationText { get; set; }
        public string NotificationSubject { get; set; }

        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            // When the submitter has no managers, nothing is sent and a completed task is
            // returned.
            var managers = UserUtils.GetUsersManagers(ticket.SubmitterUserInfo);

            if (managers.Count == 0)
                return Task.CompletedTask;

            return SendNotifications.SendAsync(ticket, NotificationText, NotificationType.AutomationRule, originatorUserId, false, managers, null, null, NotificationSubject);
        }
    }

    [Description("Send email to last replier...")]
    public class NotifyLastReplier : AutomationAction
    {
        public string NotificationText { get; set; }
        public string NotificationSubject { get; set; }

        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            int replierId;

            //hate to do it, but this search must be done as SYSTEM, not the current user
            using (var db = DBUtils.GetNewOpenConnection())
                replierId = db.ExecuteScalar<int>("SELECT TOP 1 UserID FROM hdComments WHERE IssueID = @IssueID AND IsSystem=0 AND UserID IS NOT NULL ORDER BY CommentID DESC", new { IssueID = ticket.TicketID });

            // Dapper's ExecuteScalar<int> returns 0 when the query finds no row. So 0 here means
            // the ticket has no non-system comment with a user attached, and no email is sent.
            if (replierId == 0)
                return Task.CompletedTask;


            return SendNotifications.SendAsync(ticket, NotificationText, NotificationType.AutomationRule, originatorUserId, false, new List<UserInfo>(1) { UserUtils.GetUserInfoById(replierId) }, null, null, NotificationSubject);
        }
    }

    [Description("Add X minutes to 'Time Spent'...")]
    public class AddTimeSpentAction : AutomationAction
    {
        public int Minutes { get; set; }

        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            // Both the stored column and the in-memory ticket are increased, so later steps in the
            // same run see the new total. For example, Minutes = 15 adds 900 seconds to each.
            using (var db = DBUtils.GetNewOpenConnection())
                db.Execute("UPDATE hdIssues SET TimeSpentInSeconds=TimeSpentInSeconds + 60 * @Minutes WHERE IssueID=@issueId",
                    new { issueId = ticket.TicketID, Minutes }
                );

            ticket.TimeSpentInSeconds += 60 * Minutes;

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Creates a new ticket in the configured category and links it to the current ticket as a
    /// subticket.
    /// </summary>
    [Description("Create subticket...")]
    public class AddSubticketAction : AutomationAction
    {
        public int CategoryId { get; set; }

        public string Subject { get; set; }
        public string Body { get; set; }

        public int? AssigneeUserId { get; set; }

        protected override async Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            string newBody = Body;
            string newSubject = Subject ;
            MailTemplateBuilder tpl = null;
            // Template processing runs only when the text contains '#'; otherwise the text is used
            // verbatim. The body gets the html marker and HTML conversion before processing, while
            // the subject is processed as it stands.
            if (Body.Contains('#'))
            {
                tpl = new MailTemplateBuilder(ticket, ticket.SubmitterUserInfo);
                newBody = await tpl.ProcessStringEmailTemplate(
                    "<!--html-->" + Body.UnknownToHtml(), "", "", TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID), NotificationType.AutomationRule
                );
            }

            if (Subject.Contains('#'))
            {
                // The builder is created at most once and shared by body and subject.
                tpl ??= new MailTemplateBuilder(ticket, ticket.SubmitterUserInfo);
                newSubject = await tpl.ProcessStringEmailTemplate(
                    Subject, "", "", TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID), NotificationType.AutomationRule
                );
            }

            // The new ticket is filed under the current ticket's submitter (ticket.UserID), not
            // under the user who triggered the rule.
            var newIssueId = await TicketUtils.AddNewTicketAsync(
                ticket.UserID, CategoryId, newSubject, newBody, 0, ticket.InstanceID,
                assigneeUserId: AssigneeUserId
            );

            // The link can only be made after the new ticket exists, because it needs newIssueId.
            TicketUtils.AddSubTicket(ticket.TicketID, newIssueId, ticket.InstanceID);
        }
    }

    [Description("Send email to particular user...")]
    public class SendEmailToUser : AutomationAction
    {
        public string NotificationText { get; set; }
        public string NotificationSubject { get; set; }
        public bool IncludeTicketAttachments { get; set; }
        public int UserID { get; set; }

        protected override async Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {

            // If UserID matches no user, the action ends without sending anything.
            var user = UserUtils.GetUserInfoById(UserID);

            if (user is null)
                return;
            List<FileAttachment> attachments = null;
            // Attachments, including their file data, are loaded only when requested; otherwise
            // null is passed and the email goes out without them.
            if(IncludeTicketAttachments)
            {
                attachments = await Attachments.GetTicketAttachmentsWithFileData(ticket.TicketID, 0, true);
            }
            await SendNotifications.SendAsync(ticket, NotificationText, NotificationType.AutomationRule, originatorUserId, false, new[] { user }, attachments, null, NotificationSubject);
        }
    }

    [Description("Set due date...")]
    public class SetDueDateAction : AutomationAction
    {
        /// <summary>
        /// Whole days added to the base date; when working hours are considered, these are work
        /// days.
        /// </summary>
        public int DueDateOffset { get; set; }

        public int DueDateOffsetHours { get; set; }
        public int DueDateOffsetMinutes { get; set; }
        public bool ConsiderWorkingHours { get; set; }

        /// <summary>
        /// Reading this property always returns false. Assigning true switches BaseDate to 1
        /// (ticket creation date); assigning false leaves BaseDate unchanged.
        /// </summary>
        public bool UseTicketDateNotCurDate { get => false; 
            set
            {
                if (value)
                    BaseDate = 1;
            } 
        }

        /// <summary>
        /// 0 - now, 1 - ticket creation date, 2 - due date
        /// </summary>
        public int BaseDate { get; set; }

        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            // All three offsets at zero means the due date is cleared, both on the in-memory
            // ticket and in storage.
            if (DueDateOffset == 0 && DueDateOffsetHours == 0 && DueDateOffsetMinutes == 0)
            {
                ticket.DueDate = null;
                return TicketUtils.ChangeTicketDueDate(ticket.TicketID, 0, null, ticket.InstanceID, ticket: ticket);
            }

            DateTime newDueDate;

            var instanceSettings = Settings.Get(ticket.InstanceID);

            // Any BaseDate other than 1 or 2 uses the instance's current time. BaseDate 2 also
            // falls back to the current time when the ticket has no due date yet.
            DateTime baseDate = DateTimeUtils.GetCurrTime(ticket.InstanceID);
            if (BaseDate == 1)
                baseDate = ticket.IssueDate;
            else if (BaseDate == 2)
            {
                if (ticket.DueDate.HasValue)
                    baseDate = ticket.DueDate.Value;
            }


            // Working-hours arithmetic is used only when requested and the instance defines both a
            // work start and a work end; otherwise plain calendar time is added. In both branches
            // the minutes are ordinary minutes. Calendar example: base Monday 10:00, DueDateOffset
            // 1, hours 2, minutes 30 gives Tuesday 12:30.
            if (ConsiderWorkingHours && instanceSettings.WorkTimeFrom != null && instanceSettings.WorkTimeTo != null)
            {
                newDueDate = baseDate.AddWorkDays(DueDateOffset, instanceSettings)
                            .AddWorkHours(DueDateOffsetHours, instanceSettings)
                            .AddMinutes(DueDateOffsetMinutes);
            }
            else
                newDueDate = baseDate.AddDays(DueDateOffset).AddHours(DueDateOffsetHours).AddMinutes(DueDateOffsetMinutes);

            // The in-memory ticket is updated before saving, so later actions in the run see the
            // new due date.
            ticket.DueDate = newDueDate;
            return TicketUtils.ChangeTicketDueDate(ticket.TicketID, 0, newDueDate, ticket.InstanceID, ticket:ticket);
        }
    }

    [Description("Cancel further email notifications for this event...")]
    public class AbortEmailAction : AutomationAction
    {
        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            // This action only sets a flag on the ticket object; it has effect through whatever
            // code reads AbortFurtherEmail after the rule runs.
            ticket.AbortFurtherEmail = true;
            return Task.CompletedTask;
        }
    }

    [Description("Set ticket status...")]
    public class SetStatusAction : AutomationAction
    {
        public int StatusId { get; set; }

        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            return TicketUtils.ChangeStatus(ticket.TicketID, StatusId, 0, ticket);
        }
    }

    [Description("Set ticket submitter...")]
    public class SetSubmitterAction : AutomationAction
    {
        public int UserID { get; set; }

        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            // After the stored submitter changes, the in-memory UserID is updated and the old
            // SubmitterUserInfo is dropped, so the object no longer describes the previous
            // submitter.
            TicketUtils.ChangeTicketSubmitter(ticket.TicketID, UserID, ticket);
            ticket.UserID = UserID;
            ticket.SubmitterUserInfo = null;
            return Task.CompletedTask;
        }
    }

    [Description("Set ticket priority...")]
    public class SetPriorityAction : AutomationAction
    {
        public int Priority { get; set; }

        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            return TicketUtils.ChangeTicketPriority(ticket.TicketID, 0, Priority, ticket);
        }
    }

    [Description("Add/remove a tag...")]
    public class AddTagAction : AutomationAction
    {
        public int TagID { get; set; }
        public string Tag { get; set; }
        public bool Remove { get; set; } //if true - remove it, otherwise - add it

        protected override async Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            // The in-memory tag list is reset first; otherwise it would still show the tags from
            // before this action.
            ticket.TagIDs = null;

            if (Remove)
                TagUtils.UnTagTicket(ticket.TicketID, TagID);
            else
            {
                // TagTicket receives both the id and the tag text. When TagID is 0, the returned
                // id identifies the tag that was used, which may be newly created.
                var resultTagID = await TagUtils.TagTicket(TagID, Tag, ticket.TicketID, ticket.InstanceID, 0, ticket);

                //in case the tag was just created, we must save new tagId to DB, otherwise it will be recreated on NEXT ticket creation
                if (TagID == 0 && resultTagID != 0)
                {
                    TagID = resultTagID;
                    // When the action is not attached to a rule (_rule is null), the new id is
                    // kept only in this action instance.
                    _rule?.SaveToDb();
                }
            }
        }
    }

    [Description("Remove all tags...")]
    public class RemoveTagsAction : AutomationAction
    {
        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            // Clears the tag list on the in-memory ticket as well as removing every tag from the
            // ticket in storage.
            ticket.TagIDs = null;
            TagUtils.UnTagTicket(ticket.TicketID);
            return Task.CompletedTask;
        }
    }

    [Description("Remove all subscribers...")]
    public class RemoveSubsAction : AutomationAction
    {
        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            TicketSubscribers.RemoveAllSubscribers(ticket.TicketID);
            return Task.CompletedTask;
        }
    }

    [Description("Unshare a shared ticket...")]
    public class UnshareAction : AutomationAction
    {
        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            TicketUtils.UnShareTicket(ticket.TicketID);
            return Task.CompletedTask;
        }
    }

    [Description("Set ticket category...")]
    public class SetCategoryAction : AutomationAction
    {
        public int CategoryId { get; set; }

        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            // The fourth argument tells ChangeTicketCategory whether the owning rule fires on
            // ticket creation; with no rule it is false.
            return TicketUtils.ChangeTicketCategory(ticket.TicketID, CategoryId, 0, _rule?.Type == TriggerType.TicketCreated, ticket);
        }
    }

    /// <summary>
    /// Inside HelpDesk.BusinessLayer this class takes precedence over
    /// System.Collections.Generic.KeyValuePair, so KeyValuePair in this namespace means this
    /// mutable class with settable Key and Value.
    /// </summary>
    [Serializable]
    public class KeyValuePair<K, V>
    {
        public K Key { get; set; }
        public V Value { get; set; }
    }

    /// <summary>
    /// Sends an HTTP request whose URL and body are templates; placeholders in both are filled with
    /// ticket data before sending.
    /// </summary>
    [Description("Send HTTP request...")]
    public class HttpRequestAction : AutomationAction
    {
        /// <summary>
        /// POST/GET/PUT etc.
        /// </summary>
        public string HttpMethod { get; set; }
        public string Url { get; set; }
        public string PostData { get; set; }

        /// <summary>
        /// Decides how values inserted into PostData are encoded and which content type the body is
        /// sent with.
        /// </summary>
        public bool IsPostDataJson { get; set; } //otherwise urlencode

        public string Username { get; set; }
        public string Password { get; set; }

        public List<KeyValuePair<string, string>> CustomHeaders { get; set; }

        /// <summary>
        /// Write-only property that rebuilds CustomHeaders from one string of name:value pairs
        /// separated by '|'. For example, "X-A:1|X-B:2" yields headers X-A = 1 and X-B = 2, and
        /// empty pieces between separators are skipped.
        /// </summary>
        public string CustomHeadersString
        {
            set
            {
                CustomHeaders = new List<KeyValuePair<string, string>>();

                foreach (var pair in value.Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    var keyValue = pair.Split(':');
                    CustomHeaders.Add(new KeyValuePair<string, string>() { Key = keyValue[0], Value = keyValue[1] });
                }
            }
        }

        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            // With no URL configured, the action does nothing.
            if (string.IsNullOrEmpty(Url))
                return Task.CompletedTask;

            var issueUrl = TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID);

            // Values placed in the URL are always URL-encoded, while values placed in the body go
            // through EncodePostData, whose encoding depends on IsPostDataJson.
            var url = Url.Replace("#subject#", HttpUtility.UrlEncode(ticket.Subject)).Replace("#url#", HttpUtility.UrlEncode(issueUrl));
            var postText = PostData.Replace("#subject#", EncodePostData(ticket.Subject)).Replace("#url#", EncodePostData(issueUrl));

            // Each of the following placeholders is replaced only after a check that it appears,
            // so lookups such as technician name and category name run only when needed.
            if (postText.Contains("#from#") || url.Contains("#from"))
            {
                postText = postText.Replace("#from#", EncodePostData(ticket.SubmitterUserInfo.FullName));
                url = url.Replace("#from#", HttpUtility.UrlEncode(ticket.SubmitterUserInfo.FullName));
            }

            if (postText.Contains("#fromEmail#") || url.Contains("#fromEmail"))
            {
                postText = postText.Replace("#fromEmail#", EncodePostData(ticket.SubmitterUserInfo.Email));
                url = url.Replace("#fromEmail#", HttpUtility.UrlEncode(ticket.SubmitterUserInfo.Email));
            }

            if (postText.Contains("#body#"))
            {
                postText = postText.Replace("#body#", EncodePostData(ticket.Body));
            }

            if (postText.Contains("#technician#") || url.Contains("#technician"))
            {
                if (ticket.AssignedToUserID.HasValue)
                {
                    var techName = UserUtils.GetUserNameById(ticket.AssignedToUserID.Value);
                    postText = postText.Replace("#technician#", EncodePostData(techName));
                    url = url.Replace("#technician#", HttpUtility.UrlEncode(techName));
                } else
                {
                    // Without an assignee, the technician placeholder is removed and leaves an
                    // empty value.
                    postText = postText.Replace("#technician#", "");
                    url = url.Replace("#technician#", "");
                }
            }

            if (postText.Contains("#date#") || url.Contains("#date"))
            {
                postText = postText.Replace("#date#", EncodePostData(ticket.IssueDate.ToString()));
                url = url.Replace("#date#", HttpUtility.UrlEncode(ticket.IssueDate.ToString()));
            }

            if (postText.Contains("#category#") || url.Contains("#category"))
            {
                var categoryName = TicketCategories.GetCategoryName(ticket.InstanceID, ticket.CategoryID, true);
                postText = postText.Replace("#category#", EncodePostData(categoryName));
                url = url.Replace("#category#", HttpUtility.UrlEncode(categoryName));
            }

            // Custom-field placeholders matched by CFRegex are replaced with the field's value. A
            // non-numeric id, a missing field or a null value yields an empty string; the URL pass
            // below does the same with URL encoding.
            postText = MailTemplateBuilder.CFRegex().Replace(postText, match =>
            {
                if (int.TryParse(match.Groups[1].ValueSpan, out var fieldId))
                {
                    var fieldValue = ticket.GetCustomField(fieldId)?.Value?.ToString();
                    return EncodePostData(fieldValue);
                }

                return "";
            });

            url = MailTemplateBuilder.CFRegex().Replace(url, match =>
            {
                if (int.TryParse(match.Groups[1].ValueSpan, out var fieldId))
                {
                    var fieldValue = ticket.GetCustomField(fieldId)?.Value?.ToString();
                    return HttpUtility.UrlEncode(fieldValue);
                }

                return "";
            });

            if (postText.Contains("#most_recent_message#"))
            {
                // Inserts the body of the latest comment that is neither technicians-only nor a
                // system comment. With no such comment the query returns null, which
                // EncodePostData turns into an empty string.
                using (var db = DBUtils.GetNewOpenConnection())
                {
                    string thereply = db.ExecuteScalar<string>("SELECT TOP 1 Body FROM hdComments WITH(NOLOCK) WHERE IssueID=@IssueID AND (ForTechsOnly=0) AND (IsSystem=0) ORDER BY hdComments.CommentID DESC", new { IssueID = ticket.TicketID });
                    postText = postText.Replace("#most_recent_message#", EncodePostData(thereply)); //recursion - CAREFUL!!! inject vars before!
                }
            }

            if (postText.Contains("#ticketId#") || url.Contains("#ticketId#"))
            {
                // Ticket and status ids are inserted as plain numeric text without further
                // encoding.
                postText = postText.Replace("#ticketId#", ticket.TicketID.ToString());
                url = url.Replace("#ticketId#", ticket.TicketID.ToString());
            }

            if (postText.Contains("#statusId#") || url.Contains("#statusId#"))
            {
                postText = postText.Replace("#statusId#", ticket.StatusID.ToString());
                url = url.Replace("#statusId#", ticket.StatusID.ToString());
            }

            if (postText.Contains("#priority#") || url.Contains("#priority#"))
            {
                postText = postText.Replace("#priority#", ticket.Priority.ToString());
                url = url.Replace("#priority#", ticket.Priority.ToString());
            }

            try
            {
                // The request is built from the fully substituted URL and the configured method
                // name.
                var httpMessage = new HttpMessage
                {
                    RequestUri = new Uri(url),
                    Method = new HttpMethod(HttpMethod),
                };

                if (CustomHeaders != null)
                    foreach (var pair in CustomHeaders)
                    {
                        httpMessage.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                    }


                // Basic authentication is added only when both username and password are
                // non-blank.
                if (!string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password))
                    httpMessage.BasicAuthorization = (username: Username, password: Password);

                // Only non-GET requests carry a body, and its content type follows IsPostDataJson.
                if (HttpMethod != "GET")
                    httpMessage.Content = new StringContent(postText, Encoding.UTF8, IsPostDataJson ? "application/json" : "application/x-www-form-urlencoded");

                // The send is started but not awaited, so ExecuteAsync returns a completed task
                // without waiting for the response.
                TaskUtils.FireAndForget(JitbitHttpClient.SendAsyncMsg(httpMessage));
            }
            catch
            {
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Encodes one value for the body. Null becomes empty, and a leading "&lt;!--html--&gt;"
        /// marker (11 characters) is dropped. The rest is URL-encoded for form data, so "a b"
        /// becomes "a+b", or JavaScript-escaped for JSON.
        /// </summary>
        string EncodePostData(string? input)
        {
            if (input is null)
                return "";

            if (input.StartsWith("<!--html-->"))
                input = input.Substring(11);

            if (!IsPostDataJson)
                return HttpUtility.UrlEncode(input);

            return System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode(input);
        }
    }
}
