using System;
using System.Linq;
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Data.SqlClient;

namespace HelpDesk.Controllers
{
	//created to prevent cross-instance data injection attacks
	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public class ValidateInstanceForParameter : ActionFilterAttribute
	{
		public string TableName { get; set; }
		public string ParameterColumnMapping { get; set; }
		public string ParameterName { get; set; } = "id";
		public bool BanIpIfViolated { get; set; } = true;

		/// <summary>
		/// This name should not be checked, no matter what its (wrong) instance ID is
		/// </summary>
		public string SkipActionName { get; set; }

		public override void OnActionExecuting(ActionExecutingContext filterContext)
		{
			// An action tagged with Exclude skips the check entirely.
			var excludedActions = filterContext.ActionDescriptor.EndpointMetadata.OfType<Exclude>();

			//allow only if exclusion not found
			if (!excludedActions.Any())
			{
				int? id = null;

				// Missing, zero or non-int ids are not checked.
				if (filterContext.ActionArguments.TryGetValue(ParameterName, out object v))
					id = v as int?;

				//ignore using this check, if there's no ID value specified, and if the action isn't skipped
				string foundActionName = ((ControllerBase)filterContext.Controller).ControllerContext.ActionDescriptor.ActionName;

				if (
					id.HasValue
					&& id != 0
					&& foundActionName != SkipActionName
				)
				{
					bool isIdValid = false;
					int instanceId = ((CoreController)filterContext.Controller).CurrentInstanceID;

					// For tickets, first accept an id that TicketExists finds in this instance
					// before querying the table directly.
					if (TableName == "hdIssues" && ParameterColumnMapping == "IssueID") //this is not (yet) a crossinstance attack, but an anonymous access case
						isIdValid = TicketUtils.TicketExists(id.Value, instanceId, false);

					if (!isIdValid)
					{
						using SqlConnection conn = DBUtils.GetNewOpenConnection();
						// TableName and ParameterColumnMapping are concatenated into the SQL, so
						// they must come only from attribute declarations.
						int? instanceIdForRow = conn.ExecuteScalar<int?>("SELECT InstanceID FROM " + TableName + " WHERE " + ParameterColumnMapping + "= @id", new { id = id.Value });

						//check for null too, not all tables have instanceid column, like hdInstances, hdSettings, etc
						isIdValid = !instanceIdForRow.HasValue || instanceIdForRow == instanceId;
					}

					// A row from another instance fails; a missing row or null InstanceID passes.
					if (!isIdValid)
					{
						if (BanIpIfViolated)
							WAF.MarkRequestAsMalicious(filterContext.HttpContext.Request, "cross-instance request");

						//exit
						filterContext.Result = new ContentResult() { Content = "Your IP has been logged. Banned. Reason: cross-ex hacking attempt." };
						return;
					}
				}
			}

			base.OnActionExecuting(filterContext);
		}

		public class Exclude : ActionFilterAttribute
		{ }
	}
}
