/*
 * Lets an action match only requests whose content type starts with application/json and that
 * carry no query string.
 */
using Microsoft.AspNetCore.Mvc.ActionConstraints;

namespace HelpDesk.Controllers
{
	public class ConsumesJson: System.Attribute, IActionConstraint
	{
		public int Order => 0;

		public bool Accept(ActionConstraintContext ctx)
		{
			if (ctx.RouteContext.HttpContext.Request.ContentType?.StartsWith("application/json") ?? false)
				return !ctx.RouteContext.HttpContext.Request.QueryString.HasValue;
			return false;
		}
	}
}
