/*
 * Requires sign-in for knowledge base pages unless anonymous access is enabled and Windows
 * authentication is off.
 */
using HelpDesk.BusinessLayer;
using Jitbit.Utils;

namespace HelpDesk.Controllers;

public class KbAuthAttribute : TypeFilterAttribute<KbAuthFilter>
{
}

public class KbAuthFilter(HdSettingsService hdService) : IAuthorizationFilter
{
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        // Anonymous users are challenged to sign in.
        if (!context.HttpContext.User.Identity!.IsAuthenticated && (!hdService.HdSettings.AllowAnonymousKBAccess || ADUtils.IsWindowsAuthentication()))
            context.Result = new ChallengeResult();
    }
}
