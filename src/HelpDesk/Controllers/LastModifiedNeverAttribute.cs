using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace HelpDesk.Controllers
{
	//will return 304 NOT-MODIFIED for all images :]]]
	//we use "LastModifiedNever" for /file/get for example (to cache images)
	public class LastModifiedNeverAttribute : ActionFilterAttribute
	{
		public override void OnActionExecuting(ActionExecutingContext filterContext)
		{
			// Setting Result stops the action from running, so any If-Modified-Since value,
			// whatever its date, gets 304 and no file is read.
			if (filterContext.HttpContext.Request.Headers.IfModifiedSince.Any())
				filterContext.Result = new StatusCodeResult(304);
			else
			{
				filterContext.HttpContext.Response.Headers.Append("Last-Modified", DateTime.UtcNow.AddMonths(-1).ToString("R"));
			}

			base.OnActionExecuting(filterContext);
		}
	}
}
