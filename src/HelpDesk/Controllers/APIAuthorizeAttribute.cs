/*
 * Authenticates API requests from the Authorization header, using either Basic credentials or a
 * bearer JWT, and attaches the resolved help desk user to the request. The attribute builds the
 * filter as a type filter so that the settings service is injected. OnAuthorization first checks
 * brute-force throttling, then hands off to CheckAuthorizationAndGetUser, which dispatches to
 * CheckBasicAuth or CheckTokenAuth. Any null result logs an invalid attempt and returns 401.
 * OPTIONS preflight requests skip authentication and get CORS headers instead.
 */
using System.Linq;
using Jitbit.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;
using HelpDesk.BusinessLayer;
using System.Security.Cryptography;
using System.Text;
using HelpDesk.Models;
using System.DirectoryServices.AccountManagement;
using System;

namespace HelpDesk.Controllers
{
	// usage - simply add this attribute like [APIAuthorize] above/under [Route("api/")]
	public class APIAuthorizeAttribute: TypeFilterAttribute<APIAuthorizeFilter>
	{
		public APIAuthorizeAttribute()
		{
		}
	}

	public class APIAuthorizeFilter: IAuthorizationFilter
	{
		/// <summary>
		/// One shared, static result that ends preflight requests with an empty body.
		/// </summary>
		private static EmptyResult _empty { get; } = new EmptyResult();

		private HdSettingsService _hdService;
		public APIAuthorizeFilter(HdSettingsService hdService)
		{
			_hdService = hdService;
		}
		
		public void OnAuthorization(AuthorizationFilterContext filterContext)
		{
			var request = filterContext.HttpContext;

			if (request.Request.Method != "OPTIONS")
			{
				// Throttled requests get a 400 before their credentials are parsed, so they are
				// not logged as a further invalid attempt.
				if (LoginUtils.IsBruteForce(request, 5))
				{
					filterContext.Result = new ContentResult() { Content = "Too many invalid logins, wait 5 minutes" };
					filterContext.HttpContext.Response.StatusCode = 400;
					return;
				}

				var currentUser = CheckAuthorizationAndGetUser(request.Request);

				if (currentUser == null)
				{
					LoginUtils.LogInvalidLoginAttempt(request);

					filterContext.Result = new StatusCodeResult(401); //return 401
				}
				else
				{
					// Downstream actions read the user from this principal, and the session
					// registry is refreshed per request host.
					request.User = new HDUserPrincipal(currentUser);

					ActiveUserSessions.AddOrRefresh(currentUser, request.Request.Host.Value);
				}
			}
			else
			{
				//Empty Request, Likely for CORS. We need to add Headers for CORS.
				filterContext.Result = _empty;

				// When a wildcard origin is already present, the filter returns without writing
				// the other three CORS headers.
				if (request.Response.Headers.AccessControlAllowOrigin == "*") return;

				request.Response.Headers.AccessControlAllowOrigin = "*";
				request.Response.Headers.AccessControlAllowMethods = "GET, POST, PUT, DELETE, OPTIONS";
				request.Response.Headers.AccessControlAllowHeaders = "accept, authorization, content-type";
				request.Response.Headers.AccessControlAllowCredentials = "true";
			}
		}


		private UserInfo CheckAuthorizationAndGetUser(HttpRequest req)
		{
			var authHeader = req.Headers.Authorization.FirstOrDefault();

			if (authHeader == null) return null;

			// Both checkers take the credential as the text after the last space, so a header with
			// no space has nothing to check.
			if (!authHeader.Contains(' ')) return null;
			
			// The scheme is matched as a case-insensitive substring, and Basic is tested before
			// Bearer.
			if (authHeader.ContainsIgnoreCase("basic")) return CheckBasicAuth(authHeader);
			
			if (authHeader.ContainsIgnoreCase("bearer")) return CheckTokenAuth(authHeader);

			return null;
		}

		public UserInfo CheckTokenAuth(string decodedToken)
		{
			try
			{
				// The token after the last space is verified against the shared auto-login secret
				// as ASCII bytes. Any failure here, including a null user on the next lines, ends
				// in the catch and returns null.
				var jwtPayload = Jose.JWT.Decode<LoginUtils.JwtToken>(decodedToken.Substring(decodedToken.LastIndexOf(' ')).Trim(), Encoding.ASCII.GetBytes(this._hdService.HdSettings.AutoLoginSharedSecret));
				var techInfo = UserUtils.GetUserInfoById(jwtPayload.sub, _hdService.CurrentInstanceID);

				if (techInfo.Disabled) return null;

				var serverSecret = LoginUtils.GetJWTPayloadKey(techInfo, this._hdService.HdSettings.AutoLoginSharedSecret);

				if (jwtPayload.add != serverSecret) return null; //check if payload was tampered by checking if JWT was signed using this user's secret

				return techInfo;
			}
			catch
			{
				return null;
			}
		}

		private UserInfo CheckBasicAuth(string decodedToken)
		{
			try
			{
				// The base64 part after the last space should decode to "username:password". Only
				// a FormatException is caught here.
				decodedToken = Encoding.UTF8.GetString(decodedToken.AsSpan(decodedToken.LastIndexOf(' ')).FromBase64());
			}
			catch (FormatException)
			{
				return null;
			}
			
			// The split happens on the first colon, so the password may contain colons: "bob:a:b"
			// gives user "bob" and password "a:b".
			var colonPos = decodedToken.IndexOf(':');
			if (colonPos == -1) return null;

			var username = decodedToken.Substring(0, colonPos);
			var password = decodedToken.Substring(colonPos + 1);

			if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) return null;

			// Directory validation runs only when Windows authentication is enabled and the host
			// is Windows; otherwise the help desk database is used.
			if (ADUtils.IsWindowsAuthentication() && OperatingSystem.IsWindows())
			{
				bool isValidLogin;
				try
				{
					//Validate against AD
					using PrincipalContext ctx = username.Contains('\\') ?
										new PrincipalContext(ContextType.Domain, username.Split('\\')[0])
										: new PrincipalContext(ContextType.Domain);

					// The plain bind is tried first, then Negotiate, then SimpleBind, stopping at
					// the first success.
					isValidLogin = ctx.ValidateCredentials(username, password);
					if (!isValidLogin)
						isValidLogin = ctx.ValidateCredentials(username, password, ContextOptions.Negotiate);
					if (!isValidLogin)
						isValidLogin = ctx.ValidateCredentials(username, password, ContextOptions.SimpleBind);
				}
				catch (Exception ex)
				{
					// If the domain context fails, only names judged local by IsLocalAccountName
					// are checked against machine accounts.
					ex.LogException();
					//Try to validate a local account instead
					using PrincipalContext ctx = new PrincipalContext(ContextType.Machine);
					isValidLogin = IsLocalAccountName(username) && ctx.ValidateCredentials(username, password);
				}
				// Valid Windows credentials still need a matching, enabled help desk user; failed
				// credentials fall through to the final null.
				if (isValidLogin)
				{
					//Now we need to get user properties to authorize them
					var techInfo = UserUtils.GetUserInfoByUsername(username, _hdService.CurrentInstanceID, null);
					if (techInfo != null)
					{
						if (techInfo.Disabled) return null;

						return techInfo;
					}
					return null;
				}
			}
			else
			{
				//Validate against a local database
				var loginUser = new LoginUserModel { Password = password, Username = username };
				// This path requires both a successful validation and a non-null user.
				if (loginUser.ValidateLogin(_hdService.CurrentInstanceID, out var ui) && ui != null)
				{
					return ui;
				}
			}
			return null;
		}

		private static bool IsLocalAccountName(string username)
		{
			var slashPos = username.IndexOf('\\');
			if (slashPos == -1) return true;
			var authority = username.Substring(0, slashPos);
			// For example, ".\bob" or "MACHINE\bob" (case-insensitive) counts as local, while
			// "CORP\bob" does not.
			return authority == "." || string.Equals(authority, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
		}

	}
}
