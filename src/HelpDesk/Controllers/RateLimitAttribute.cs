/*
 * Per-action rate limiting that runs before the action. It counts calls in one static cache shared
 * by every action using the attribute, keyed by request path, HTTP method and either the current
 * user ID or the client IP. Past LimitTimes calls within PeriodSeconds, it answers 429, or, when
 * throttling, waits until the window ends and then lets the action run. The first call in a window
 * fixes its expiry, and later calls never extend it.
 */
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Threading.Tasks;

namespace HelpDesk.Controllers
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class RateLimitAttribute : ActionFilterAttribute
    {
        private class IncrementingCacheCounter
        {
            public int Count;
            public long ExpireTicks;
        }
        static FastCache<string, IncrementingCacheCounter> _counters = 
            new FastCache<string,IncrementingCacheCounter>(10000);
        /// <summary>
        /// Period of time to measure rate
        /// </summary>
        public int PeriodSeconds { get; set; }
        /// <summary>
        /// Max calls per period
        /// </summary>
        public int LimitTimes { get; set; }
        /// <summary>
        /// Limit hosted trial only
        /// </summary>
        public bool CheckHostedTrialOnly { get; set; }
        /// <summary>
        /// Before returning 429, wait until [PeriodSeconds] seconds expires, then proceed with execution
        /// </summary>
        public bool ThrottleInsteadOf429 { get; set; }

        public bool HideFriendlyMessage { get; set; }

        /// <summary>
        /// Called before action
        /// </summary>
        /// <param name="filterContext"> not null</param>
        public override async Task OnActionExecutionAsync(ActionExecutingContext filterContext, ActionExecutionDelegate next)
        {
            if (!await IsRateLimitAllowed(filterContext))
            {
                // Setting Result without calling next short-circuits the pipeline, so the action
                // never runs.
                filterContext.Result = new ContentResult()
                {
                    Content = HideFriendlyMessage
                                ? ""
                                : $"The rate limit ({LimitTimes} in {PeriodSeconds} seconds) is exceeded."
                };
                filterContext.HttpContext.Response.StatusCode = 429;
                return;
            }
            await base.OnActionExecutionAsync(filterContext, next);
        }

        private async Task<bool> IsRateLimitAllowed(ActionExecutingContext filterContext)
        {
            if (Startup.StaticConfiguration["DisableRateLimit"] == "true")
                return true; //ignore attribute altogether. for testing only
            // The controller must derive from CoreController, or this cast throws.
            var instanceId = ((CoreController)filterContext.Controller).CurrentInstanceID;
            if (CheckHostedTrialOnly && !Utils.Instance.IsTrial(instanceId))
                return true;
            var context = filterContext.HttpContext;
            // Path and method are joined with no separator, so user 42 posting to /api/ticket
            // gives the key "rl_/api/ticketPOST_42".
            var cacheKey =
                 "rl_" + context.Request.Path +
                context.Request.Method + "_";
            if (UserUtils.CurrentUserID != 0)
                cacheKey += UserUtils.CurrentUserID;
            else
                cacheKey += WebHelpers.GetUserIpAddress(context.Request, false);
            if (!_counters.TryGet(cacheKey, out var counter))
            {
                _counters.AddOrUpdate(
                    cacheKey,
                    new IncrementingCacheCounter
                    {
                        Count = 1,
                        ExpireTicks = Environment.TickCount64 + PeriodSeconds * 1000,
                    },
                    TimeSpan.FromSeconds(PeriodSeconds));
                return true;
            }
            counter.Count++;
            // With LimitTimes 5, the sixth call in a window is over the limit, and every later
            // call keeps raising Count.
            if (counter.Count > LimitTimes) //NOTE counter can be changed by another request here
            {
                if (ThrottleInsteadOf429)
                {
                    // Remaining milliseconds of the window: if it ends 4000 ms from now, the
                    // request waits 4 s and is then allowed.
                    var delayMs = Convert.ToInt32(counter.ExpireTicks - Environment.TickCount64);
                    if (delayMs > 0)
                        await Task.Delay(delayMs);
                    return true;
                }
                return false;
            }
            // Re-storing with only the remaining time keeps the cache entry expiring together with
            // ExpireTicks instead of sliding the window forward.
            if (Environment.TickCount64 < counter.ExpireTicks)
                _counters.AddOrUpdate(
                    cacheKey,
                    counter,
                    TimeSpan.FromMilliseconds(counter.ExpireTicks - Environment.TickCount64));
            return true;
        }
    }
}
