/*
 * Serves the ticket page and the many ajax endpoints that its toolbar, reply form and side panels
 * call. These cover viewing, printing and sharing tickets, editing comments and bodies, changing
 * status, assignee, subscribers, tags, dates and custom fields, and sending tickets to outside
 * trackers. Nearly every action reads or writes through static business-layer helpers, keyed by
 * ticket id and the current instance id. Many actions rebuild a ViewTicketModel and return the
 * _TicketToolbar partial so the page can swap that part in place. New comments reach open browsers
 * over SignalR, and AI-written text streams back through a channel that a background producer
 * fills.
 */
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using HelpDesk.Resources;
using Jitbit.Utils;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;
using static HelpDesk.BusinessLayer.Integrations;

namespace HelpDesk.Controllers
{
    #pragma warning disable asp0019
    [Authorize, TechsOnlyWithExceptions]
    [ValidateInstanceForParameter(ParameterName = "ticketId", ParameterColumnMapping = "IssueID", TableName = "hdIssues", SkipActionName = "ViewTicket")]
    public partial class TicketController(HdSettingsService hdSettingsService) : BaseController(hdSettingsService)
    {

        /// <summary>
        /// Main ticket page. NoStore with no cache location tells browsers and proxies not to keep
        /// a copy, so status or assignee changes are visible on the next load. AllowNonTechs opens
        /// the action to end users, and the permission check below decides whether they may see
        /// this particular ticket.
        /// </summary>
        [HttpGet, ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
        [AllowNonTechs] //main method for displaying tickets
        public async Task<IActionResult> ViewTicket(int ticketId)
        {
            // The three boolean flags here are true, false, false, which differs from the toolbar
            // refreshes below that pass false, true, true. Null means no ticket with this id was
            // found for the current instance.
            var model = await ViewTicketModel.CreateModel(ticketId, CurrentInstanceID, true, false, false);
            

            //ticket not found or deleted - maybe it was merged into another one
            if (model == null || model.StatusID == TicketStatus.Deleted)
            {
                // A missing or deleted ticket may have been merged into another one. A result
                // equal to ticketId is treated as "not merged", so only a different id causes a
                // redirect to the surviving ticket.
                var mergedInto = TicketUtils.FindMergedTicketId(ticketId);
                if (mergedInto != ticketId)
                {
                    return Redirect("~/Ticket/" + mergedInto);
                }
                
                // A deleted ticket that was not merged still has a model, so it falls through. The
                // next check then lets techs open it and gives everyone else a 404.
                if (model == null)
                    return ErrorPage(LangStrings.NoTicketsFound, null, 404);
            }

            // Deleted tickets stay viewable by techs, for example so they can be restored through
            // Undelete. End users get the same not-found page as for a missing ticket.
            if (model.StatusID == TicketStatus.Deleted && !User.IsTech())
            {
                return ErrorPage(LangStrings.NoTicketsFound, null, 404);
            }
            
            //permissions check
            if (!CheckTicketViewPermissionsForCurrentUserId(ticketId))
            {
                // The permission failure is rendered as a message page with status 200, not 403.
                return ErrorPage(LangStrings.NotEnoughPermissions, null, 200);
            }

            // View history is recorded only after every check has passed, so tickets the user was
            // refused never show up in the recent list.
            TicketUtils.UpdateViewHistory(ticketId, HttpContext); //update the last N tickets viewed by the user
            
            // Anonymous visitors have user id 0 and are skipped, so no last-seen record is written
            // for them. The IP lookup is passed true as its second argument.
            if (UserUtils.CurrentUserID != 0) 
                UpdateLastSeenDate(User.UserID, WebHelpers.GetUserIpAddress(Request, true), "", Request.Headers.UserAgent);

            #region UI STUFF

            //update viewers
            if (UserUtils.IsCurrentUserTech())
                ViewBag.OtherTechsViewing = ViewingTechs.GetViewingTechString(ticketId, CurrentInstanceID, UserUtils.CurrentUserInfo);
            #endregion

            // OtherTechsViewing is only set for techs. The view has to cope with it being absent
            // for end users.
            return View(model);
        }

        /// <summary>
        /// Rebuilds only the toolbar partial for a ticket. A missing ticket returns an empty
        /// result, and the client is left as it is.
        /// </summary>
        [AllowNonTechs]
        public async Task<IActionResult> RefreshToolbar(int ticketId)
        {
            // Uses the same flag set as ChangeStatus, TakeOver, Reopen and Undelete, which all
            // return this same partial.
            var model = await ViewTicketModel.CreateModel(ticketId, CurrentInstanceID, false, true, true);
            if (model == null)
                return Empty;

            return PartialView("_TicketToolbar", model);
        }

        /// <summary>
        /// Creates a public read-only link for a ticket. The ticket id arrives as "id", so this
        /// attribute repeats the instance check under that parameter name.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task<IActionResult> Share(int id)
        {
            // Share links are signed with the auto-login shared secret. With no secret, or one
            // shorter than five characters, nothing is shared and an empty result is returned.
            if (string.IsNullOrEmpty(HdSettings.AutoLoginSharedSecret) || HdSettings.AutoLoginSharedSecret.Length < 5)
                return Empty;

            // The ticket is flagged as shared first. Then the hash that ViewShared compares
            // against its h parameter is returned as plain text for the client to build the link.
            await TicketUtils.ShareTicket(id, User.UserID);
            return Content(TicketUtils.GetSharingHash(id, HdSettings), "text/plain");
        }

        /// <summary>
        /// Turns sharing off, then reloads the ticket page. Links already handed out stop working
        /// because ViewShared also checks IsTicketShared.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public IActionResult Unshare(int id)
        {
            TicketUtils.UnShareTicket(id);
            return Redirect("~/Ticket/" + id);
        }

        /// <summary>
        /// Public, anonymous view of a shared ticket, rendered with the print layout.
        /// </summary>
        [AllowNonTechs, AllowAnonymous]
        public async Task<IActionResult> ViewShared(int id, string h)
        {
            // The hash is recomputed from the id and the current settings on every request. A link
            // therefore works only while the secret that produced it is unchanged.
            var hash = TicketUtils.GetSharingHash(id, HdSettings);
            if (h != hash)
                return Empty;

            // A correct hash is not enough: the ticket must also still be flagged as shared, which
            // is how Unshare revokes old links.
            if (!TicketUtils.IsTicketShared(id))
                return Empty;

            // The Print view takes a collection, so the single model is wrapped in a one-element
            // collection expression.
            ViewTicketModel[] model = [await ViewTicketModel.CreateModel(id, CurrentInstanceID, false, false, false)];
            return View("Print", model);
        }

        /// <summary>
        /// Sends a comment again to the recipients whose copy bounced. Nothing is returned to the
        /// caller.
        /// </summary>
        public async Task ResendBouncedComment(int commentId)
        {
            await TicketComments.ResendCommentToBouncedRecipients(commentId, CurrentInstanceID);
        }

        /// <summary>
        /// Renders the HTML input for one custom field, for example when a dependent field must be
        /// redrawn after its parent changes.
        /// </summary>
        [HttpPost, AllowNonTechs]
        public IActionResult CustomFieldInput(int fieldId, string value, int type, int? parentFieldId = null)
        {
            // The integer type from the client is cast directly to CustomFieldType. The other
            // boolean and string arguments are fixed for this ajax render.
            return Content(CustomFields.RenderCustomFieldInput((CustomFieldType)type, fieldId, value, true, false, null, false, true, "", parentFieldId, true));
        }

        [TechsOnlyOrHasPermissions, HttpPost]
        public async Task<IActionResult> ChangePriority(int ticketId, int priorityId)
        {
            return JavaScript("window.location='" + Url.Content("~/User/Trial") + "';");
        }

        /// <summary>
        /// Renders a comment posted as JSON into the comment-list partial. The page can then show a
        /// reply built on the client without reloading the thread.
        /// </summary>
        [AllowNonTechs, HttpPost, Consumes("application/json")]
        public IActionResult RenderComment([FromBody] RenderCommentModel data)
        {
            // A body that is missing or has no model yields an empty result and is not treated as
            // an error.
            if (data == null || data.model == null)
                return Empty;

            // A null body becomes an empty string before rendering.
            if (data.model.Body == null)
                data.model.Body = "";

            // For system comments, each attachment is marked as belonging to a system comment so
            // the partial renders it that way.
            if (data.model.IsSystem)
            {
                foreach (var attachment in data.model.Attachments)
                {
                    attachment.CommentIsSystem = true;
                }
            }

            // The posted subscribers are passed along with the comment so the partial can show who
            // it went to.
            return PartialView("_TicketCommentList", new TicketCommentsModel(data.model, data.subscribers));
        }

        /// <summary>
        /// Returns the sharing dialog. The ticket id is the partial's whole model.
        /// </summary>
        public IActionResult SharePopup(int id)
        {
            return PartialView("_SharePopup", id);
        }

        /// <summary>
        /// Returns the SnipeIt side panel for the ticket. The id is the only model.
        /// </summary>
        public IActionResult RenderSnipeIt(int id)
        {
            return PartialView("Integrations/_SnipeIt", id);
        }

        /// <summary>
        /// Edit form for a single comment. Techs may edit any comment on a ticket that exists in
        /// this instance, and any other user may edit only a comment they wrote.
        /// </summary>
        [AllowNonTechs]
        public IActionResult EditComment(int id, int ticketId)
        {
            // The comment is loaded by its own id. The ticketId parameter is not used here, and
            // the ticket comes from comment.IssueID.
            var comment = TicketComment.GetCommentById(id);
            if (comment == null)
                return Content("Not found");

            // TicketExists is given the current instance, so a tech cannot edit a comment whose
            // ticket belongs to another instance.
            var canEdit = TicketUtils.TicketExists(comment.IssueID, CurrentInstanceID, false) && UserUtils.IsCurrentUserTech();

            // Authorship grants edit rights without the ticket-existence check that techs must
            // pass.
            if (!canEdit)
                canEdit = comment.UserID == UserUtils.CurrentUserID; //authors can edit their own replies

            if (!canEdit)
                return Content("Access denied: you have no permissions to edit comments (to be able to edit a comment you have to be either an admin or a technician in this category.");

            return View(comment);
        }

        /// <summary>
        /// Saves an edited comment, or deletes it. This permission check differs from the GET: here
        /// the ticket must exist in this instance both for techs and for the author.
        /// </summary>
        [HttpPost, AllowNonTechs]
        public async Task<IActionResult> EditComment(int id, TicketComment model, bool skipFile = false)
        {
            var comment = TicketComment.GetCommentById(id);
            if (comment == null)
                return Content("Not found");

            var canEdit = TicketUtils.TicketExists(comment.IssueID, CurrentInstanceID, false)
                && (UserUtils.IsCurrentUserTech() || comment.UserID == UserUtils.CurrentUserID);

            if (!canEdit)
                return Content("Access denied: you have no permissions to edit comments (to be able to edit a comment you have to be either an admin or a technician in this category.");

            // A non-empty "delete" form field deletes the comment only for admins. For anyone else
            // the field is ignored and the edit below runs instead.
            if (!string.IsNullOrEmpty(Request.Form["delete"]) && UserUtils.IsCurrentUserAdmin())
            {
                await TicketComments.DeleteCommentByIDAsync(id, comment.IssueID, CurrentInstanceID);
            }
            else
            {
                // Files uploaded while editing are held in the session.
                // GetAndClearAttachmentFromSession empties that store, so each file is attached
                // once, to this comment id.
                foreach (var file in await GetAndClearAttachmentFromSession())
                {
                    await Attachments.AddAttachmentAsync(comment.IssueID, User.UserID, file, id, null, false);
                }

                // The body and the techs-only flag are written before the edit log is created, and
                // the log keeps the body loaded before this update.
                TicketComments.UpdateCommentByID(id, model.Body, model.ForTechsOnly);

                // The log file is named after the comment: comment 42 produces ReplyEditLog42.txt.
                // DeleteAttachment refuses to delete files with that prefix, so the previous body
                // stays on record.
                if (!skipFile) //keep the previous body as an attached log file
                {
                    var editLog = new FileAttachment
                    {
                        FileName = "ReplyEditLog" + id + ".txt",
                        FileData = StringUtils.ToBytesWithBOM("The reply was edited. \n\nPREVIOUS BODY:\n" + comment.Body + "\n\nEdited by: " + UserUtils.CurrentUserName, Encoding.UTF8),
                        InstanceID = CurrentInstanceID
                    };
                    // The log is attached to the same ticket and comment, under the id of the user
                    // who made the edit.
                    await Attachments.AddAttachmentAsync(comment.IssueID, UserUtils.CurrentUserID, editLog, id, null, false);
                }
            }

            // Both the delete and the edit paths end on the ticket page.
            return Redirect("~/Ticket/" + comment.IssueID);
        }

        /// <summary>
        /// Pushes comments newer than latestCommentId to one SignalR connection, not in the HTTP
        /// response. The caller gets an empty response either way.
        /// </summary>
        public async Task GetCommentsSince(int ticketId, int latestCommentId, string signalrConnectionId)
        {
            // Without a connection id there is no one to push to, so nothing happens.
            if (string.IsNullOrWhiteSpace(signalrConnectionId))
                return;

            // Pushing is skipped while the app starts or shuts down.
            if (Startup.IsAppStartingOrShuttingDown())
                return;

            //only once a minute for the same ticket and comment
            if (!MemoryCache.Default.Add("GetCommentsSince" + ticketId + latestCommentId, 1, DateTimeOffset.UtcNow.AddMinutes(1)))
                return;

            // The hub context, its clients or the connection may be unavailable. The
            // null-conditional chain then yields null and nothing is sent. The cache entry above
            // is already added at this point, so the same request is still ignored for a minute.
            var client = HelpdeskSignalrHub.CurrentHubContext()?.Clients?.Client(signalrConnectionId);
            if (client != null)
            {
                // The caller's tech status is passed in so GetComments can select comments by
                // viewer type.
                var comments = TicketCommentsModel.GetComments(ticketId, User.IsTech(), latestCommentId);
                foreach (var comment in comments)
                {
                    // Each comment is sent as its own "newComment" message, in the order
                    // GetComments returns them.
                    await client.SendAsync("newComment", comment);
                }
            }
        }

        /// <summary>
        /// Returns the category drop-down partial, with categoryId as the preselected value. 0 is
        /// the default.
        /// </summary>
        [AllowNonTechs]
        public IActionResult GetCategoriesHtmlSelect(int categoryId = 0)
        {
            return PartialView("_TicketCategories", categoryId);
        }

        /// <summary>
        /// Changes only the subject. Compared with EditTicket, the body argument here is null.
        /// </summary>
        [HttpPost, TechsOnlyOrSubmitter]
        public async Task EditSubject(int ticketId, string subject)
        {
            await TicketUtils.UpdateTicketAsync(ticketId, subject, null, User.UserID, false, null);
        }

        [SpecialUsersOnly(Admin = true, Manager = true, Submitter = true, Tech = true)]
        public async Task<IActionResult> ChangeCategory(int ticketId, int categoryId)
        {
            return JavaScript("window.location='" + Url.Content("~/User/Trial") + "';");
        }

        /// <summary>
        /// Two modes. With returnHtml, the status is changed through the toolbar model, and the
        /// re-rendered toolbar shows the new state. Without it, TicketUtils changes the status
        /// directly and only 200 is returned.
        /// </summary>
        [TechsOnlyOrHasPermissions]
        public async Task<IActionResult> ChangeStatus(int ticketId, int newStatusId, bool returnHtml = true)
        {
            if (returnHtml)
            {
                var model = await ViewTicketModel.CreateModel(ticketId, CurrentInstanceID, false, true, true);
                // A missing ticket gets a script that sends the browser to the site root, because
                // the caller expects HTML or script rather than an error code.
                if (model == null)
                    return JavaScript("window.location='" + Url.Content("~/") + "';");

                await model.ChangeStatus(newStatusId);
                return PartialView("_TicketToolbar", model);
            }

            // The non-HTML path passes null and false for the remaining options.
            await TicketUtils.ChangeStatus(ticketId, newStatusId, User.GetUserID(), null, false);
            return Ok();
        }

        /// <summary>
        /// Takes the ticket for the current tech and returns the refreshed toolbar.
        /// </summary>
        public async Task<IActionResult> TakeOver(int ticketId)
        {
            var model = await ViewTicketModel.CreateModel(ticketId, CurrentInstanceID, false, true, true);
            if (model == null)
                return JavaScript("window.location='" + Url.Content("~/") + "';");

            // Takeover happens only for a New ticket or one with no assignee. Otherwise the
            // toolbar comes back unchanged, and the existing assignee keeps the ticket.
            if (model.StatusID == TicketStatus.New || !model.AssignedToUserID.HasValue)
                await TicketUtils.TakeoverTicket(model.TicketID, User.GetUserInfo(), CurrentInstanceID, model);

            return PartialView("_TicketToolbar", model);
        }

        /// <summary>
        /// Reopens a ticket through TicketUtils. The model is passed in so the toolbar partial
        /// reflects the change.
        /// </summary>
        [TechsOnlyOrHasPermissions]
        public async Task<IActionResult> Reopen(int ticketId)
        {
            var model = await ViewTicketModel.CreateModel(ticketId, CurrentInstanceID, false, true, true);
            if (model == null)
                return JavaScript("window.location='" + Url.Content("~/") + "';");

            // The model built above is handed to ReOpenTicket, and the same object is then
            // rendered as the toolbar.
            await TicketUtils.ReOpenTicket(model.TicketID, User.UserID, model, true, "");
            return PartialView("_TicketToolbar", model);
        }

        /// <summary>
        /// Deletes one attachment. fromKb switches between ticket and knowledge-base handling.
        /// </summary>
        public async Task DeleteAttachment(int fileId, bool fromKb = false)
        {
            // The lookup is scoped to the current instance. A file that is not found is ignored
            // without any error.
            var attachment = await Attachments.GetAttachmentAsync(fileId, CurrentInstanceID, false);
            if (attachment == null)
                return;

            //edit logs can't be deleted
            if (attachment.FileName.StartsWith("TicketEditLog") || attachment.FileName.StartsWith("ReplyEditLog"))
                return;

            // fromKb is passed both as is and negated, so exactly one of those two flags is true
            // on every call.
            await Attachments.DeleteAttachmentAsync(attachment, UserUtils.CurrentUserID, false, !fromKb, fromKb);
        }

        /// <summary>
        /// Admin-only deletion of a comment. There is no response body.
        /// </summary>
        [AdminsOnly]
        public async Task DeleteComment(int commentId, int ticketId)
        {
            await TicketComments.DeleteCommentByIDAsync(commentId, ticketId, CurrentInstanceID);
        }

        /// <summary>
        /// Closes a ticket. CloseLinked comes as an int from the query string, and only the value 1
        /// also closes linked tickets.
        /// </summary>
        [SpecialUsersOnly(Admin = true, Manager = true, Tech = true, Submitter = true)]
        public async Task<IActionResult> Close(int ticketId, int CloseLinked = 0, bool noEmail = false)
        {
            // The current user's info is passed so the close is attributed to them. noEmail is
            // passed straight through.
            var closed = await TicketUtils.CloseIssue(ticketId, UserUtils.CurrentUserInfo, noEmail, false, null, CloseLinked == 1, false, null);
            // Ajax callers receive the boolean result as JSON. Normal requests go to the home page
            // on success and back to the ticket on failure.
            if (WebHelpers.IsAjax(Request))
                return Json(closed);

            if (closed)
                return Redirect("~/");

            return Redirect("~/Ticket/" + ticketId);
        }

        /// <summary>
        /// Deletes a ticket for techs or the ticket's submitter.
        /// </summary>
        [TechsOnlyOrSubmitter, HttpPost]
        public Task DeleteTicket(int ticketId)
        {
            // When RestrictIssueDeletion is on, only admins may delete. Anyone else gets a
            // completed task, so the request still returns 200 and the ticket stays.
            if (HdSettings.RestrictIssueDeletion && !User.IsAdmin())
                return Task.CompletedTask;

            return TicketUtils.DeleteTicketAsync(ticketId, false, false, 0, null);
        }

        /// <summary>
        /// Compares the custom fields of two categories and returns the result as text, so the
        /// client can react before moving a ticket between them.
        /// </summary>
        public IActionResult LostFieldsCheck(int fromCategoryId, int toCategoryId)
        {
            return Content(CustomFields.LostFieldsCheck(fromCategoryId, toCategoryId).ToString());
        }

        /// <summary>
        /// Admin-only restore of a deleted ticket.
        /// </summary>
        [AdminsOnly]
        public async Task<IActionResult> Undelete(int ticketId)
        {
            // The restore runs before the model is built, so the toolbar returned below already
            // shows the restored state.
            TicketUtils.RestoreDeletedTicket(ticketId, 3);
            var model = await ViewTicketModel.CreateModel(ticketId, CurrentInstanceID, false, true, true);
            return PartialView("_TicketToolbar", model);
        }

        /// <summary>
        /// Splits a merged ticket out again, then reloads its page.
        /// </summary>
        public async Task<IActionResult> Unmerge(int id)
        {
            await TicketUtils.UnmergeTicket(id);
            return Redirect("~/Ticket/" + id);
        }

        /// <summary>
        /// Marks a ticket as spam. On success the client is told to go to the home page.
        /// </summary>
        public async Task<IActionResult> MarkSpam(int ticketId)
        {
            if (await TicketUtils.MarkAsSpamAsync(ticketId, UserUtils.CurrentUserID))
                return Json(new { redirect = Url.Content("~/") });

            // Every false result is reported with the own-ticket message, which is the only
            // refusal text this action has.
            return Json(new { error = "Can't mark your own tickets as spam" });
        }

        /// <summary>
        /// Lists the techs of a category together with their ticket counts, for the assignee
        /// picker.
        /// </summary>
        [HttpPost]
        public IActionResult GetTechsForCategory(int categoryId)
        {
            // The flag is User.IsAdmin() || !RestrictAdminAssignment. It is always true for
            // admins, and true for other users only when the setting is off.
            var techs = TicketDetailsModel.GetTechUsersForCategoryWithTicketCounts(categoryId, CurrentInstanceID, User.IsAdmin() || !HdSettings.RestrictAdminAssignment);
            return Json(techs);
        }

        /// <summary>
        /// Anonymous rating link from an email. The link's h must match the hash computed from the
        /// ticket id and the current instance.
        /// </summary>
        [AllowAnonymous]
        public async Task<IActionResult> Rate(int id, TicketRating rating, string h)
        {
            // On a hash mismatch the response is empty, with no message, so a wrong link reveals
            // nothing about the ticket.
            var hash = TicketUtils.GetRatingHash(id, CurrentInstanceID);
            if (h != hash)
                return Empty;

            // The basic ticket info is loaded by id alone, which is why its InstanceID is compared
            // with the current instance below. Example: a ticket resolved 11 days ago fails,
            // because its ResolvedDate is earlier than DateTime.Now minus 10 days.
            var ticket = TicketUtils.GetTicketBasicInfo(id);
            //only resolved tickets, and only within 10 days after resolution
            if (ticket == null || ticket.InstanceID != CurrentInstanceID || ticket.StatusID != TicketStatus.Closed
                || !ticket.ResolvedDate.HasValue || ticket.ResolvedDate.Value < DateTime.Now.AddDays(-10))
            {
                // Failures and successes alike are shown through ErrorPage with status 200, used
                // here as a plain message page.
                return ErrorPage("Ticket not found or link expired", null, 200);
            }

            // The rating is saved only after all of the checks above have passed.
            await TicketUtils.RateTicket(id, rating, CurrentInstanceID);
            return ErrorPage(LangStrings.ThankYou, "Rating saved", 200);
        }

        /// <summary>
        /// Removes the "related" link between two tickets. There is no response body.
        /// </summary>
        [TechsOnlyOrSubmitter]
        public void DeleteRelatedTicket(int ticketId, int linkedTicketId)
        {
            TicketUtils.UnlinkTickets(ticketId, linkedTicketId);
        }

        /// <summary>
        /// Detaches a child from its parent. Both calls are keyed by the child id, and the second
        /// also names the parent.
        /// </summary>
        [TechsOnlyOrSubmitter]
        public void DeleteSubTicket(int ticketId, int linkedTicketId)
        {
            TicketUtils.RemoveSubTicket(linkedTicketId, CurrentInstanceID);
            TicketUtils.RemoveParentTicket(linkedTicketId, ticketId, CurrentInstanceID);
        }

        [TechsOnlyOrSubmitter]
        public void AddSubTicket(int parentId, int childId)
        {
            // Makes childId a sub-ticket of parentId within the current instance.
            TicketUtils.AddSubTicket(parentId, childId, CurrentInstanceID);
        }

        /// <summary>
        /// Posts a reply from the ticket page. The form value limit of 50,000,000 allows very long
        /// bodies, such as pasted HTML with inline images.
        /// </summary>
        [HttpPost, TechsOnlyOrHasPermissions, RequestFormLimits(ValueLengthLimit = 50000000)]
        public async Task<IActionResult> AddComment(int ticketId, int CloseLinked = 0)
        {
            // The form is read once here, and every field below comes from this copy.
            var formValues = await Request.ReadFormAsync();

            // The cbSubs checkboxes carry the ids of existing users to copy on the reply. cbSubs0
            // carries free-typed addresses as one comma-separated string, and empty parts are
            // dropped.
            var recipients = VariousUtils.GetCheckedIdsAfterPostback(Request, "cbSubs"); //id's of extra subscribers that need to be added to the ticket
            var emails = formValues["cbSubs0"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries); //emails of extra subscribers that need to be added to the ticket

            //the following lines are to add new recepients to the ticket
            //the trick is that the javascript lib that we use when typing @^ allows arbitrary email input, so we need to add new users to the "usres" table
            foreach (var email in emails)
            {
                // Each typed address is first looked up as an email. For techs, a miss is retried
                // as a username, and then a new user is created with that text as both login and
                // email and a random 15-character password. For non-techs the id stays 0 and is
                // still added to the list.
                var recipientId = UserUtils.GetUserIDByEmail(email, CurrentInstanceID);

                if (recipientId == 0 && UserUtils.IsCurrentUserTech())
                {
                    recipientId = UserUtils.GetUserIDByUsername(email, CurrentInstanceID); //maybe it's a username?
                    
                    if (recipientId == 0)
                        recipientId = UserUtils.AddNewUser(email, CryptoUtils.GenerateRandomCode(15), email, "", "", "", "", "",
                            CurrentInstanceID, false);
                }
                recipients.Add(recipientId);
            }

            // Files uploaded for this reply are taken from the session and removed from it.
            var attachments = await GetAndClearAttachmentFromSession();
            
            //if there are any old attachments, that weren't deleted during editing reply - also need to add them to list
            foreach (var oldFileId in formValues["oldfile"].ToArray())
            {
                // Each oldfile value is parsed with int.Parse, so a non-numeric value makes the
                // request fail.
                var oldId = int.Parse(oldFileId);
                //only files that already belong to this ticket can be re-attached
                using (var db = DBUtils.GetNewOpenConnection())
                {
                    // A file is kept only if it already belongs to this ticket. Ids of files on
                    // other tickets are skipped rather than moved over.
                    if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM hdFileAttachments WHERE FileID=@fileId AND IssueID=@ticketId",
                        new { fileId = oldId, ticketId = ticketId }) == 0)
                        continue;
                }
                // Each file that passes this check is loaded through this instance and added to
                // the same list as the newly uploaded files.
                attachments.Add(await Attachments.GetAttachmentAsync(oldId, CurrentInstanceID, true));
            }
            
            // The "reply and resolve" checkbox. It is used both for the ajax close below and for
            // the redirect at the end.
            var replyAndClose = Convert.ToBoolean(formValues["inptCommentAndResolve"]);
            // A post with neither text nor attachments does nothing. Attachments alone are enough
            // to create a comment.
            if (string.IsNullOrEmpty(formValues["tbNewComment"]) && attachments.Count == 0)
            {
                return Empty; //couldn't find actual message and no attachments, so skip
            }

            // The ticket is loaded with its body because AddCommentToTicketAsync takes the full
            // ticket object.
            var ticket = TicketUtils.GetTicketInfoWithBody(ticketId);
            
            if (ticket == null)
            {
                return NotFound();
            }

            // Whether someone is in a live chat on this ticket is passed as the instant-reply
            // flag.
            var isInChat = HelpdeskSignalrHub.IsCurrentlyInChat(ticketId);
            
            // The techs-only flag is true only when cbTechsOnly is exactly "1". replyAndClose is
            // passed through as well.
            var comment = await TicketComments.AddCommentToTicketAsync(ticket, UserUtils.CurrentUserID, formValues["tbNewComment"],
                formValues["cbTechsOnly"] == "1", //for techs only
                isInChat, //is instant reply?
                recipients, //extra subscribers recipient list
                false,
                false,
                attachments, null, null,
                replyAndClose, true, true);
            
            // A null comment means nothing was saved, and the response is empty.
            if (comment == null)
            {
                return Empty;
            }
            
            // Files linked inline in the saved body are bound to the new comment. For example, a
            // body containing <img src="/File/Get/57" /> yields file id 57. The UPDATE changes
            // only rows of this ticket whose CommentID is still 0, so files that already belong to
            // another comment are left alone.
            if(attachments != null)
                foreach (Match m in FileLinksRegex().Matches(comment.Body))
                {
                    var fileid = int.Parse(m.Groups[1].ValueSpan);
                    //files linked inline in the body belong to this comment
                    using var db = DBUtils.GetNewOpenConnection();
                    // The using declaration disposes this connection at the end of each loop pass,
                    // so each matched file opens its own connection.
                    db.Execute("UPDATE hdFileAttachments SET CommentID=@CommentID WHERE FileID=@fileId AND IssueID=@ticketId AND CommentID=0",
                        new { CommentID = comment.CommentID, fileId = fileid, ticketId = ticketId });
                }

            // Ajax posts get the saved comment as JSON so the client can append it without
            // re-rendering the thread.
            if (WebHelpers.IsAjax(Request)) //posted via ajax
            {
                //no need to re-render the whole comment on the client, so return JSON
                string json = JsonSerializer.Serialize(comment, HdJsonContext.Default.TicketComment);
                // The close runs before the status is read, and the same ticket object is passed
                // to CloseIssue and then read for StatusID. The splice below drops the closing
                // brace of the serialized comment, so {"CommentID":5} becomes
                // {"CommentID":5,"StatusID":"3"}, with the status written as a string.
                if (replyAndClose)
                {
                    //update the ticket status
                    await TicketUtils.CloseIssue(ticketId, UserUtils.CurrentUserInfo, false, false, null, CloseLinked == 1, false, ticket);
                }

                //append the ticket status to the serialized comment
                json = $"{json[..(json.Length - 1)]},\"StatusID\":\"{ticket.StatusID}\"}}";

                return Content(json, "application/json");
            }

            //if it's not an ajax postback, Close the ticket and return to the ticket list (ticket list page, if in the session!)
            if (replyAndClose)
                return await Close(ticketId);

            // A plain reply without closing returns to the ticket page.
            return Redirect("~/Ticket/" + ticketId);
        }

        /// <summary>
        /// Edit form for the ticket's subject and body.
        /// </summary>
        [TechsOnlyOrSubmitter]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task<IActionResult> EditTicket(int id)
        {
            // Id 0 gets an empty result before any lookup is made.
            if (id == 0)
                return Empty;

            // A null model from CreateModel leads to the plain "Ticket not found" text below.
            var model = await EditTicketModel.CreateModel(id, CurrentInstanceID);
            if (model != null)
                return View(model);

            return Content("Ticket not found");
        }

        //edit the ticket's body
        [HttpPost, TechsOnlyOrSubmitter]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task<IActionResult> EditTicket(int id, EditTicketModel model)
        {
            // A missing model gives an empty result, and nothing is saved.
            if (model == null)
            {
                return Empty;
            }

            // The route id overrides any TicketID posted in the form.
            model.TicketID = id;
            // The skip flag passed on is true only for an admin who also asked for SkipDiffFile.
            // For anyone else it is false, whatever the form says.
            await TicketUtils.UpdateTicketAsync(id, model.Subject, model.Body, UserUtils.CurrentUserID, User.IsAdmin() && model.SkipDiffFile);
            

            return Redirect("~/Ticket/" + id);
        }


        /// <summary>
        /// Adds a subscriber to a ticket. The caller must be allowed to view the ticket. Techs may
        /// add any user, while others may add only themselves.
        /// </summary>
        [HttpPost, AllowNonTechs] //adds the new sub - called by ajax
        [ValidateInstanceForParameter(ParameterName = "userId", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
        public void AddSubscriber(int ticketId, int userId = 0)
        {
            // Without view permission the call does nothing and gives no error.
            if (CheckTicketViewPermissionsForCurrentUserId(ticketId))
            {
                if (User.IsTech || userId == User.UserID) //public users are allowed to add themselves as subs
                    TicketSubscribers.AddSubscriber(ticketId, userId, null, true, null);
            }
        }

        /// <summary>
        /// Adds an existing user of this instance as a subscriber by email address.
        /// </summary>
        [HttpPost, SpecialUsersOnly(Admin = true, Tech = true, HasTicketViewPermissions = true, Submitter = true)]
        public IActionResult AddSubscriberByEmail(int ticketId, string email)
        {
            // Unlike AddComment, an unknown address never creates a user here. It just returns
            // empty JSON.
            var userInfo = UserUtils.GetUserInfoByEmail(email, CurrentInstanceID);
            if (userInfo != null) //already in our DB
            {
                TicketSubscribers.AddSubscriber(ticketId, userInfo.UserID, null, true, userInfo);
                // The client receives the user id to render the new subscriber.
                return Json(new { UserID = userInfo.UserID });
            }

            return Json(new { }); //if user not found - return empty
        }

        //removes the subscriber
        [AllowNonTechs] //don't check the category permission,
        // to allow public users to remove themselves from subs. But check below if not a tech
        public void RemoveSubscriber(int ticketId = 0, int userId = 0)
        {
            // A ticketId or userId of 0 means the request is incomplete, so nothing is removed.
            if (ticketId == 0 || userId == 0)
                return; //do nothing blank

            // Non-techs have userId replaced by their own id, so they can only remove themselves,
            // whatever id they sent.
            if (!User.IsTech())
                userId = User.GetUserID();

            TicketSubscribers.RemoveSubscriber(ticketId, userId);
        }

        /// <summary>
        /// Anonymous unsubscribe link from emails. The rate limit allows 10 calls per 30 seconds
        /// and slows calls down instead of rejecting them with 429.
        /// </summary>
        [AllowAnonymous, RateLimit(LimitTimes = 10, PeriodSeconds = 30, ThrottleInsteadOf429 = true)]
        public IActionResult Unsubscribe(int id = 0, string h = null)
        {
            // Both the ticket id and the hash are required, and without them the response is
            // empty.
            if (id == 0 || h == null)
                return Empty;

            // h must equal the SHA1 of the shared secret followed by the ticket id. For ticket 42
            // that is the hash of the secret plus "42". The link names no user, so the user comes
            // from the login.
            if (CryptoUtils.SHA1Hash(HdSettings.AutoLoginSharedSecret + id) != h)
                return Empty; //hash mismatch

            if (User.UserID == 0)
                return Challenge(); //login, the link names no user

            // Only the logged-in user is removed from the ticket's subscribers.
            TicketSubscribers.RemoveSubscriber(id, User.UserID);
            return Content("Unsubscribed");
        }

        //Used by the comment templates combo. Experimental. Not documented in the user manual
        [ValidateInstanceForParameter(ParameterName = "templateId", ParameterColumnMapping = "TemplateID", TableName = "hdCommentTemplates")]
        public void DeleteTemplate(int templateId)
        {
            // Deletes one reply template. The attribute ties templateId to a template of the
            // current instance.
            TicketComments.DeleteCommentTemplateByID(templateId);
        }

        /// <summary>
        /// Creates or updates a reply template, optionally in a group that is created on the fly.
        /// It returns the template and group ids for the client's combo box.
        /// </summary>
        public IActionResult SaveTemplate(string name, string body, int? id = null, int[] categoryId = null, int? groupId = null, string newTemplateGroup = null)
        {
            // If the name or body is blank, empty JSON is returned and nothing is stored.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(body))
            {
                return Json(new { }); //name or body are empty? do nothing
            }
            
            // Only a single 0 is cleared to null. A 0 that comes with other category ids is kept
            // as is.
            if (categoryId != null && categoryId.Length == 1 && categoryId[0] == 0)
                categoryId = null; //0 will screw up the following IN query

            // A new group is created only when no group id was sent but a group name was. Its id
            // is used for the save and returned to the client.
            if (!groupId.HasValue && !string.IsNullOrWhiteSpace(newTemplateGroup))
            {
                groupId = TicketComments.CreateTemplateGroup(CurrentInstanceID, newTemplateGroup);
            }

            // The body arrives URL-escaped. It is unescaped, sanitized, and then its first 11
            // characters are dropped; Substring throws if the sanitized text is shorter than that.
            body = StringUtils.SanitizeHtml(Uri.UnescapeDataString(body), false, true, false).Substring(11);
            
            // With no id, a new template is stored and its new id is returned. With an id, that
            // template is updated and the same id is echoed.
            if (!id.HasValue)
                id = TicketComments.SaveCommentTemplate(Uri.UnescapeDataString(name), body,
                    CurrentInstanceID, categoryId, groupId);
            else
                TicketComments.UpdateCommentTemplate(id.Value, CurrentInstanceID, Uri.UnescapeDataString(name), body, categoryId, groupId);

            // Returning groupId lets the client select a group that was just created.
            return Json(new { id = id, groupId = groupId });
        }
        
        /// <summary>
        /// Saves one custom field value on a ticket.
        /// </summary>
        [TechsOnlyOrHasPermissions] 
        public async Task SaveCustomFieldValue(int ticketId, int fieldId, string value)
        {
            // Multi-value fields arrive as value[] entries, not as a single value. Assigning the
            // StringValues to a string joins them with commas, so ["a","b","c"] is stored as
            // "a,b,c".
            if (string.IsNullOrEmpty(value) && Request.Form["value[]"].Any()) //measurement list or multiselect? $"value[]":["a","b","c"]
            {
                value = Request.Form["value[]"]; //nastyyyy
            }

            // The current user is passed so the change is attributed to them. The last two
            // arguments are null.
            await CustomFields.SetFieldValueForTicket(ticketId, fieldId, User.UserID, value, null, null);
        }

        /// <summary>
        /// Tags a ticket by name. With a name, TagTicket returns the tag id used. With no name,
        /// nothing is tagged and the incoming tagId is echoed.
        /// </summary>
        public async Task<IActionResult> AddTag(int ticketId, int tagId, string tagName)
        {
            if (!string.IsNullOrEmpty(tagName))
            {
                tagId = await TagUtils.TagTicket(tagId, tagName, ticketId, CurrentInstanceID, User.UserID);
            }

            return Json(new { tagId = tagId });
        }

        /// <summary>
        /// Removes a tag. A missing tagId does nothing.
        /// </summary>
        public void RemoveTag(int ticketId, int? tagId)
        {
            if (tagId.HasValue)
                TagUtils.UnTagTicket(ticketId, tagId.Value);
        }
        
        /// <summary>
        /// Links an asset to the ticket. The generic tag-picker parameters, tagId and tagName,
        /// carry the asset here.
        /// </summary>
        public void AddRelatedAsset(int ticketId, int tagId, string tagName)
        {
            // Non-techs are ignored silently, with no error returned.
            if (!UserUtils.IsCurrentUserTech())
                return;

            Assets.AddAssetToTicket(tagId, tagName, ticketId, CurrentInstanceID);
        }

        /// <summary>
        /// Unlinks an asset. Like the add action, it is ignored for non-techs and for a missing id.
        /// </summary>
        public void RemoveRelatedAsset(int ticketId, int? tagId)
        {
            if (!UserUtils.IsCurrentUserTech())
                return;

            if (tagId.HasValue)
                Assets.RemoveAssetFromTicket(tagId.Value, ticketId, CurrentInstanceID);
        }
        
        /// <summary>
        /// Adds a secondary assignee chosen through the tag picker. tagName must be non-empty, but
        /// only tagId, the user id, is passed on.
        /// </summary>
        public async Task AddSecondaryAssignee(int ticketId, int tagId, string tagName)
        {
            if (!string.IsNullOrEmpty(tagName))
            {
                await TicketUtils.AddSecondaryAssignee(ticketId, tagId, false);
            }
        }

        /// <summary>
        /// Removes a secondary assignee. A missing id does nothing.
        /// </summary>
        public void RemoveSecondaryAssignee(int ticketId, int? tagId)
        {
            if (tagId.HasValue)
                TicketUtils.RemoveSecondaryAssignee(ticketId, tagId.Value);
        }

        /// <summary>
        /// Clones a ticket into the chosen category and opens the copy.
        /// </summary>
        public async Task<IActionResult> CopyTicket(int ticketId, int selCategory)
        {
            int ticketNumber = await TicketUtils.CloneTicketAsync(ticketId, selCategory, UserUtils.CurrentUserID);
            // A result of 0 means no copy was made, and the response is empty.
            if (ticketNumber == 0)
                return Empty;

            return Redirect("~/Ticket/" + ticketNumber);
        }

        /// <summary>
        /// Stores time spent as typed by the user, then returns the formatted text that
        /// SaveTimeSpent produces for display.
        /// </summary>
        public IActionResult SaveTime(int ticketId, string time)
        {
            var formattedTime = TicketDetailsModel.SaveTimeSpent(ticketId, time);
            return Json(new { text = formattedTime });
        }

        /// <summary>
        /// Adds a number of seconds to the ticket's tracked time, for example from a running timer.
        /// </summary>
        public async Task AddTime(int ticketId, int seconds)
        {
            await TicketUtils.AddTimeSpentAsync(ticketId, seconds);
        }

        public async Task<IActionResult> SaveDueDate(int ticketId, string date)
        {
            return JavaScript("window.location='" + Url.Content("~/User/Trial") + "';");
        }

        [AdminsOnly]
        public IActionResult SaveCloseDate(int ticketId, string date)
        {
            return JavaScript("window.location='" + Url.Content("~/User/Trial") + "';");
        }

        /// <summary>
        /// Admin-only change of the ticket's creation date.
        /// </summary>
        [AdminsOnly]
        public IActionResult SaveTicketDate(int ticketId, string date)
        {
            try //because of stupid regional format of date time (yyyy.mm.dd) that JS will give us
            {
                // SaveTicketDate throws FormatException on dates it cannot parse, and that case
                // becomes a "Bad format" JSON answer instead of an error page.
                var parsedDate = TicketDetailsModel.SaveTicketDate(ticketId, date);
                return Json(new { date = parsedDate });
            }
            catch (FormatException)
            {
                return Json(new { date = "", error = "Bad format" });
            }
        }

        /// <summary>
        /// Sets or clears the date work on the ticket started.
        /// </summary>
        [AdminsOnly]
        public IActionResult SaveStartDate(int ticketId, string date) //when the tech starts working on the ticket, start slider
        {
            // TryParse uses the server's current culture. A parsed date is passed through
            // DateTimeUtils.FromU before being stored, and the parsed value is echoed back as
            // yyyy-MM-dd HH:mm.
            if (DateTime.TryParse(date, out var parsedDate))
            {
                TicketUtils.SetStartDate(ticketId, DateTimeUtils.FromU(parsedDate));
                return Json(new { date = parsedDate.ToString("yyyy-MM-dd HH:mm") }); //send it back
            }
            else
                TicketUtils.SetStartDate(ticketId, null);
            // An empty or unparseable date clears the start date and returns an empty date string.
            return Json(new { date = "" });
        }


        //assigns the ticket to a new user
        //All permissions are checked in the called methods
        [ValidateInstanceForParameter(ParameterName = "userId", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
        [ValidateInstanceForParameter(ParameterName = "ticketId", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task<IActionResult> SaveAssignee(int ticketId, int? userId)
        {
            // A request without userId changes nothing.
            if (userId == null)
            {
                return Json(new {});
            }
            
            // userId 0 is still passed to AssignTicketToUser, just as RemoveAssignee does, and is
            // then answered with empty JSON.
            var assignedUser = await TicketUtils.AssignTicketToUser(ticketId, userId.Value, UserUtils.CurrentUserID, false);

            if (userId == 0)
            {
                return Json(new {});
            }
            // A null user from the assign call also yields empty JSON, so the client cannot tell
            // it apart from the 0 case.
            if (assignedUser == null)
            {
                return Json(new {});
            }
            
            // The client receives the id, the display name and the login of the new assignee.
            return Json(new { userId = userId, name = assignedUser.FullName, login = assignedUser.Username });
        }

        //this is required for an ajax "remove assignee" UI functionality (to populate the tech list after assignment removal)
        [AllowNonTechs]
        public IActionResult GetAssignee(int ticketId)
        {
            // Null means the ticket has no assignee. That gives userId 0 and an empty name.
            int? userId = TicketUtils.GetTicketAssigneeId(ticketId);
            if (userId != null)
            {
                //this is called by public users AND by techs, so can't use the hdUsers view (for all users). Need to get public user display name AND the login!
                var user = UserUtils.GetUserInfoById(userId.Value);
                var fullName = "";
                if (user != null)
                {
                    fullName = UserUtils.GetUserFullName(user.Username, user.FirstName, user.LastName, false, false);
                }
                return Json(new
                {
                    userId = userId,
                    name = fullName
                });
            }

            return Json(new { userId = 0, name = "" });
        }

        /// <summary>
        /// Clears the assignee by assigning user 0, and tells the client no one is assigned.
        /// </summary>
        public async Task<IActionResult> RemoveAssignee(int ticketId)
        {
            await TicketUtils.AssignTicketToUser(ticketId, 0, UserUtils.CurrentUserID, false);
            return Json(new { userId = 0, name = "" });
        }

        public IActionResult SaveSubmitter(int ticketId, int userId = 0)
        {
            if (userId == 0)
            {
                return Json(new {});
            }

            return JavaScript("window.location='" + Url.Content("~/User/Trial") + "';");
        }

        //ties the status drop down list to a particular combo index.
        //Some statuses set priority to low, or deadline to 7 days, etc
        [AllowNonTechs]
        public IActionResult GetStatusInfo(int statusId)
        {
            // Returns the status record as JSON for the client to apply.
            return Json(TicketStatuses.GetStatus(statusId, CurrentInstanceID));
        }

        [AllowNonTechs]
        public IActionResult GetCategoryName(int categoryId)
        {
            // Looks up the category name in the current instance.
            return Json(new { name = TicketCategories.GetCategoryName(CurrentInstanceID, categoryId, false) });
        }

        //used in reply template combobox
        [RateLimit(LimitTimes = 10, PeriodSeconds = 10, ThrottleInsteadOf429 = true)]
        public IActionResult GetTicketBody(int id)
        {
            // HTML is stripped and the text is cut to its first 500 characters, so the preview
            // stays short, plain text.
            var body = TicketUtils.GetTicketBody(id, CurrentInstanceID).StripHTMLFast().Left(500);
            return Content(body, "text/plain");
        }

        //forwards a ticket to another email. Sends email
        [HttpGet, ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task<IActionResult> Forward(int id)
        {
            // Id 0 returns 404 before any lookup is made.
            if (id == 0)
            {
                return NotFound();
            }

            var model = await TicketForwardModel.Create(id, CurrentInstanceID);

            return View(model);
        }

        //forwards a ticket to another email. Sends email
        [HttpPost, ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues"), RateLimit(LimitTimes = 1, PeriodSeconds = 200, HideFriendlyMessage = true), ValidateAntiForgeryToken]
        public async Task<IActionResult> Forward(TicketForwardModel model, int id)
        {
            // Trial instances get an empty response, and nothing is sent.
            if (Instance.IsTrial(CurrentInstanceID)) //has to be full
                return Empty;

            // The route id overrides any TicketId posted with the form.
            model.TicketId = id;

            // tbUsers holds tagged picks as name and address tokens. Each is parsed into a pair,
            // and the second item of each pair is kept as the user id.
            model.ToUserIds = StringUtils.GetPairsFromTaggingString(Request.Form["tbUsers"]).Select(t => t.Item2).ToList(); //user {{Name (email)}} token thing
            // Checked cbFile boxes pick which of the ticket's attachments go with the email.
            model.IncludeFileIds = VariousUtils.GetCheckedIdsAfterPostback(Request, "cbFile");

            // Either a typed To address or at least one picked user is required. Otherwise a model
            // error is added, and the form is shown again with it.
            if (string.IsNullOrEmpty(model.To) && model.ToUserIds.Count == 0)
            {
                ModelState.AddModelError(string.Empty, LangStrings.Specify_one_or_more_recipients_please);
            }

            // Other model-binding errors also block sending.
            if (ModelState.IsValid)
            {
                await model.Send(CurrentInstanceID);
                return Redirect("~/Ticket/" + id);
            }

            return View(model);
        }

        [HttpGet, AllowNonTechs, ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task<IActionResult> Print(int id)
        {
            // Printing requires the same view permission as the ticket page.
            if (!CheckTicketViewPermissionsForCurrentUserId(id))
            {
                return ErrorPage(LangStrings.NotEnoughPermissions, null, 200);
            }

            // This call uses CreateModel's default flags and wraps the model in a one-element
            // collection for the shared Print view.
            ViewTicketModel[] model = [await ViewTicketModel.CreateModel(id, CurrentInstanceID)];
            return View(model);
        }

        [AllowNonTechs]
        public async Task<IActionResult> PrintMultiple(IEnumerable<int> ids)
        {
            var model = new List<ViewTicketModel>();

            // The limit applies before permission checks, so skipped tickets still count. With ids
            // 1 to 12 where 3 is denied, only nine tickets are printed.
            foreach (var ticketId in ids.Take(10)) //to prevent malicious use - let's limit this to only 10 printouts
            {
                // Tickets the user may not view are dropped silently.
                if (!CheckTicketViewPermissionsForCurrentUserId(ticketId))
                {
                    continue;
                }

                model.Add(await ViewTicketModel.CreateModel(ticketId, CurrentInstanceID));
            }

            return View("Print", model);
        }

        /// <summary>
        /// Clears the current user's badges for this ticket.
        /// </summary>
        public void RemoveBadge(int ticketId)
        {
            TicketUtils.RemoveBadges(ticketId, UserUtils.CurrentUserID);
        }

        //retrieve custom fields for a new category from the db without reloading the ticket
        [TechsOnlyOrHasPermissions]
        public IActionResult RefreshCustomFields(int ticketId, int categoryId)
        {
            // Renders the custom fields for a category the ticket is being moved to, before the
            // move is saved.
            return PartialView("_TicketCustomFields", new TicketCustomFieldsModel
            {
                TicketID = ticketId,
                CategoryID = categoryId
            });
        }

        //retrieves a list of tickets for a user, to trigger the tickets hover cardshow
        //the current ticket is excluded from the list
        [ValidateInstanceForParameter(ParameterName = "userId", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
        public IActionResult GetTicketsFromUser(int ticketid, int userid, int? companyId, string newTicketLink)
        {
            // Lists tickets for the hover card shown over a user's name.
            TicketsModel model;
            // With a company id, tickets are listed by company, unless the instance is flagged as
            // big and slow. Otherwise they are listed by user. The two constructor calls differ
            // only in which slot is filled: companyId is the seventh argument, userid the sixth.
            if (companyId != null && !Jitbit.Utils.Instance.IsBigSlowInstance(CurrentInstanceID)) 
            {
                model = new TicketsModel(CurrentInstanceID, ListMode.ShowAll, null, null, null, null, companyId, null, null,  null, null, null, 0, null, TicketsModel.CF.None, null, false, 20, null, true,
                    null, null, null, null, null, null, false, 0, true, 0, true, true, true, null, null);
            }
            else
            {
                model = new TicketsModel(CurrentInstanceID, ListMode.ShowAll, null, null, null, userid, null, null,
                    null, null, null, null, 0, null, TicketsModel.CF.None, null, false, 20, null, true,
                    null, null, null, null, null, null, false, 0, true, 0, true, true, true, null, null);
            }
            
            // The current ticket is filtered out after loading, so the popup may show one fewer
            // ticket than the list returned.
            return PartialView("_TicketListPopup", new TicketListPopupModel()
            {
                //exclude the ticket that the user is currently viewing
                Tickets = model.Grid.Tickets.Where(t => t.IssueID != ticketid),
                NewTicketLink = newTicketLink
            });
        }
        
       
        #region bitbucket

        /// <summary>
        /// Form for creating a Bitbucket issue from the ticket.
        /// </summary>
        public IActionResult BitbucketIssue(int id)
        {
            return View("Integrations/BitbucketIssue");
        }

        [HttpPost]
        public async Task<IActionResult> BitbucketIssue(int id, string subject, string body, string repoPath, string type)
        {
            // Creates the issue from the posted fields plus the ticket's basic info, then returns
            // to the ticket.
            await Bitbucket.CreateBitbucketIssue(repoPath, subject, body, type, TicketUtils.GetTicketBasicInfo(id));
            return Redirect("~/Ticket/" + id);
        }

        #endregion

        
        #region HarvestTools

        /// <summary>
        /// Form for creating a Harvest project from the ticket.
        /// </summary>
        public IActionResult Harvest(int id)
        {
            return View("Integrations/Harvest");
        }

        [HttpPost]
        public async Task<IActionResult> Harvest(int id, int clientId, string name, string description)
        {
            // Creates the project under the chosen client, with the ticket's basic info.
            await HarvestTools.AddProject(name, description, clientId, TicketUtils.GetTicketBasicInfo(id));
            return Redirect("~/Ticket/" + id);
        }

        #endregion

        #region Lansweeper 

        /// <summary>
        /// Searches Lansweeper assets for the ticket panel.
        /// </summary>
        public async Task<IActionResult> Lansweeper(int id, string search)
        {
            // A search runs only with at least three characters. Shorter or missing input renders
            // the panel with no results.
            if (search != null && search.Length > 2)
            {
                try
                {
                    var assets = await Integrations.Lansweeper.GetAssets(CurrentInstanceID, search);
                    return View("Integrations/Lansweeper", assets);
                }
                catch (Exception ex)
                {
                    // Any failure from the search is shown as its plain message text.
                    return Content(ex.Message);
                }
            }

            return View("Integrations/Lansweeper", null);
        }

        /// <summary>
        /// Links an asset key to the ticket.
        /// </summary>
        public IActionResult LansweeperAdd(int id, string assetKey)
        {
            // Keys are stored as a comma-led list. The first key A on an empty record gives ",A",
            // and then key B gives ",A,B".
            var previous = Integrations.GetIntegrationsData(id, IntegrationDataType.Lansweeper) ?? "";
            // A key that Contains already finds in the stored text is not added again.
            if (!previous.Contains(assetKey))
            {
                previous = previous + "," + assetKey;
                Integrations.UpdateTicketIntegrationsData(id, IntegrationDataType.Lansweeper, previous);
            }

            return Redirect("~/Ticket/" + id);
        }

        /// <summary>
        /// Unlinks an asset key by deleting its text. The comma stays, and GetLansweeperAsset drops
        /// the resulting empty entries when it splits.
        /// </summary>
        public IActionResult LansweepeRemove(int id, string assetKey)
        {
            var previous = Integrations.GetIntegrationsData(id, IntegrationDataType.Lansweeper) ?? "";
            Integrations.UpdateTicketIntegrationsData(id, IntegrationDataType.Lansweeper, previous.Replace(assetKey, ""));
            return Empty;
        }

        /// <summary>
        /// Loads details for each linked asset.
        /// </summary>
        public async Task<IActionResult> GetLansweeperAsset(int id)
        {
            var assets = new List<object>();
            var lansweeper = Integrations.GetIntegrationsData(id, IntegrationDataType.Lansweeper) ?? "";
            // Empty entries left by the leading comma or by removals are skipped. Each remaining
            // key costs one awaited lookup, made in turn.
            foreach (var a in lansweeper.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var (name, manufacturer, type) = await Integrations.Lansweeper.GetAssetDetails(CurrentInstanceID, a);
                assets.Add(new
                {
                    name = name,
                    manufacturer = manufacturer,
                    type = type
                });
            }

            return Json(assets);
        }

        #endregion Lansweeper
        
        #region SnipeIt

        /// <summary>
        /// Renders the SnipeIt asset picker.
        /// </summary>
        public IActionResult SnipeIt(int id)
        {
            return View("Integrations/SnipeIt");
        }

        /// <summary>
        /// Passes the search to the SnipeIt integration and returns its result text unchanged.
        /// </summary>
        public async Task<IActionResult> SnipeItSearch(string q)
        {
            var searchResults = await Integrations.SnipeIt.SearchAssets(q, HdSettings.Integration);
            return Content(searchResults);
        }

        /// <summary>
        /// Saves the picked SnipeIt assets to the ticket.
        /// </summary>
        [HttpPost]
        public IActionResult SnipeIt(int id, string assetIds)
        {
            var ids = "";
            // An empty selection returns without touching the stored list.
            if (string.IsNullOrEmpty(assetIds))
            {
                return Redirect("~/Ticket/" + id);
            }

            // Entries are comma-separated "id|name" pairs, and entries without exactly one pipe
            // are skipped. A numeric first part with "0" as the second stores the id. Otherwise
            // the second part is stored. "12|0,abc|Laptop" becomes "12,Laptop".
            var arr = assetIds.Split(',');

            foreach (var a in arr)
            {
                if (!string.IsNullOrEmpty(a))
                {
                    var b = a.Split('|');
                    if (b.Length == 2)
                    {
                        if (b[1] == "0" && int.TryParse(b[0], out var assetId))
                        {
                            ids += b[0]; //id sent
                        } 
                        else
                        {
                            ids += b[1]; //name found, but no ID was not found, so we found asset by name rather than ID
                        }
                        ids += ",";
                    }
                }
            }

            // The trailing comma added after each entry is trimmed before the list is stored.
            Integrations.UpdateTicketIntegrationsData(id, IntegrationDataType.SnipeIt, ids.TrimEnd(','));

            return Redirect("~/Ticket/" + id);
        }

        #endregion

        #region visual studio online

        /// <summary>
        /// Form for creating or linking an Azure DevOps (VSO) work item.
        /// </summary>
        public IActionResult VSOItem(int id)
        {
            return View("Integrations/VSOItem");
        }

        /// <summary>
        /// Returns the work item types of a project for the form. A missing project name gives an
        /// empty result.
        /// </summary>
        public async Task<IActionResult> VSOWorkItemTypes(string projectname)
        {
            if (string.IsNullOrEmpty(projectname))
            {
                return Empty;
            }

            var response = await Vso.GetVsoWorkItemTypes(projectname, CurrentInstanceID);
            return Json(response);
        }

        //retrieves iterations from vso in the ticket integration form
        public async Task<IActionResult> VSOIterations(string projectname)
        {
            if (string.IsNullOrEmpty(projectname))
            {
                return Empty;
            }

            // The iteration list is passed to the client as JSON text, exactly as returned.
            var iterationPaths = await Vso.GetIterations(projectname, CurrentInstanceID);
            return Content(iterationPaths, "application/json");
        }

        [HttpPost]
        public async Task<IActionResult> VSOItem(int id, string subject, string projectName, string workItemType,
            string description, string iterationPath, string url)
        {
            // "create" makes a new work item, and "link" stores a pasted URL. Any other value just
            // returns to the ticket.
            if (Request.Form["createOrLink"] == "create")
            {
                var (_, error) = await Vso.CreateVSWorkItem(projectName, subject, description, workItemType, iterationPath,
                    CurrentInstanceID, id);

                // A creation error shows the form again, with the message in ViewBag.Error.
                if (!string.IsNullOrEmpty(error))
                {
                    ViewBag.Error = error;
                    return View("Integrations/VSOItem");
                }
            }
            else if (Request.Form["createOrLink"] == "link" && !string.IsNullOrEmpty(url))
            {
                // Linking needs a non-empty URL, and the URL is stored as the ticket's VSO data.
                Integrations.UpdateTicketIntegrationsData(id, IntegrationDataType.Vso, url);
            }

            return Redirect("~/Ticket/" + id);
        }

        #endregion

        #region Asana

        /// <summary>
        /// Form for creating an Asana task from the ticket.
        /// </summary>
        public IActionResult AsanaTask(int id)
        {
            return View("Integrations/AsanaTask");
        }

        [HttpPost]
        public async Task<IActionResult> AsanaTask(int id, string subject, long workspaceId)
        {
            // Creates the task in the chosen workspace with the ticket's basic info.
            await Asana.CreateAsanaTask(subject, TicketUtils.GetTicketBasicInfo(id), workspaceId);
            return Redirect("~/Ticket/" + id);
        }

        #endregion

        #region ClickUp

        /// <summary>
        /// Form for creating a ClickUp task.
        /// </summary>
        public IActionResult ClickUpTask(int id)
        {
            return View("Integrations/ClickUpTask");
        }

        [HttpPost]
        public async Task<IActionResult> ClickUpTask(int id, string subject, string description, int listId)
        {
            // Creates the task in the chosen list with the ticket's basic info.
            await ClickUp.CreateClickUpTask(subject, description, TicketUtils.GetTicketBasicInfo(id), listId);
            return Redirect("~/Ticket/" + id);
        }

        #endregion
        
        #region Trello

        /// <summary>
        /// The Trello form receives the ticket's basic info as its model.
        /// </summary>
        public IActionResult TrelloCard(int id)
        {
            return View("Integrations/TrelloCard", TicketUtils.GetTicketBasicInfo(id));
        }

        [HttpPost]
        public void SaveTrelloCard(int id, string cardUrl)
        {
            // Stores the card URL the client created. There is no response body.
            Integrations.UpdateTicketIntegrationsData(id, IntegrationDataType.Trello, cardUrl);
        }

        #endregion

        #region Github

        /// <summary>
        /// Form for creating or linking a GitHub issue.
        /// </summary>
        public IActionResult GithubIssue(int id)
        {
            return View("Integrations/GithubIssue");
        }

        [HttpPost]
        public async Task<IActionResult> GithubIssue(int id, string subject, string body, string repoName, string label,
            string url, string createOrLink)
        {
            // Only "create" makes an issue. Any other createOrLink value is treated as linking,
            // and an empty URL then does nothing.
            if (createOrLink == "create")
            {
                await GitHub.CreateGitHubIssue(repoName, subject, body, TicketUtils.GetTicketBasicInfo(id), label);
            }
            else
            {
                if (!string.IsNullOrEmpty(url))
                {
                    Integrations.UpdateTicketIntegrationsData(id, IntegrationDataType.Github, url);
                }
            }

            return Redirect("~/Ticket/" + id);
        }

        #endregion

        #region Basecamp

        /// <summary>
        /// Form for creating a Basecamp to-do.
        /// </summary>
        public IActionResult Basecamp(int id)
        {
            return View("Integrations/Basecamp");
        }
        
        public async Task<IActionResult> BasecampTodolists(int projectId)
        {
            // The to-do lists of a project are passed to the client as JSON text, exactly as
            // returned.
            var response = await Integrations.Basecamp.GetTodoLists(CurrentInstanceID, projectId);
            return Content(response, "application/json");
        }

        [HttpPost]
        public async Task<IActionResult> Basecamp(int id, string body, int projectId, long todolistId)
        {
            // Creates the to-do in the chosen list with the ticket's basic info.
            await Integrations.Basecamp.CreateTodo(CurrentInstanceID, projectId, todolistId, body, TicketUtils.GetTicketBasicInfo(id));
            return Redirect("~/Ticket/" + id);
        }

        #endregion Basecamp

        #region Gitlab

        /// <summary>
        /// Form for creating a GitLab issue.
        /// </summary>
        public IActionResult GitLabIssue(int id)
        {
            return View("Integrations/GitLabIssue");
        }

        [HttpPost]
        public async Task<IActionResult> GitLabIssue(int id, string subject, string body, int projectId)
        {
            // Creates the issue in the chosen project with the ticket's basic info.
            await GitLab.CreateGitLabIssue(projectId, subject, body, TicketUtils.GetTicketBasicInfo(id));
            return Redirect("~/Ticket/" + id);
        }

        #endregion Gitlab

        #region Jira

        /// <summary>
        /// Loads Jira projects and issue types before showing the form. A connection error is shown
        /// as plain text instead of the form.
        /// </summary>
        public async Task<IActionResult> JiraIssue(int id)
        {
            Jira.JiraInfo info;
            try
            {
                info = await Jira.GetJiraProjectsAndIssueTypes(CurrentInstanceID);
            }
            catch (Exception ex)
            {
                return Content("There was an error connecting to JIRA: '" + ex.Message);
            }

            return View("Integrations/JiraIssue", info);
        }

        [HttpPost]
        public async Task<IActionResult> JiraIssue(int id, string summary, string body, int projectId, int issueTypeId, string url)
        {
            // "create" posts a new Jira issue, and errors are shown as plain text. "link" stores a
            // non-empty URL. Any other value just returns to the ticket.
            if (Request.Form["createOrLink"] == "create")
            {
                try
                {
                    await Jira.CreateJiraIssue(projectId, summary, body, TicketUtils.GetTicketBasicInfo(id), issueTypeId);
                }
                catch (Exception ex)
                {
                    return Content("There was an error posting to JIRA: '" + ex.Message);
                }
            }
            else if (Request.Form["createOrLink"] == "link")
            {
                if (!string.IsNullOrEmpty(url))
                {
                    Integrations.UpdateTicketIntegrationsData(id, IntegrationDataType.Jira, url);
                }
            }

            return Redirect("~/Ticket/" + id);
        }
        #endregion

        /// <summary>
        /// Clears the stored data of any one integration type by writing null.
        /// </summary>
        public IActionResult ClearTicketIntegration(int id, IntegrationDataType type)
        {
            Integrations.UpdateTicketIntegrationsData(id, type, null);
            return Redirect("~/Ticket/" + id);
        }

        //makes a ticket a copy of another
        [ValidateInstanceForParameter(ParameterName = "duplicateId", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        [ValidateInstanceForParameter(ParameterName = "primaryId", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task CloseDuplicate(int duplicateId, int primaryId) //executed by the toolbar combo
        {
            // The toolbar sends duplicateId first, but the helper receives primaryId first. Merge
            // below passes them in the opposite order.
            await TicketUtils.CloseDuplicate(primaryId, duplicateId, UserUtils.CurrentUserInfo);
        }

        [ValidateInstanceForParameter(ParameterName = "ticketId", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        [ValidateInstanceForParameter(ParameterName = "ticketToId", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task ConvertToComment(int ticketId, int ticketToId)
        {
            // Turns ticketId into a comment on ticketToId, attributed to the current user.
            await TicketUtils.ConvertToComment(UserUtils.CurrentUserID, ticketId, ticketToId);
        }

        [ValidateInstanceForParameter(ParameterName = "duplicateId", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        [ValidateInstanceForParameter(ParameterName = "primaryId", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task Merge(int duplicateId, int primaryId)
        {
            // MergeTickets takes the duplicate first. ConfigureAwait(false) lets the continuation
            // run off the request context, and there is nothing after it.
            await TicketUtils.MergeTickets(duplicateId, primaryId, UserUtils.CurrentUserID, true).ConfigureAwait(false);
        }

        [ValidateInstanceForParameter(ParameterName = "duplicateId", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        [ValidateInstanceForParameter(ParameterName = "primaryId", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task Link(int duplicateId, int primaryId)
        {
            // Links the two tickets, then adds a note to each ticket pointing at the other.
            // Linking 5 and 9 adds the localized word "Link" with "##9" on ticket 5, and with
            // "##5" on ticket 9.
            TicketUtils.LinkTickets(primaryId, duplicateId);
            await TicketComments.AddCommentToTicketAsync(primaryId, User.UserID,
                LangStringsUtils.Get(LangStrings.ResourceManager, "Link", CurrentInstanceID) + " ##" + duplicateId, false, true, null, true, true);
            await TicketComments.AddCommentToTicketAsync(duplicateId, User.UserID,
                LangStringsUtils.Get(LangStrings.ResourceManager, "Link", CurrentInstanceID) + " ##" + primaryId, false, true, null, true, true);
        }

        public async Task MoveComment(int ticketId, int commentId)
        {
            // Moves one comment onto another ticket in this instance.
            await TicketComments.MoveCommentToTicket(ticketId, commentId, CurrentInstanceID);
        }

        [HttpPost]
        public IActionResult GetKBArticlesList()
        {
            // Returns knowledge-base data as JSON for the reply editor.
            var model = new KBModel(CurrentInstanceID);
            return Json(model);
        }
        
        //called by javascript
        public IActionResult GetTemplates(int categoryId = 0)
        {
            // Templates are filtered by category, with 0 as the default. Groups are returned for
            // the whole instance.
            var templateModel = new
            {
                Templates = TicketComments.GetCommentTemplates(CurrentInstanceID, categoryId),
                Groups = TicketComments.GetTemplateGroups(CurrentInstanceID)
            };

            return Json(templateModel);
        }

        #region Jira
        /// <summary>
        /// Techs-only lookups of linked tracker items. Each returns the helper's text as JSON
        /// content, exactly as received.
        /// </summary>
        [TechsOnly, HttpGet]
        public async Task<IActionResult> GetJiraIssueDetails(string url)
        {
            string issueDetails = await Jira.GetJiraIssueDetails(CurrentInstanceID, url);
            return Content(issueDetails, "application/json");
        }
        #endregion

        #region gitlab

        [TechsOnly, HttpGet]
        public async Task<IActionResult> GetGitLabIssueDetails(string url)
        {
            // Returns GitLab issue details for a stored URL.
            var issueDetails = await GitLab.GetGitlabIssueDetails(CurrentInstanceID, url);
            return Content(issueDetails, "application/json");
        }

        #endregion

        #region vso item

        [TechsOnly, HttpGet]
        public async Task<IActionResult> GetVsoIssueDetails(string url)
        {
            // Returns VSO work item details for a stored URL.
            var issueDetails = await Vso.GetVsoIssueDetails(CurrentInstanceID, url);
            return Content(issueDetails, "application/json");
        }

        #endregion

        #region github

        [TechsOnly, HttpGet]
        public async Task<IActionResult> GetGithubIssueDetails(string url)
        {
            // Returns GitHub issue details for a stored URL.
            var issueDetails = await GitHub.GetGithubIssueDetails(CurrentInstanceID, url);
            return Content(issueDetails, "application/json");
        }

        #endregion

        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public IActionResult DueDateCal(int id, string subject, DateTime dueDate)
        {
            // Builds the calendar entry from the posted subject and due date, not from the
            // database. For ticket 42 the file is named ticket42.ics.
            var tickets = new List<TicketBasicInfo>
            {
                new TicketBasicInfo { TicketID = id, Subject = subject, DueDate = dueDate, InstanceID = CurrentInstanceID }
            };
            return File(TicketUtils.ExportToICal(tickets), "text/calendar", "ticket" + id + ".ics");
        }

        public IActionResult CheckTicketExists(int id)
        {
            // Returns "True" only when the ticket exists in this instance and the user is an admin
            // or may view it. Otherwise it returns "False".
            if (TicketUtils.TicketExists(id, CurrentInstanceID, false))
            {
                if (User.IsAdmin() || CheckTicketViewPermissionsForCurrentUserId(id))
                    return Content("True");
            }

            return Content("False");
        }

        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public IActionResult Schedule(int id)
        {
            // Shows the recurring-schedule form for a ticket.
            var model = new TicketScheduleModel(id);
            return View(model);
        }

        [HttpPost]
        public IActionResult Schedule(TicketScheduleModel model)
        {
            // A non-empty "delete" field removes the schedule. Otherwise the posted schedule is
            // saved for the current instance.
            if (!string.IsNullOrEmpty(Request.Form["delete"]))
                TicketScheduler.DeleteScheduleById(model.TicketId);
            else
                model.Save(CurrentInstanceID);

            return Redirect("~/Ticket/" + model.TicketId);
        }

        /// <summary>
        /// Looks up the user's email in Highrise. Any exception, including one from the user
        /// lookup, becomes a JSON error message.
        /// </summary>
        public async Task<IActionResult> HighriseContact(int userId)
        {
            string userMatch = null;
            try
            {
                userMatch = await HighriseIntegration.SearchContact(UserUtils.GetUserInfoById(userId).Email, CurrentInstanceID);
            }
            catch(Exception ex)
            {
                return Json(new { error = "There was an error connecting to Highrise: " + ex.Message });
            }

            // No match is reported as a JSON error. A match is passed on as the raw JSON text
            // returned.
            if (string.IsNullOrEmpty(userMatch))
                return Json(new { error = "No information for this user was found in your Highrise." });

            return Content(userMatch, "application/json");

        }

        /// <summary>
        /// Streams AI-written text for a ticket straight into the response body as chunks arrive.
        /// The command picks the kind of text.
        /// </summary>
        [TechsOnly, HttpPost]
        public async Task GetGPTResponse(int ticketId, string body, string command = "response")
        {
            // Trial instances get a plain message instead of a stream.
            if (Instance.IsTrial(CurrentInstanceID))
            {
                await Response.WriteAsync("This feature is not available in the trial version");
                return;
            }

            // An empty body returns without any output.
            if (string.IsNullOrEmpty(body))
                return;

            // System comments are left out, and the rest are ordered by date before being prepared
            // as context.
            var comments = GPT.PrepareComments(TicketCommentsModel.GetComments(ticketId, User.IsTech(), 0)
                .Where(c => !c.IsSystem)
                .OrderBy(c => c.CommentDate));

            // The channel decouples the AI stream from the response. A producer task writes into
            // it, and the loop below writes each chunk out.
            var channel = Channel.CreateUnbounded<string>();

            // The producer task is started and not awaited. Its result is discarded, and the
            // reading loop waits on the channel until the producer completes it.
            if (command == "response")
                _ = FetchGPTData(channel.Writer, GPT.GetGPTResponse(HdSettings, body, comments));
            else if (command == "summary")
                _ = FetchGPTData(channel.Writer, GPT.GetGPTSummary(body, comments, true));
            else if (command == "improve")
                _ = FetchGPTData(channel.Writer, GPT.GetGPTImprovement(body));
            else if (command == "custom")
                _ = FetchGPTData(channel.Writer, GPT.GetGPTCustom(body, comments));
            else if (command == "kb")
                _ = FetchGPTData(channel.Writer, GPT.GetGPTKbArticle(body, comments));
            else
            {
                // An unknown command writes a message and never starts a producer.
                await Response.WriteAsync("Invalid command");
                return;
            }

            //stream the chunks to the client as they arrive
            await foreach (var data in channel.Reader.ReadAllAsync())
            {
                await Response.WriteAsync(data);
            }
        }
        
        /// <summary>
        /// Copies every chunk from the AI stream into the channel, then completes the writer.
        /// Completion is what ends the reader's loop, so both the success and failure paths must
        /// call Complete.
        /// </summary>
        private async Task FetchGPTData(ChannelWriter<string> writer, IAsyncEnumerable<string> gptStream)
        {
            try
            {
                await foreach (var data in gptStream)
                {
                    await writer.WriteAsync(data);
                }
                writer.Complete();
            }
            catch (Exception ex)
            {
                writer.Complete(ex); //ends the reading loop with the error
            }
        }

        /// <summary>
        /// Matches file links in saved comment bodies and captures the file id. "/File/Get/57"
        /// followed by a quote and an optional space and slash before "&gt;" captures 57.
        /// </summary>
        [GeneratedRegex("/File/Get/(\\d+)\"\\s?/?>")]
        private static partial Regex FileLinksRegex();

        /// <summary>
        /// JSON body for RenderComment: the comment to render and the subscribers to show with it.
        /// </summary>
        public class RenderCommentModel
        {
            public TicketComment model { get; set; }
            public IEnumerable<UserInfo> subscribers { get; set; }
        }

    }

#pragma warning restore asp0019
}
