/*
 * Serves the live-chat widget: an empty new-chat form, the chat view for an existing ticket, and
 * posting a visitor's reply. Before any ticket data is read or written, the widget client id is
 * checked against the ticket with APIController.CheckSignalrAccess. When the chat view cannot be
 * shown, the visitor is redirected to a reset new-chat form. Opening a chat pushes "setActiveChat"
 * over SignalR to the ticket's and the grid's subscribers before the page is rendered.
 */
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using System.Linq;
using System.Threading.Tasks;

namespace HelpDesk.Controllers
{
    public class WidgetController : BaseController
    {
        public WidgetController(HdSettingsService hdSettingsService)
            : base(hdSettingsService)
        {
        }

        /// <summary>
        /// Prefills a live-chat ticket form from query values; categoryId 0 and a null email leave
        /// those fields unset.
        /// </summary>
        public IActionResult NewWidget(string ReferrerUrl = null, int categoryId = 0, string email = null)
        {
            var model = new NewTicketModel()
            {
                ReferrerUrl = ReferrerUrl,
                Origin = TicketOrigin.LiveChat,
                CategoryID = categoryId,
                YourEmail = email
            };
            return View(model);
        }

        public async Task<IActionResult> WidgetChat(int ticketId, string widgetClientId = null)
        {
            // Without a client id nothing is rendered, and no redirect happens either.
            if (string.IsNullOrEmpty(widgetClientId))
                return Empty;

            int submitterUserID = 0;

            if (!APIController.CheckSignalrAccess(widgetClientId, ticketId))
                return Redirect("NewWidget?resetCurrentChat=true");

           var info = TicketUtils.GetTicketInfoWithBody(ticketId);
            // Tickets that are missing, deleted or still in LiveChat status send the visitor back
            // to a fresh chat form.
            if (info == null || info.StatusID == TicketStatus.Deleted || info.StatusID == TicketStatus.LiveChat)
                return Redirect("NewWidget?resetCurrentChat=true");

            //click on chat
            await HelpdeskSignalrHub.GetTicketSubs(ticketId, false, true).SendAsync("setActiveChat", ticketId, true);
            await HelpdeskSignalrHub.GetGridSubs(CurrentInstanceID).SendAsync("setActiveChat", ticketId, true);

            // Only public, non-system comments reach the visitor, in ascending CommentID order.
            var comments = TicketCommentsModel.GetComments(ticketId, false).Where(c => !c.ForTechsOnly && !c.IsSystem).OrderBy(c => c.CommentID).ToList();

            submitterUserID = info.UserID;

            return View(new TicketWidgetModel()
            {
                TicketID = ticketId,
                Subject = info.Subject,
                Body = info.Body,
                WidgetClientId = widgetClientId,
                Comments = comments,
                SubmitterUserID = submitterUserID
            });
        }

        /// <summary>
        /// Returns no result; a failed access check ends silently.
        /// </summary>
        [HttpPost]
        public async Task WidgetChatComment(string comment, string widgetClientId, int ticketId)
        {
            if (!APIController.CheckSignalrAccess(widgetClientId, ticketId))
                return;

            var ticket = TicketUtils.GetTicketInfoWithBody(ticketId);
            // The comment is saved as written by the ticket's submitter, and the value from
            // IsTechLookingAtTicket is passed along. If a tech is assigned, that tech then gets a
            // push notification carrying the comment text.
            await TicketComments.AddCommentToTicketAsync(ticket, ticket.UserID, comment, false, ViewingTechs.IsTechLookingAtTicket(ticketId, ticket.InstanceID), null, false);

            //send notiff to tech
            if (ticket.AssignedToUserID != null)
                await SendNotifications.SendPushNotificationsAsync(Enumerable.Repeat(UserUtils.GetUserInfoById(ticket.AssignedToUserID.Value), 1), "🔴 Live Chat: New reply", comment, ticketId, true);
        }
    }
}
