using System.Text.Json;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using Jitbit.Utils;

namespace HelpDesk.Controllers;

/// <summary> Output cache that only caches responses for non-authenticated users </summary>
public class NonAuthOnlyCache : JitbitOutputCache
{
    protected override bool ShouldCache(HttpContext httpContext)
    {
        // Responses for signed-in users are never cached.
        return !httpContext.User!.Identity!.IsAuthenticated;
    }
}

/// <summary> Special kind of cache that logs article views </summary>
public class KBArticleCacheWithLog : NonAuthOnlyCache
{
    public override Task OnActionExecutionAsync(ActionExecutingContext filterContext, ActionExecutionDelegate next)
    {
        //Log
        LogView(filterContext);

        //reset cache AFTER log is complete
        return base.OnActionExecutionAsync(filterContext, next);
    }

    private static void LogView(ActionExecutingContext filterContext)
    {
        //skip bots
        var userAgent = filterContext.HttpContext.Request.Headers.UserAgent.FirstOrDefault();
        // A request with no User-Agent is treated like a bot.
        if (userAgent == null || userAgent.ContainsIgnoreCase("bot") || userAgent.ContainsIgnoreCase("crawler")) return;

        //skip techs
        if (UserUtils.IsCurrentUserTech()) return;

        // A missing or non-string id means nothing is logged.
        var id = filterContext.ActionArguments.TryGetValue("id", out var obj) ? obj as string : "";
        if (string.IsNullOrEmpty(id)) return;

        var dashPos = id.IndexOf('-');
        // An id like "123-some-title" yields "123". Without a dash, the whole id is parsed.
        var idPart = dashPos == -1 ? id :id[..dashPos];

        if (int.TryParse(idPart, out var pageId))
        {
            int instanceID = ((CoreController)filterContext.Controller).CurrentInstanceID;
            KBUtils.LogArticleView(pageId, instanceID);
        }
    }
}
