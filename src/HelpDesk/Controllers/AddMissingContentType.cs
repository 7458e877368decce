/*
 * Before model binding, gives a POST request that has no Content-Type header the form-urlencoded
 * type, so its body can bind as form data; other requests pass through unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace HelpDesk.Controllers
{
	public class AddMissingContentType : System.Attribute, IResourceFilter
	{
		public void OnResourceExecuting(ResourceExecutingContext context)
		{
			if (context.HttpContext.Request.Method == "POST" && !context.HttpContext.Request.Headers.ContainsKey("Content-Type"))
			{
				// Assume this is the missing content-type
				context.HttpContext.Request.Headers["Content-Type"] = "application/x-www-form-urlencoded";
			}
		}

		/// <summary>
		/// Nothing is done after the resource runs.
		/// </summary>
		public void OnResourceExecuted(ResourceExecutedContext context)
		{
		}
	}
}
