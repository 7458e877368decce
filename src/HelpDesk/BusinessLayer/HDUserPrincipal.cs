/*
 * Wraps each request's user in a principal that carries the help-desk user record. The middleware
 * builds the principal from the authenticated identity, and the constructor resolves UserInfo from
 * the active-session cache, then from the database, and under Windows authentication may create
 * the user or grant admin rights. Impersonation is kept in two session keys, and the user name
 * used for lookups is swapped while they are set. The extension methods give 0 or false for any
 * principal that is not this type or not authenticated. A password change after the cookie was
 * issued logs the user out and stops the pipeline.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using HelpDesk;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.AspNetCore.Http;

namespace HelpDesk.BusinessLayer {

	public class HDUserPrincipal : ClaimsPrincipal
	{
		/// <summary>
		/// Set only by the request constructor; it supplies the instance ID that scopes the
		/// database lookup.
		/// </summary>
		private HdSettingsService _hdService;

		public int UserID
		{
			get
			{
				// Unauthenticated users report 0 without reading UserInfo.
				if (!Identity.IsAuthenticated)
					return 0;

				return UserInfo.UserID;
			}
		}

		public bool IsAdmin => UserInfo.IsAdministrator;
		public bool IsTech => UserInfo.IsTech;

		public UserInfo UserInfo { get; private set; }

		public HDUserPrincipal(ClaimsPrincipal parent, HdSettingsService hdService) : base(parent)
		{
			_hdService = hdService;

			InitPropertiesFromDb();
		}

		/// <summary>
		/// Builds a principal straight from a supplied record, with no database, session or cache
		/// lookup.
		/// </summary>
		public HDUserPrincipal(UserInfo userInfo) : base(new GenericPrincipal(new GenericIdentity(userInfo.Username), null))
		{
			UserInfo = userInfo;
		}

		private void InitPropertiesFromDb()
		{
			// With no current HTTP context, UserInfo is left unset.
			if (HttpContextHelper.Current == null) return;

			if (!Identity.IsAuthenticated) //not AD
			{
				UserInfo = new UserInfo(); //empty IsAdmin==false
				return;
			}

			//authenticated with SAML, "AD only" or similar
			UserInfo = null;

			var username = Identity.Name;

			// Identity.Name stays the real login name; only the lookup name switches to the
			// impersonated user.
			if (IsImpersonated())
			{
				var impersonatedId = HttpContextHelper.Current.Session.GetInt32("impersonatedId").Value;
				username = UserUtils.GetUserNameById(impersonatedId);
			}

			// The cache is keyed by user name and host. A hit returns at once, so the disabled
			// check and the tech-flag refresh below run only when the record comes from the
			// database.
			UserInfo = ActiveUserSessions.GetUserInfo(username, HttpContextHelper.Current.Request?.Host.Value);

			if (UserInfo != null)
				return;

			//get UserID from DB
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				// The lookup is limited to the current instance; Dapper sends the user name as an
				// ANSI string.
				UserInfo = DBUtils.Query<UserInfo>(conn, "SELECT * FROM hdUsers WHERE InstanceID=@InstanceID AND Username=@Username",
						new Params
						{
							["Username"] = new Dapper.DbString { Value = username, IsAnsi = true },
							["InstanceID"] = _hdService.CurrentInstanceID
						})
					.FirstOrDefault();
			}

			if (UserInfo != null && UserInfo.Disabled)
				throw new UIFriendlyException("Access denied, disabled user.");

			// Under Windows authentication, an unknown login is created as a new user from the
			// real login name.
			if (ADUtils.IsWindowsAuthentication())
			{
				if (UserInfo == null)
				{
					//new windows user
					var userId = UserUtils.AddNewWindowsUser(Identity.Name);
					UserInfo = UserUtils.GetUserInfoById(userId);
				}

				// Grants and saves admin rights when the configured WindowsAdminUsername matches
				// the login name, ignoring case. This is skipped while impersonating, so the
				// impersonated user is never promoted.
				if (!UserInfo.IsAdministrator && !IsImpersonated() &&
					!string.IsNullOrEmpty(Startup.StaticConfiguration["WindowsAdminUsername"]) &&
					Startup.StaticConfiguration["WindowsAdminUsername"].ToLower() == Identity.Name.ToLower())
				{
					UserInfo.IsAdministrator = true;
					UserUtils.SetIsAdministrator(UserInfo.UserID, true);
				}
			}

			// With no record found, the request gets an empty, non-admin UserInfo and the login is
			// signed out.
			if (UserInfo == null)
			{
				//we're !authenticated
				UserInfo = new UserInfo(); //empty IsAdmin==false
				LoginUtils.Logout(HttpContextHelper.Current);
				return;
			}

			//update tech flag in ActiveUsers
			if (UserInfo.IsAdministrator)
			{
				// Administrators are always treated as technicians, with no database query.
				UserInfo.IsTech = true;
				return;
			}

			//check for technician flag
			using (var conn = DBUtils.GetNewOpenConnection())
				UserInfo.IsTech = UserUtils.IsTech(UserInfo.UserID, conn, true);
		}

		/// <summary>
		/// A second call while already impersonating is ignored, so impersonatorId keeps the first
		/// real user.
		/// </summary>
		public void ImpersonateUser(int userId)
		{
			//already impersonated? exit
			if (IsImpersonated())
				return;

			//get current user ID
			var id = UserID;

			ResetCurrentUserInfoCache();

			//record impersonator's ID
			HttpContextHelper.Current.Session.SetInt32("impersonatorId", id);
			//set impersonated ID
			HttpContextHelper.Current.Session.SetInt32("impersonatedId", userId);
		}

		public bool IsImpersonated()
		{
			// The presence of impersonatorId alone marks impersonation; a missing session counts
			// as not impersonated.
			return HttpContextHelper.Current.Session?.GetInt32("impersonatorId") != null;
		}

		public void StopImpersonation()
		{
			var isImpersonated = HttpContextHelper.Current.Session.GetInt32("impersonatorId");
			if (isImpersonated == null)
				return; //was not impersonated in the first place

			ResetCurrentUserInfoCache();

			//stop impersonating
			HttpContextHelper.Current.Session.Remove("impersonatorId");
			HttpContextHelper.Current.Session.Remove("impersonatedId");
		}

		/// <summary>
		/// Drops the cached record for the real login name and host, so the next request resolves
		/// the user again.
		/// </summary>
		public void ResetCurrentUserInfoCache()
		{
			if (HttpContextHelper.Current == null || HttpContextHelper.Current.Session == null)
				return;

			var username = HttpContextHelper.Current?.User?.Identity?.Name;
			ActiveUserSessions.Remove(username, HttpContextHelper.Current?.Request?.Host.Value);
		}
	}

	public static class PrincipalExtensions
	{
		public static int GetUserID(this IPrincipal user)
		{
			if (!(user is HDUserPrincipal))
				return 0;

			if (!user.Identity.IsAuthenticated)
				return 0;

			return ((HDUserPrincipal)user).UserID;
		}

		public static bool IsTech(this IPrincipal user)
		{
			if (!(user is HDUserPrincipal))
				return false;

			if (!user.Identity.IsAuthenticated)
				return false;

			return ((HDUserPrincipal)user).IsTech;
		}

		public static bool IsAdmin(this IPrincipal user)
		{
			if (!(user is HDUserPrincipal))
				return false;

			if (!user.Identity.IsAuthenticated)
				return false;

			return ((HDUserPrincipal)user).IsAdmin;
		}
		
		public static UserInfo GetUserInfo(this IPrincipal user)
		{
			// Non-HDUserPrincipal callers get a new empty record; an HDUserPrincipal returns its
			// UserInfo as it is.
			if (!(user is HDUserPrincipal hdUser))
				return new UserInfo();

			return hdUser.UserInfo;
		}
	}

	/// <summary>
	/// use in startup.cs: app.UseMiddleware&lt;HdUserMiddleware&gt;();
	/// </summary>
	public class HDUserMiddleware
	{
		private readonly RequestDelegate _next;

		public HDUserMiddleware(RequestDelegate next)
		{
			_next = next;
		}

		public System.Threading.Tasks.Task InvokeAsync(HttpContext httpContext, HdSettingsService hdService)
		{
			var principal = new HDUserPrincipal(httpContext.User, hdService);
			if (principal.Identity.IsAuthenticated)
			{
				var issueDate = httpContext.Features.Get<Microsoft.AspNetCore.Authentication.IAuthenticateResultFeature>()
					?.AuthenticateResult
					?.Properties
					?.IssuedUtc;

				// Compares the cookie's issue time with the last password change. If the password
				// changed, the user is signed out and _next is not called.
				if (LoginUtils.PasswordChangedSinceLastLogin(principal.UserInfo, issueDate))
				{
					LoginUtils.Logout(httpContext);
					return System.Threading.Tasks.Task.CompletedTask;
				}

				ActiveUserSessions.AddOrRefresh(principal.UserInfo, httpContext.Request.Host.Value);
			}

			httpContext.User = principal;

			// The "initialized" key marks the first request of a session. That request sets
			// Items["NewSession"] and logs the logon once.
			if (httpContext.Session.Get("initialized") == null)
			{
				httpContext.Items["NewSession"] = new object();
				//brand new session begin!
				httpContext.Session.Set("initialized", new byte[] { 1 });

				//log user logon
				if (principal.Identity.IsAuthenticated)
					UserUtils.LogLogon(principal.UserID, principal.UserInfo.InstanceID, WebHelpers.GetUserIpAddress(httpContext.Request, true));
			}

			return _next(httpContext);
		}
	}
}
