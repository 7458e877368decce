/*
 * Shared base controller that runs per-request checks before each action. It also provides helpers
 * for error pages, redirects with query strings, last-seen tracking and collecting attachments.
 * OnActionExecutionAsync may set filterContext.Result before delegating to the base pipeline; the
 * base then skips the action and returns that result. Attachment collection reads the posted form
 * once and merges files cached under an upload key with Google Drive links posted alongside them.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace HelpDesk.Controllers
{
	//must inherit from CoreController!
	public class BaseController : CoreController
	{
		/// <summary>
		/// Used below so that, in a multi-instance app, clients inside this range pass the IP
		/// restriction check.
		/// </summary>
		private static IPNetwork vpsIp = IPNetwork.Parse("172.30.0.0/16"); //VPS IP address range

		public BaseController(HdSettingsService hdSettingsService) : base(hdSettingsService)
		{
		}

		/// <summary>
		/// Runs only when the action really executed, so requests short-circuited by the checks in
		/// OnActionExecutionAsync never get the session flag.
		/// </summary>
		public override void OnActionExecuted(ActionExecutedContext filterContext)
		{
			base.OnActionExecuted(filterContext);
			filterContext.HttpContext.Session.SetInt32("NotFirstVisit", 1);
		}

		public HDUserPrincipal User => base.User as HDUserPrincipal;

		public override async Task OnActionExecutionAsync(ActionExecutingContext filterContext, ActionExecutionDelegate next)
		{
			// Only admins of trial instances with a free-list email are screened. If more than two
			// trial instances share the caller's IP, notifications are turned off here and in each
			// of those instances, and the request is flagged.
			if (!Startup.IsAppStartingOrShuttingDown() && User.IsAdmin() && Jitbit.Utils.Instance.IsTrial(CurrentInstanceID) && FreeEmailList.IsFreeEmail(User.UserInfo.Email))
			{
				var samePrefixInstances = WAF.FindTrialInstanceWithSameIP(Request, CurrentInstanceID);
				if (samePrefixInstances.Count > 2)
				{
					HdSettings.EmailNotificationsEnabled = false;

					foreach (var instanceId in samePrefixInstances)
						Settings.Get(instanceId).EmailNotificationsEnabled = false;

					WAF.MarkRequestAsMalicious(Request, "multiple trials from same IP");
				}

				//block russian spam trials
				string formPayload = await WAF.GetFormPayloadAsync(Request);
				// Any Cyrillic character in the posted form flags the request, turns off
				// notifications and sets an empty result, so the action does not run.
				if (Regex.IsMatch(formPayload, @"\p{IsCyrillic}")) // All the Cyrillic characters
				{
					WAF.MarkRequestAsMalicious(Request, "free email russian spam");
					HdSettings.EmailNotificationsEnabled = false;

					filterContext.Result = Empty;
				}
			}

			if (this is TicketsController || this is TicketController || this is ReportingController)
			{
				// When MFA is required, signed-in users without two-factor auth are redirected to
				// their profile instead of reaching ticket or reporting pages.
				if (HdSettings.RequireMFA && User.Identity.IsAuthenticated && !User.GetUserInfo().TwoFactorAuthEnabled)
					filterContext.Result = Redirect("~/User/Profile");
			}

			// FileController is exempt. A client matching no configured CIDR gets a plain-text
			// refusal unless this is a multi-instance app and the IP lies in vpsIp.
			if (this is not FileController && !String.IsNullOrWhiteSpace(HdSettings.IPRestrictions) && !HdSettings.IPRestrictionsCidrs.IsNullOrEmpty())
			{
				var clientIp = filterContext.HttpContext.Connection.RemoteIpAddress;
				if (!HdSettings.IPRestrictionsCidrs.Any(cidr => cidr.Contains(clientIp)))
				{
					//allow access for nginx-authenticated helpdesks
					if (!(Jitbit.Utils.Instance.IsMultiInstanceApp && vpsIp.Contains(clientIp)))
						filterContext.Result = Content("Your IP is not allowed in this helpdesk");
				}
			}

			// Must stay last: the base implementation runs the action only when no check above has
			// set a Result.
			await base.OnActionExecutionAsync(filterContext, next);
		}

		protected IActionResult JavaScript(string script)
		{
			return Content(script, "application/javascript");
		}


		protected IActionResult ErrorPage(string message, string additionalText = null, int statusCode = 200)
		{
			ViewData["Message"] = message;
			ViewData["AdditionalText"] = additionalText;
			HttpContext.Response.StatusCode = statusCode;

			return View("Error");
		}

		/// <summary>
		/// Null values are dropped and the rest are URL-encoded. For example, {a:1, b:null, c:"x
		/// y"} gives url + "?a=1&amp;c=x+y", and an all-null dictionary leaves a bare "?".
		/// </summary>
		public RedirectResult Redirect(string url, Dictionary<string, object> queryStringValues)
		{
			var queryString = "?" + queryStringValues
				.Where(kv => kv.Value != null)
				.Select(kv => kv.Key + "=" + HttpUtility.UrlEncode(kv.Value.ToString()))
				.StringJoin("&");

			return Redirect(url + queryString);
		}

		[NonAction]
		protected void UpdateLastSeenDate(int userId, string ipAddress, string hostName, string userAgent)
		{
			if (userId == 0) //forbidden login
				return;

			if (Startup.IsAppStartingOrShuttingDown())
				return;

			//do not update LastlSeen if user is not logged in
			if (!(HttpContext.Session is null))
			{
				//update user's access IP/hostname

				DateTime currTime = HdSettingsService.CurrTime;
				if (userId == User.UserID) //if current user
				{
					// The write is throttled for the current user. With LastSeen at 10:05 and now
					// at 10:20, 10:05 is later than 10:00, so nothing is written; otherwise the
					// cached principal is updated too, so the next check sees the new time.
					if (User.UserInfo.LastSeen > (currTime.AddMinutes(-20))) //dont update lastseen if it's not older than 20 minutes
						return;

					//update principal
					User.UserInfo.LastSeen = currTime;
				}

				using SqlConnection conn = DBUtils.GetNewOpenConnection();
				conn.Execute("UPDATE hdUsers SET LastSeen=@LastSeen, IPAddress=@IPAddress, HostName=@HostName, UserAgent=@UserAgent WHERE UserID=@UserID", new { LastSeen = currTime, UserID = userId, IPAddress = ipAddress.Left(50), HostName = hostName.Left(255), UserAgent = userAgent.Left(255) });

				// An admin's own visit also marks the instance active.
				if (Instance.IsMultiInstanceApp && User.IsAdmin && userId == User.UserID)
					conn.Execute("UPDATE Instances SET IsActive=1 WHERE InstanceID=@InstanceID", new { InstanceID = CurrentInstanceID });
			}
		}

		[NonAction]
		public async Task<List<FileAttachment>> GetAndClearAttachmentFromSession()
		{
			if (!Request.HasFormContentType)
				return [];

			var formDataV = await Request.ReadFormAsync();

			var uploadKey = (string)formDataV["uploadKey"];

			//if no key posted
			if (String.IsNullOrEmpty(uploadKey))
				return [];

			//get from key-session
			if (!FileController.FilesUploadCache.TryGet(uploadKey, out ConcurrentList<FileAttachment> attachments))
			{
				// Without a cached entry, only the Google Drive links posted in the form are
				// returned.
				return GetCloudAttachmentsFromPostback(formDataV);
			}

			//if we are here the file is prepared already, just take it and remove from cache
			FileController.FilesUploadCache.Remove(uploadKey);

			// The entry was removed from the cache first, so a second call with the same key gets
			// only Drive links. A List copy is returned.
			attachments.AddRange(GetCloudAttachmentsFromPostback(formDataV));
			return attachments.ToList();
		}

		//special method to get Google Drive attachments from postback
		private List<FileAttachment> GetCloudAttachmentsFromPostback(IFormCollection requestForm)
		{
			List<FileAttachment> result = new List<FileAttachment>();

			// The two fields are paired by index: name i goes with URL i.
			var gdFile = requestForm["gdFile"].ToArray();
			var gdFileName = requestForm["gdFileName"].ToArray();

			if (gdFile != null)
				for (int i = 0; i < gdFile.Length; i++)
					result.Add(new FileAttachment
					{
						FileName = gdFileName[i],
						GoogleDriveUrl = gdFile[i],
						InstanceID = CurrentInstanceID
					});

			return result;
		}
	}
}
