using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Linq;

namespace HelpDesk.Controllers
{
	/// <summary>
	/// Admin-only filter; actions marked AllowAnonymous skip the check.
	/// </summary>
	public class AdminsOnlyAttribute : ActionFilterAttribute
	{
		public override void OnActionExecuting(ActionExecutingContext context)
		{
			if (context.ActionDescriptor.EndpointMetadata.OfType<AllowAnonymousAttribute>().Any()) //allow actions tagged with AnyonymousAttribute
			{
				// deliberately left empty :)
			}
			else if (!context.HttpContext.User.IsAdmin())
			{
				context.Result = new ChallengeResult();
				return;
			}

			base.OnActionExecuting(context);
		}
	}

	public class TechsOnlyAttribute : ActionFilterAttribute
	{
		public override void OnActionExecuting(ActionExecutingContext context)
		{
			if (!context.HttpContext.User.IsTech())
			{
				context.Result = new ChallengeResult();
				return;
			}

			base.OnActionExecuting(context);
		}
	}

	//same as above, but allow also submitters
	public class TechsOnlyOrSubmitterAttribute : SpecialUsersOnlyAttribute
	{
		public TechsOnlyOrSubmitterAttribute()
		{
			Tech = true;
			Submitter = true;
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class TechsOnlyWithExceptionsAttribute : ActionFilterAttribute
	{
		//custom "TechsOnly" attribute that allows to define allowed actions (non-techs)
		public override void OnActionExecuting(ActionExecutingContext filterContext)
		{
			// Controller-wide tech requirement unless the action carries AllowNonTechs,
			// AllowAnonymous or its own SpecialUsersOnly filter, which then does the checking.
			if (!filterContext.ActionDescriptor.EndpointMetadata.Any(atr =>
				atr is AllowNonTechs
				|| atr is AllowAnonymousAttribute
				|| atr is SpecialUsersOnlyAttribute
			) && !UserUtils.IsCurrentUserTech())
			{
				filterContext.Result = new ChallengeResult();
				return;
			}

			base.OnActionExecuting(filterContext);
		}
	}


	/// <summary>
	/// Marker only; TechsOnlyWithExceptions looks for it in endpoint metadata.
	/// </summary>
	public class AllowNonTechs : ActionFilterAttribute
	{
		//no code here
	}

	public class TechsOnlyOrHasPermissionsAttribute : SpecialUsersOnlyAttribute
	{
		public TechsOnlyOrHasPermissionsAttribute()
		{
			Tech = true;
			HasTicketViewPermissions = true;
		}
	}

	//two ways to use this:
	//1. just default - check if current user is admin
	//2. check specific roles

	public class SpecialUsersOnlyAttribute : ActionFilterAttribute
	{
		/// <summary>
		/// Admins always pass; each true flag below adds one more way for a non-admin to pass, and
		/// with none set only admins get in.
		/// </summary>
		public bool Admin { get; set; }
		public bool Tech { get; set; }
		public bool Manager { get; set; }
		public bool Submitter { get; set; }

		public bool HasTicketViewPermissions { get; set; }

		public override void OnActionExecuting(ActionExecutingContext filterContext)
		{
			if (filterContext.ActionDescriptor.EndpointMetadata.OfType<AllowAnonymousAttribute>().Any()) //allow actions tagged with AnyonymousAttribute
			{
				base.OnActionExecuting(filterContext);
				return;
			}

			if (!UserUtils.IsCurrentUserAdmin())
			{
				if (Tech && UserUtils.IsCurrentUserTech())
				{
					base.OnActionExecuting(filterContext);
					return;
				}

				if (Manager && UserUtils.CurrentUserInfo.IsManager)
				{
					base.OnActionExecuting(filterContext);
					return;
				}

				if (HasTicketViewPermissions && HasPermissions(filterContext))
				{
					base.OnActionExecuting(filterContext);
					return;
				}

				// The ticket id comes from the action arguments; when none resolves, submitterId
				// is null and the check fails.
				if (Submitter)
				{
					//get ticket id from action
					var submitterId = GetTicketSubmitterFromParameter(filterContext);

					//if current user is a submitter of the ticket 
					if (UserUtils.CurrentUserID == submitterId)
					{
						base.OnActionExecuting(filterContext);
						return;
					}
				}

				filterContext.Result = new ChallengeResult();
				return;
			}
			else
			{
				base.OnActionExecuting(filterContext);
			}
		}

		/// <summary>
		/// Lookup order: "ticketId", then "id", then the "id" property of a lone argument. A
		/// present argument that isn't an int gives null rather than falling through.
		/// </summary>
		private static int? GetTicketId(ActionExecutingContext filterContext)
		{
			int? id = default;
			//try to resolve ticket id in three different ways

			//1. use parameter named "ticketId" as ticket id
			if (filterContext.ActionArguments.TryGetValue("ticketId", out object v))
				id = v as int?;
			//2. use parameter named "id" as ticket id
			else if (filterContext.ActionArguments.TryGetValue("id", out v))
				id = v as int?;
			//3. if there's a single parameter with any name, use it as ticket id
			else if (filterContext.ActionArguments.Count == 1)
			{
				// A null lone argument throws here.
				var firstArgumentValue = filterContext.ActionArguments.First().Value;

				//try to get .id property
				id = firstArgumentValue.GetType()
					.GetProperty("id")?
					.GetValue(firstArgumentValue) as int?;
			}

			return id;
		}

		private static int? GetTicketSubmitterFromParameter(ActionExecutingContext filterContext)
		{
			var ticketId = GetTicketId(filterContext);

			if (ticketId.HasValue)
				return TicketUtils.GetTicketBasicInfo(ticketId.Value)?.UserID;

			return default;
		}

		private static bool HasPermissions(ActionExecutingContext filterContext)
		{
			//get id parameter
			int? ticketId = GetTicketId(filterContext);

			//block access if not enough permissions
			if (ticketId.HasValue)
			{
				// Assumes every controller using this filter derives from CoreController.
				var bCont = ((CoreController)filterContext.Controller);
				return bCont.CheckTicketViewPermissionsForCurrentUserId(ticketId.Value);
			}

			return false;
		}
	}
}
