/*
 * Serves the knowledge base's ideas board: listing, viewing, creating, tagging, commenting,
 * voting, status changes, subscriptions and deletion. OnActionExecuting answers every action with
 * 404 while ideas are disabled in settings. Pages for anonymous visitors are cached for ten
 * minutes in the IdeasCache group, so most actions that change ideas, comments, tags, votes or
 * status call ClearIdeasCache afterwards to drop stale copies for the request host. Tag changes
 * and deletions go through CheckIdeaPermissions, which requires the idea to belong to the current
 * instance and the user to be a tech or the idea's owner.
 */
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using HelpDesk.Resources;
using Jitbit.Utils;

namespace HelpDesk.Controllers;

[KbAuth]
[NonAuthOnlyCache(Duration = 10 * 60, GroupName = "IdeasCache")]
[ValidateInstanceForParameter(ParameterName = "ideaId", ParameterColumnMapping = "IdeaID", TableName = "Ideas")]
public class IdeasController : BaseController
{
    public IdeasController(HdSettingsService hdSettingsService) : base(hdSettingsService) { }

    public override void OnActionExecuting(ActionExecutingContext filterContext)
    {
        // Setting Result and returning without calling the base method stops the action from
        // running.
        if (HdSettings.DisableIdeas)
        {
            filterContext.Result = new NotFoundResult();
            return;
        }
            
        ViewBag.ActiveMenu = MenuElements.KB;
        base.OnActionExecuting(filterContext);
    }

    /// <summary>
    /// All query values go unchanged to IdeasListModel, together with the current instance.
    /// </summary>
    public IActionResult Index(bool showAll = false, int page = 0, string? sortBy = null, string? filterBy = null, string? searchString = null, int tagId = 0)
    {
        return View("Index", new IdeasListModel(CurrentInstanceID, showAll, page, sortBy, filterBy, searchString, tagId));
    }

    public IActionResult Tag(int id)
    {
        // Lists every idea from the first page, filtered only by the given tag id.
        return Index(true, 0, null, null, null, id);
    }

    [HttpGet, Authorize]
    public IActionResult New(int ticketId = 0)
    {
        var model = new NewIdeaModel() { TicketId = ticketId };

        // Only techs get prefilled fields, and only from a ticket in the current instance;
        // otherwise the form is blank but still carries TicketId.
        if (User.IsTech && ticketId != 0)
        {
            // Prefill info if formed from ticket
            var ticket = TicketUtils.GetTicketInfoWithBody(ticketId);

            if (ticket != null && ticket.InstanceID == CurrentInstanceID)
            {
                model.Subject = ticket.Subject;
                // The body is the ticket text with images decoded, then a blank line, then a link
                // back to the ticket.
                model.Body = VariousUtils.DecodeHtmlImgs(ticket.Body, CurrentInstanceID) + "\n\n" + TicketUtils.GetIssueUrl(ticketId, CurrentInstanceID);
            }
        }

        return View(model);
    }

    [HttpPost, AdminsOnly]
    public IActionResult BulkAction(string bulkaction, string currentquery)
    {
        // Gathers the ids of the ticked checkboxes named cbDel.
        var checkedIds = VariousUtils.GetCheckedIdsAfterPostback(Request, "cbDel");

        // Only "delete" is handled; any other value just redirects.
        if (bulkaction == "delete")
        {
            foreach (var id in checkedIds)
            {
                // Ids that fail the permission check are skipped silently.
                if (CheckIdeaPermissions(id))
                    Ideas.Delete(id);
            }
        }

        // currentquery is appended as is, so the user returns to the same filtered list.
        return Redirect(Url.Action("Index") + currentquery);
    }

    [HttpPost, Authorize]
    public async Task<IActionResult> New(NewIdeaModel model)
    {
        if (ModelState.IsValid)
        {
            var ownerUserId = User.UserID;
            if (model.TicketId != 0)
            {
                var ticketInfo = TicketUtils.GetTicketBasicInfo(model.TicketId);
                // A non-tech who names a ticket gets 404, as does anyone naming a ticket from
                // another instance.
                if (!User.IsTech || ticketInfo == null || ticketInfo.InstanceID != CurrentInstanceID)
                    return ErrorPage(LangStrings.NotFound, statusCode: 404);
                // The ticket's user, not the tech converting it, becomes the idea's owner.
                ownerUserId = ticketInfo.UserID;
            }

            int ideaId = await Ideas.AddIdea(CurrentInstanceID, model.Subject!, model.Body!, ownerUserId, false);

            TagUtils.MultitagIdea(model.Tags, CurrentInstanceID, ideaId);

            if (model.TicketId != 0)
            {
                //log comment it that ticket, saying the ID was converted to an idea
                await TicketComments.AddCommentToTicketAsync(model.TicketId, User.UserID, "<!--html-->Published to <a href='" + Url.Content("~/Ideas/" + ideaId) + "'>ideas</a>", false, true, null, false);
            }

            // Runs after the tags and the ticket comment are written, so the fresh listing
            // includes them.
            ClearIdeasCache();

            return RedirectToAction(nameof(Index));
        }

        // An invalid model redisplays the form with its validation messages.
        return View(model);
    }

    public void AddTag(int ideaId, int tagId, string tagName)
    {
        // An empty tagName or a failed permission check makes this a silent no-op.
        if (!string.IsNullOrEmpty(tagName) && CheckIdeaPermissions(ideaId))
        {
            TagUtils.TagIdea(tagId, tagName, ideaId, CurrentInstanceID);
            ClearIdeasCache();
        }
    }

    public void RemoveTag(int ideaId, int? tagId)
    {
        // A null tagId is ignored.
        if (tagId.HasValue && CheckIdeaPermissions(ideaId))
        {
            TagUtils.UnTagIdea(ideaId, tagId.Value);
            ClearIdeasCache();
        }
    }

    [Route("Ideas/{ideaId:int}"), ValidateInstanceForParameter.Exclude]
    public IActionResult ViewIdea(int ideaId)
    {
        var model = ViewIdeaModel.Create(ideaId, CurrentInstanceID);
        // Create is given the current instance; a null result becomes a 404.
        if (model == null)
            return ErrorPage(LangStrings.NotFound, statusCode: 404);

        return View(model);
    }

    [HttpPost, Authorize]
    public async Task<IActionResult> AddComment(int ideaId, string body)
    {
        await Ideas.AddIdeaComment(ideaId, CurrentInstanceID, body, User.UserID, false);
        ClearIdeasCache();
        return RedirectToAction(nameof(ViewIdea), new { ideaId });
    }

    /// <summary> Upvote an idea once per visitor, voted ideas are remembered in a cookie </summary>
    [HttpPost]
    public IActionResult Upvote(int ideaId)
    {
        if (ideaId == 0) return Empty;

        // The cookie holds ids joined by commas, such as ",12,34", because each vote appends
        // ",id".
        var upvoted = Request.Cookies["upvoted"] ?? "";

        // Split gives whole ids, so voting on 3 does not match a stored 34.
        if (upvoted.Split(',').Contains(ideaId.ToString()))
            return RedirectToAction(nameof(ViewIdea), new { ideaId }); //already voted

        if (Ideas.GetIdeaInfo(ideaId).UserID == User.UserID)
            return RedirectToAction(nameof(ViewIdea), new { ideaId }); //can't vote on own idea

        if (!User.Identity!.IsAuthenticated)
        {
            //anonymous might be an attempt to flood all ideas, so check if it's referer is from the ideaId
            var referer = Request.Headers.Referer.ToString();
            // An anonymous vote counts only if the referring page's URL contains the idea id.
            if (!referer.Contains(ideaId.ToString())) return Empty;
        }

        Ideas.Upvote(ideaId, User.UserID, Request.GetUserIpAddress());

        //in anyway, add it to cookies, to prevent further votes
        upvoted += $",{ideaId}";

        //trim if longer than 500 chars + remove the 1st item
        if (upvoted.Length > 500)
        {
            //remove the first item
            upvoted = upvoted[^500..];
            // For example, a 510-character list keeps its last 500 characters, which may begin
            // with a cut-off id such as "7,45"; dropping everything up to the first comma leaves
            // only whole ids.
            upvoted = upvoted[(upvoted.IndexOf(',') + 1)..];
        }

        // The cookie is rewritten on each vote with a fresh 30-day expiry.
        Response.Cookies.Append("upvoted", upvoted,
            new CookieOptions { Expires = DateTime.Now.AddDays(30) });

        ClearIdeasCache();

        return RedirectToAction(nameof(ViewIdea), new { ideaId });
    }

    private void ClearIdeasCache()
    {
        // Only the IdeasCache group for the current host is cleared.
        JitbitOutputCache.ClearCacheForHostname("IdeasCache", Request.Host.Value);
    }

    [HttpPost]
    public IActionResult Delete(int ideaId)
    {
        if (CheckIdeaPermissions(ideaId))
        {
            Ideas.Delete(ideaId);
            ClearIdeasCache();
        }

        return RedirectToAction(nameof(Index));
    }

    /// <summary> Checks if the current user has access to the idea - either admin, or the owner </summary>
    private bool CheckIdeaPermissions(int ideaId)
    {
        // Id 0 is refused before any lookup.
        if (ideaId == 0) return false;

        // Check if the idea belongs to current instance
        var idea = Ideas.GetIdeaInfo(ideaId);
        if (idea.InstanceID != CurrentInstanceID)
            return false;

        // Techs may manage any idea in the instance; other users may manage only their own.
        return User.IsTech || idea.UserID == User.UserID;
    }

    [HttpPost, TechsOnly, ValidateInstanceForParameter(ParameterName = "ideaId", ParameterColumnMapping = "IdeaID", TableName = "Ideas")]
    public void DeleteComment(int commentId, int ideaId)
    {
        Ideas.DeleteComment(commentId, ideaId);
        ClearIdeasCache();
    }

    [HttpGet, TechsOnly]
    public async Task<IActionResult> SetStatus(int ideaId, IdeaStatus statusId)
    {
        // Runs on GET, but only for techs; the acting user's id is passed along with the new
        // status.
        await Ideas.SetStatus(ideaId, statusId, User.GetUserID());
        ClearIdeasCache();
        return RedirectToAction(nameof(ViewIdea), new { ideaId });
    }

    [Authorize]
    public void SubscribeToIdea(int ideaId)
    {
        // Subscribes the signed-in user; nothing is returned.
        Ideas.AddIdeaSubscriber(UserUtils.CurrentUserID, ideaId);
    }

    [Authorize]
    public void UnsubscribeFromIdea(int ideaId)
    {
        Ideas.RemoveIdeaSubscriber(UserUtils.CurrentUserID, ideaId);
    }
}
