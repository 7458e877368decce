using Jitbit.Utils;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
	public static class LoginUtils
	{
		/// <summary>
		/// Payload of the API tokens: sub is the user ID, add the user's key from GetJWTPayloadKey.
		/// </summary>
		public class JwtToken
		{
			public string add { get; set; }
			public int sub { get; set; }
		}

		/// <summary>
		/// Invalid logins per IP address; each new one keeps the count for another 5 minutes.
		/// </summary>
		private static FastCache<string, int> _invalidLogins = new FastCache<string, int>(60000);

		private static readonly TimeSpan BruteForceWindow = TimeSpan.FromMinutes(5);

		/// <summary>
		/// Signs the user in with the authentication cookie Startup sets up; rememberMe keeps the cookie after the browser closes.
		/// </summary>
		public static Task FormsAuthLogin(Controller controller, int userId, string username, bool rememberMe)
		{
			//a sign-in starts a new session, whose first request logs the logon (HDUserMiddleware)
			controller.HttpContext.Session.Remove("initialized");
			var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, username), new Claim(ClaimTypes.NameIdentifier, userId.ToString()) }, "Cookies");
			return controller.HttpContext.SignInAsync("Cookies", new ClaimsPrincipal(identity),
				new AuthenticationProperties { IsPersistent = rememberMe, IssuedUtc = DateTimeOffset.UtcNow });
		}

		/// <summary>
		/// Signs in, then redirects to the local ReturnUrl of the request (else defaultUrl), or with needAuthToken to the page
		/// that hands the apps their API token.
		/// </summary>
		public static async Task FormsAuthLoginAndRedirectToReturnUrl(Controller controller, int userId, string username, bool rememberMe, string defaultUrl, bool needAuthToken)
		{
			await FormsAuthLogin(controller, userId, username, rememberMe);

			var request = controller.Request;
			string returnUrl = request.Query["ReturnUrl"];
			if (string.IsNullOrEmpty(returnUrl) && request.HasFormContentType)
				returnUrl = request.Form["ReturnUrl"];

			var url = needAuthToken ? controller.Url.Content("~/User/Token")
				: !string.IsNullOrEmpty(returnUrl) && controller.Url.IsLocalUrl(returnUrl) ? returnUrl : defaultUrl;
			controller.Response.Redirect(url);
		}

		public static void Logout(HttpContext httpContext)
		{
			if (httpContext == null)
				return;

			ActiveUserSessions.Remove(httpContext.User?.Identity?.Name, httpContext.Request.Host.Value);
			httpContext.Features.Get<ISessionFeature>()?.Session?.Clear();
			if (!ADUtils.IsWindowsAuthentication())
				httpContext.SignOutAsync("Cookies").GetAwaiter().GetResult();
			httpContext.Response.Redirect(httpContext.Request.PathBase + "/User/Login");
		}

		/// <summary>
		/// The key changes with the user's password and with the shared secret, so either change revokes the user's tokens.
		/// </summary>
		public static string GetJWTPayloadKey(UserInfo user, string sharedSecret)
		{
			return CryptoUtils.SHA1Hash(user.UserID + "|" + user.Password + "|" + sharedSecret);
		}

		public static string GenerateJWTToken(UserInfo user, string sharedSecret)
		{
			var payload = new JwtToken { sub = user.UserID, add = GetJWTPayloadKey(user, sharedSecret) };
			return Jose.JWT.Encode(payload, Encoding.ASCII.GetBytes(sharedSecret), Jose.JwsAlgorithm.HS256);
		}

		public static bool IsBruteForce(HttpContext httpContext, int maxAttempts)
		{
			return _invalidLogins.TryGet(WebHelpers.GetUserIpAddress(httpContext.Request) ?? "", out var count) && count >= maxAttempts;
		}

		public static void LogInvalidLoginAttempt(HttpContext httpContext)
		{
			var ip = WebHelpers.GetUserIpAddress(httpContext.Request) ?? "";
			lock (_invalidLogins)
			{
				_invalidLogins.TryGet(ip, out var count);
				_invalidLogins.AddOrUpdate(ip, count + 1, BruteForceWindow);
			}
		}

		/// <summary>
		/// True when the password was changed after the sign-in cookie was issued (the cookie keeps whole seconds only). The cookie is
		/// the impersonator's while impersonating, so then the impersonator's password counts, not the impersonated user's.
		/// </summary>
		public static bool PasswordChangedSinceLastLogin(UserInfo user, DateTimeOffset? issueDate)
		{
			if (HttpContextHelper.Current?.Session?.GetInt32("impersonatorId") is int impersonatorId)
				user = UserUtils.GetUserInfoById(impersonatorId);
			return user?.LastPasswordChange != null && issueDate.HasValue
				&& issueDate.Value.UtcDateTime.AddSeconds(1) < user.LastPasswordChange.Value;
		}

		/// <summary>
		/// Signs in the user of an auto-login link (VariousUtils.GetAutoLoginUrl). An unknown username is created by createUser.
		/// </summary>
		public static async Task<(bool Success, string Message)> VerifyAutoLoginAsync(Controller controller, string username, string email, string userHash,
			string sharedSecret, Func<int> createUser, bool rememberMe)
		{
			if (string.IsNullOrWhiteSpace(sharedSecret))
				return (false, "Auto-login is not set up.");
			if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(userHash))
				return (false, "AUTOLOGIN WRONG EMAIL OR HASH.");

			var now = DateTime.UtcNow;
			if (!userHash.Equals(VariousUtils.GetAutoLoginHash(username, email ?? "", sharedSecret, now), StringComparison.OrdinalIgnoreCase)
				&& !userHash.Equals(VariousUtils.GetAutoLoginHash(username, email ?? "", sharedSecret, now.AddDays(-1)), StringComparison.OrdinalIgnoreCase))
				return (false, "AUTOLOGIN WRONG EMAIL OR HASH.");

			var instanceId = Instance.CurrentInstanceID;
			var user = UserUtils.GetUserInfoByUsername(username, instanceId);
			int userId;
			if (user == null)
			{
				try
				{
					userId = createUser();
				}
				catch (ArgumentException ex)
				{
					return (false, ex.Message);
				}
			}
			else if (user.Disabled)
				return (false, "User is disabled.");
			else if (!string.Equals(user.Email ?? "", email ?? "", StringComparison.OrdinalIgnoreCase))
				return (false, "AUTOLOGIN WRONG EMAIL OR HASH.");
			else
				userId = user.UserID;

			await FormsAuthLogin(controller, userId, username, rememberMe);
			return (true, null);
		}

		/// <summary>
		/// Asks Google whether the form's reCAPTCHA answer is right; the secret key is the "RecaptchaSecretKey" setting.
		/// </summary>
		public static async Task<bool> VerifyRecaptcha(HttpRequest request)
		{
			var secret = Startup.StaticConfiguration["RecaptchaSecretKey"];
			string answer = request.HasFormContentType ? request.Form["g-recaptcha-response"].ToString() : null;
			if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(answer))
				return false;

			try
			{
				var response = await JitbitHttpClient.SendAsync(new HttpMessage
				{
					RequestUri = new Uri("https://www.google.com/recaptcha/api/siteverify"),
					Method = HttpMethod.Post,
					Content = new FormUrlEncodedContent(new Dictionary<string, string>
					{
						["secret"] = secret,
						["response"] = answer,
						["remoteip"] = WebHelpers.GetUserIpAddress(request)
					})
				});
				return JsonDocument.Parse(response).RootElement.GetProperty("success").GetBoolean();
			}
			catch (Exception ex)
			{
				ex.LogException();
				return false;
			}
		}
	}
}
