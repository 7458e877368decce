using System;
using System.Threading.Tasks;
using HelpDesk.BusinessLayer;
using HelpDesk.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Jitbit.Utils
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public class RateLimitAttribute : Microsoft.AspNetCore.Mvc.Filters.ActionFilterAttribute
	{
		/// <summary>
		/// Counters live in process memory, so each server counts its own requests.
		/// </summary>
		private static readonly FastCache<string, IncrementingCacheCounter> _counters = new(10000);
		public int PeriodSeconds { get; set; }
		public int LimitTimes { get; set; }

		public bool CheckHostedTrialOnly { get; set; }
		public bool ThrottleInsteadOf429 { get; set; } //when a non-distributed cache (FastCache) is used. More like a "delay", than a "limit"
		public bool HideFriendlyMessage { get; set; } //useful if some js (ajax search) breaks when getting non-json response, like autocompletes

		public override async Task OnActionExecutionAsync(ActionExecutingContext filterContext, ActionExecutionDelegate next)
		{
			if (!await IsRateLimitAllowed(filterContext))
			{
				var result = new ContentResult()
				{
					Content = HideFriendlyMessage ? "" : $"The rate limit ({LimitTimes} in {PeriodSeconds} seconds) is exceeded."
				};

				filterContext.Result = result;
				// The status is set straight on the response together with the short result.
				filterContext.HttpContext.Response.StatusCode = 429;
				return;
			}

			await base.OnActionExecutionAsync(filterContext, next);
		}

		private async Task<bool> IsRateLimitAllowed(ActionExecutingContext filterContext)
		{
			if (HelpDesk.Startup.StaticConfiguration["DisableRateLimit"] == "true")
				return true;

			var instanceId = ((CoreController)filterContext.Controller).CurrentInstanceID;

			if (CheckHostedTrialOnly)
			{
				//if this is not one of the hosted trial instances, don't apply rate limiting
				if (!Instance.IsTrial(instanceId))
					return true;
			}

			var httpContext = filterContext.HttpContext;
			// The key is path plus method plus user ID, or the IP address for anonymous requests.
			var cacheKey = httpContext.Request.Path + httpContext.Request.Method + "_";

			var userId = filterContext.HttpContext.User.GetUserID();

			if (userId != 0)
			{
				cacheKey += userId; //rate-limit this user
			}
			else
			{
				//not logged in user
				//rate-limit by IP address
				cacheKey += WebHelpers.GetUserIpAddress(httpContext.Request);
			}

			// The first request in a window creates a counter expiring PeriodSeconds later; later
			// requests do not reset that window.
			if (!_counters.TryGet(cacheKey, out var counter))
			{
				_counters.AddOrUpdate(cacheKey,
					new IncrementingCacheCounter
					{
						Count = 1,
						ExpireTicks = Environment.TickCount64 + PeriodSeconds * 1000
					},
					TimeSpan.FromSeconds(PeriodSeconds));

				return true;
			}

			// The counter object is shared and incremented without a lock, so concurrent requests
			// can be counted less accurately.
			counter.Count++;
			if (counter.Count > LimitTimes)
			{
				if (ThrottleInsteadOf429)
				{
					//hold the request until we can take care of it
					//don't lock the thread
					var delay = Convert.ToInt32(counter.ExpireTicks - Environment.TickCount64);
					if (delay > 0)
						await Task.Delay(delay);

					return true;
				}

				return false;
			}

			//update cache expiration if needed(do not reset :)
			if (Environment.TickCount64 < counter.ExpireTicks)
				_counters.AddOrUpdate(cacheKey, counter, TimeSpan.FromMilliseconds(counter.ExpireTicks - Environment.TickCount64));

			return true;
		}

		private sealed class IncrementingCacheCounter
		{
			public int Count;

			public long ExpireTicks;
		}
	}
}
