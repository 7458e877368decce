/*
 * Collects request helpers for an ASP.NET Core app, centred on an in-memory request filter that
 * bans client IP addresses and user IDs. Middleware first refuses banned requests. After the rest
 * of the pipeline runs, it passes 404 and 400 responses, and some format and truncation
 * exceptions, to DetectAndLogDangerousRequestForIpAddress. That method either bans at once on a
 * suspicious path or counts suspicious requests per IP and per user until a threshold is crossed.
 * ResultFilter marks responses the app produced deliberately so this check skips them, and bans,
 * counters and trial IPs live in static FastCache instances shared by all requests.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;

using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HelpDesk.BusinessLayer;
using static HelpDesk.Startup;
using System.IO;
using System.Threading;
using System.Collections.Generic;

namespace Jitbit.Utils;

public static class TaskUtils
{
    /// <summary>
    /// Starts nothing itself: it only attaches an observer to a task that is still running or
    /// already faulted, so its exception is swallowed instead of going unobserved; tasks that
    /// already finished successfully or were cancelled are left alone.
    /// </summary>
    public static void FireAndForget(this Task task)
    {
        if (!task.IsCompleted || task.IsFaulted)
            AwaitAndIgnoreErrors(task);
    }

    /// <summary>
    /// The returned task is deliberately not awaited by FireAndForget; the empty catch is what
    /// absorbs the failure.
    /// </summary>
    internal static async Task AwaitAndIgnoreErrors(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch
        {
        }
    }
}

public static partial class WAF
{
    /// <summary>
    /// All entries are lowercase because IsDangerousPayload lowercases the payload before a plain
    /// Contains check; the trailing spaces in "delete " and "drop " require a space after the word
    /// to match.
    /// </summary>
    private static string[] _suspiciousStrings = new string[]
    {
        "char(",
        "curl",
        "dbms_pipe.",
        "delete ",
        "drop ",
        "drupal",
        "echo",
        "insert",
        "now()",
        "nslookup",
        "sleep(",
        "sysdate()",
        "select",
        "solr",
        "update",
        "updatexml(",
        "var_dump",
        "varchar",
        "waitfor",
        "wls-wsat"
    };

    /// <summary>
    /// Read from configuration on first use and split on commas; listed IPs are still banned, but
    /// only for five seconds.
    /// </summary>
    private static Lazy<string[]> _whitelistedIps = new Lazy<string[]>(() => (StaticConfiguration["WhitelistIP"] ?? "").Split(','));

    /// <summary>
    /// Presence of a key means the IP is banned; the bool value is never read, and each entry is
    /// stored with the ban duration as its lifetime.
    /// </summary>
    private static FastCache<string, bool> _blockedIps =
        new FastCache<string, bool>(10000);

    private static FastCache<int, bool> _blockedUsers =
        new FastCache<int, bool>(10000);


    /// <summary>
    /// Keys are prefixed "attackip" or "attackUserId" so IP and user counters share one cache
    /// without colliding.
    /// </summary>
    private static FastCache<string, AttackCounter> _attackCounters =
        new FastCache<string, AttackCounter>(10000);

    /// <summary>
    /// Maps trial instance ID to the IP address that last used it, kept for three hours.
    /// </summary>
    private static FastCache<int, string> _trialIps =
        new FastCache<int, string>(10000);

    /// <summary>
    /// Held by reference in the cache, so Increment changes the cached counter in place;
    /// Interlocked keeps concurrent requests from losing counts.
    /// </summary>
    private class AttackCounter
    {
        private int _errorCounts = 0;

        public int ErrorCounts => _errorCounts;

        public void Increment() => Interlocked.Increment(ref _errorCounts);
    }

    public class ResultFilter : IResultFilter
        {
            public void OnResultExecuting(ResultExecutingContext context)
            {
            }

            /// <summary>
            /// Not-found, content and bare status-code results are ones the application returned on
            /// purpose, so the flag stops DetectAndLogDangerousRequestForIpAddress from counting
            /// their 404 or 400 as suspicious.
            /// </summary>
            public void OnResultExecuted(ResultExecutedContext context)
            {
                switch (context.Result)
                {
                    case NotFoundResult _:
                    case ContentResult _:
                    case StatusCodeResult _:
                        context.HttpContext.Items["skipWAF404"] = new object();
                        break;
                }
            }
        }

    /// <summary>
    /// Matched against the raw path with IgnoreCase, and IgnorePatternWhitespace lets each
    /// alternative sit on its own line; any single match anywhere in the path is enough.
    /// </summary>
    [GeneratedRegex(@"\.\./
			|\.7z
			|\.bash_logout
			|\.cfg
			|\.cgi
			|\.conf
			|\.env
			|\.exe
			|\.git
			|\.gzip
			|\.htaccess
			|\.jsp
			|\.inc
			|\.ini
			|\.log
			|\.pem
			|\.php
			|\.py
			|\.rb
			|\.sh
			|\.ssh
			|\.sql
			|\.tar\.gz
			|\.tgz
			|\.wadl
			|\.xml
			|\.yml
			|\.zshrc
			|/\.env
			|/\.svn
			|/etc/
			|/node/add
			|/passwd
			|/svn
			|cgi-bin
			|gemfile
			|guestbook
			|mysqladmin
			|phpbb
			|phpinfo
			|phpmyadmin
			|/wp-", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace)]
    public static partial Regex SuspiciousPathRegex();

    /// <summary>
    /// Does nothing unless the app runs in multi-instance mode. Static assets, API, SignalR, hub
    /// and attachment paths are skipped before any counting, and a suspicious path bans immediately
    /// without an email.
    /// </summary>
    public static async Task DetectAndLogDangerousRequestForIpAddress(HttpRequest request)
    {
        if (!Instance.IsMultiInstanceApp) return;

        if (request.HttpContext.Items["skipWAF404"] != null) return;

        var path = (request.Path.Value ?? "").ToLower();

        if (path.StartsWith("/api/", StringComparison.Ordinal))
            return;

        if (path.Contains("/signalr"))
            return;

        if (path.Contains("/hdhub"))
            return;

        if (path.Contains("icket/att"))//attachments can happen to have the special chars (or injectable chars)
            return;

        if (path.EndsWith(".png", StringComparison.Ordinal) || path.EndsWith(".js", StringComparison.Ordinal) || path.EndsWith(".css", StringComparison.Ordinal) ||
            path.EndsWith(".gif", StringComparison.Ordinal) || path.EndsWith(".jpg", StringComparison.Ordinal))
            return;

        var ip = request.GetUserIpAddress();

        if (SuspiciousPathRegex().IsMatch(request.Path))
        {
            MarkRequestAsMalicious(request, "suspicious path", ip, true);
            return;
        }

        // A request counts if the response is 400 or the payload looks dangerous, and only when an
        // IP is known. Example: the 11th such request from one IP within the counter's
        // three-minute lifetime makes ErrorCounts 11, which exceeds 10 and bans the IP.
        if (((request.HttpContext?.Response?.StatusCode == 400) || await IsDangerousPayload(request)) && !string.IsNullOrWhiteSpace(ip))
        {
            const int attacksCountForIpAddress = 10;

            const int attacksCountForUserId = 10;

            var threeMinutes =  TimeSpan.FromMinutes(3);

            var attackCounter =
                _attackCounters.GetOrAdd($"attackip{ip}", k => new AttackCounter(), threeMinutes);

            attackCounter.Increment();

            if (attackCounter.ErrorCounts > attacksCountForIpAddress)
            {
                MarkRequestAsMalicious(request, request.HttpContext?.Response?.StatusCode == 400 ? "status 400" : "suspicious payload", ip);
                return;
            }

            //action to enforce ban by userID
            var userId = request.HttpContext?.User?.GetUserID() ?? 0;
            // The per-user counter is only reached while the IP counter is still at or below its
            // limit, and it bans through the same method, so the IP is banned along with the user.
            if (userId != 0)
            {
                attackCounter =
                    _attackCounters.GetOrAdd($"attackUserId{userId}", k => new AttackCounter(), threeMinutes);

                attackCounter.Increment();

                if (attackCounter.ErrorCounts > attacksCountForUserId)
                {
                    MarkRequestAsMalicious(request, request.HttpContext?.Response?.StatusCode == 400 ? "status 400" : "suspicious payload", ip);
                }
            }
        }
    }

    /// <summary>
    /// Builds one lowercase string from path, query and form values. An InvalidDataException while
    /// reading the form leaves the payload empty, but the request is still reported as dangerous
    /// through the flag.
    /// </summary>
    private static async Task<bool> IsDangerousPayload(HttpRequest request)
    {
        var nullCharsInPayload = false;

        string payload = "";

        try
        {
            var pathAndQuery = (request.Path + " " + request.QueryString).ToLower();

            var formPayload = await GetFormPayloadAsync(request);

            payload = pathAndQuery + " " + formPayload.ToLower();
        }
        catch (InvalidDataException)
        {
            nullCharsInPayload = true;
        }

        var hasSuspiciousChars = _suspiciousStrings.Any(s => payload.Contains(s));

        return nullCharsInPayload || hasSuspiciousChars;
    }

    /// <summary>
    /// Form values are concatenated with no separator, so a keyword split across two fields can
    /// still match. A body that another component already consumed yields an empty string rather
    /// than an exception.
    /// </summary>
    public static async Task<string> GetFormPayloadAsync(HttpRequest request)
    {
        var result = "";

        if (request.HasFormContentType)
        {
            try
            {
                await request.ReadFormAsync();
            }
            catch (IOException)
            {
                //System.IO.IOException: Unexpected end of Stream, the content may have already been read by another component.
                return "";
            }
            foreach (var param in request.Form)
            {
                result += param.Value;
            }
        }

        return result;
    }

    /// <summary>
    /// Bans the IP for 20 minutes (5 seconds if whitelisted) and, when one is signed in, also bans
    /// the user ID for the same span, even if no IP is known. Push API paths are never banned.
    /// </summary>
    public static void MarkRequestAsMalicious(HttpRequest request, string reason = "unspecified", string ip = null, bool skipEmail = false)
    {
        if (request == null)
            return;

        if (request.Path.Value.Contains("api/push"))
            return;

        if (ip == null) ip = request.GetUserIpAddress();

        var banDuration = TimeSpan.FromMinutes(20);

        if (_whitelistedIps.Value.Contains(ip))
            banDuration = TimeSpan.FromSeconds(5);

        if (!string.IsNullOrWhiteSpace(ip))
        {
            _blockedIps.AddOrUpdate(ip, true, banDuration);
            // Only IP bans send a notification, and only when the caller did not ask to skip it.
            if (!skipEmail)//skip the addresses that we already know about
                ExceptionHandler.TrySend("fenbenex.support@gmail.com", "Suspicious IP blocked", $"IP-address: {ip} blocked for suspicious activity, Reason: {reason} URL: {request.GetDisplayUrl()}");
        }

        var userId = request.HttpContext?.User?.GetUserID();
        if (userId != null && userId != 0)
            _blockedUsers.AddOrUpdate(userId.Value, true, banDuration);
    }

    public static void ResetAllBans()
    {
        _blockedIps.Clear();
        _blockedUsers.Clear();
    }

    /// <summary>
    /// Requests to one specific host are never treated as banned. Otherwise a hit in either the IP
    /// cache or the user cache is enough.
    /// </summary>
    public static bool IsBanned(HttpRequest request)
    {
        if (request.Host.Host == "cdn.helpdesk.example")
            return false;

        string ip = request.GetUserIpAddress();
        if (!string.IsNullOrEmpty(ip) && _blockedIps.TryGet(ip, out bool _b))
            return true;

        //not much point in banning userId if we also have ip, but just in case
        var userId = request.HttpContext?.User?.GetUserID();
        if (userId != null && userId != 0 && _blockedUsers.TryGet(userId.Value, out bool _b2))
            return true;

        return false;
    }

    /// <summary>
    /// Returns the instance IDs for trial instances that share the same IP address as the current request
    /// </summary>
    public static List<int> FindTrialInstanceWithSameIP(HttpRequest request, int instanceId)
    {
        // Returns an empty list for a null request, a non-trial instance or an unknown IP, without
        // recording anything.
        List<int> list = new List<int>();
        if (request == null) return list;

        if(!Instance.IsTrial(instanceId)) 
            return list;

        var ip = request.GetUserIpAddress();
        if (string.IsNullOrEmpty(ip)) return list;

        //saving this trial purchase and it's IP address
        _trialIps.AddOrUpdate(instanceId, ip, TimeSpan.FromHours(3));

        //returning all trial instances with the same IP address
        foreach (var item in _trialIps)
        {
            if (item.Key != instanceId && item.Value.ToString() == ip)
                list.Add(item.Key);
        }

        return list;
    }
    
    public class Middleware
    {
        private readonly RequestDelegate _next;

        public Middleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// A banned request is aborted with no response written. All other requests run the rest of
        /// the pipeline first, because the status code to inspect only exists afterwards.
        /// </summary>
        public async Task InvokeAsync(HttpContext context)
        {
            if (IsBanned(context.Request))
            {
                context.Abort();
                return;
            }

            try
            {
                await _next(context);

                if (context.Response.StatusCode == 404 || context.Response.StatusCode == 400)
                {
                    await DetectAndLogDangerousRequestForIpAddress(context.Request);
                }
            }
            catch (FormatException fex) when (fex.Message.Contains("was not recognized as a valid"))
            {
                await DetectAndLogDangerousRequestForIpAddress(context.Request);
                throw;
            }
            catch (SqlException sex) when (sex.Message.Contains("data would be truncated"))
            {
                await DetectAndLogDangerousRequestForIpAddress(context.Request);
                throw;
            }
        }
    }

}

public static class HttpContextHelper
{
    /// <summary>
    /// Stays null until Configure is called at startup, and until then Current returns null.
    /// </summary>
    private static IHttpContextAccessor m_httpContextAccessor = null;
    public static void Configure(IHttpContextAccessor httpContextAccessor)
    {
        m_httpContextAccessor = httpContextAccessor;
    }

    public static HttpContext Current => m_httpContextAccessor?.HttpContext;
}

public static class HttpContextExtensions
{
    /// <summary>
    /// Placeholder contexts shared by every call, so a view can be rendered without a controller or
    /// route.
    /// </summary>
    private static readonly RouteData _emptyRouteData = new RouteData();
    private static readonly ActionDescriptor _emptyActionDescriptor = new ActionDescriptor();
    private static readonly IModelMetadataProvider _emptyMetadataProvider = new EmptyModelMetadataProvider();
    private static readonly ModelStateDictionary _emptyModelStateDictionary = new ModelStateDictionary();

    /// <summary>
    /// Copies the given values into fresh view data and runs the registered view-result executor
    /// directly against the context. The content type is set before the executor lookup, and when
    /// no executor is registered the method returns null rather than a task, so callers must check
    /// before awaiting.
    /// </summary>
    public static Task WriteViewAsync(this HttpContext context, string viewName, Dictionary<string, object> viewDataValues = null)
    {
        var viewData = new ViewDataDictionary(_emptyMetadataProvider, _emptyModelStateDictionary);
        if (viewDataValues != null)
        {
            foreach (var viewDataValue in viewDataValues)
            {
                viewData.Add(viewDataValue);
            }
        }
        var viewResult = new ViewResult 
        {
            ViewName = viewName,
            ViewData = viewData,
        };
        var executor = context.RequestServices.GetService<IActionResultExecutor<ViewResult>>();
        var actionContext = new Microsoft.AspNetCore.Mvc.ActionContext(
            context, 
            _emptyRouteData, 
            _emptyActionDescriptor);

        context.Response.ContentType = "text/html";

        if (executor == null)
            return null;

        return executor.ExecuteAsync(actionContext, viewResult);
    }
}
