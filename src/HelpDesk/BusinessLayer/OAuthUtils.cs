/*
 * Holds one token-endpoint configuration per OAuth provider and exchanges an authorization code or
 * a refresh token for tokens by POSTing a form and parsing the JSON reply into
 * RefreshTokenJsonResponse. OAuthHijackingPropectionAttribute is an action filter for the
 * callback: a request without a "code" query value stamps the current UTC time in the session
 * under the action's name. A later request carrying "code" reaches the action only if that stamp
 * is under 15 minutes old, so the user must have opened the same action in the same session first.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Jitbit.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace HelpDesk.BusinessLayer
{
	public static class OAuthUtils
	{
		/// <summary>
		/// Each provider has one shared settings instance; the properties only have getters, so
		/// values are fixed once the type is initialized.
		/// </summary>
		public static readonly OAuthSettiungs O365 = new("YOUR_O365_CLIENT_ID", Encoding.UTF8.GetString(Convert.FromBase64String("")), "https://login.microsoftonline.com/common/oauth2/v2.0/token");

		public static readonly OAuthSettiungs Asana = new("YOUR_ASANA_CLIENT_ID", "", "https://app.asana.com/-/oauth_token");
		public static readonly OAuthSettiungs Basecamp = new("YOUR_BASECAMP_CLIENT_ID", "", "https://launchpad.37signals.com/authorization/token?type=web_server");
		public static readonly OAuthSettiungs Github = new("YOUR_GITHUB_CLIENT_ID", "", "https://github.com/login/oauth/access_token");
		public static readonly OAuthSettiungs Google = new("YOUR_GOOGLE_CLIENT_ID", "", "https://oauth2.googleapis.com/token");
		public static readonly OAuthSettiungs Slack = new("YOUR_SLACK_CLIENT_ID", "", "https://slack.com/api/oauth.v2.access");
		public static readonly OAuthSettiungs Stripe = new("YOUR_STRIPE_CLIENT_ID", "", "https://connect.stripe.com/oauth/token");
		public static readonly OAuthSettiungs SurveyMonkey = new("YOUR_SURVEYMONKEY_CLIENT_ID", "", "https://api.surveymonkey.com/oauth/token");

		/// <summary>
		/// Alternative token endpoint for the O365 provider; none of the settings instances above
		/// uses it.
		/// </summary>
		public const string O365_GCC_TOKEN_URL = "https://login.microsoftonline.us/common/oauth2/v2.0/token";

		public class OAuthSettiungs
		{
			public OAuthSettiungs(string clientId, string clientSecret, string tokenUrl)
			{
				ClientId = clientId;
				ClientSecret = clientSecret;
				TokenUrl = tokenUrl;
			}

			public string ClientId { get; }
			public string ClientSecret { get; }
			public string TokenUrl { get; }

			/// <summary>
			/// The grant type is "refresh_token" only when refresh_token is non-empty; otherwise
			/// the code is sent as an authorization_code grant. The client secret, redirect URI and
			/// code go into the form either way.
			/// </summary>
			public async Task<RefreshTokenJsonResponse> GetTokenJsonResponse(string code, string refresh_token = null, CancellationToken cancellationToken = default)
			{
				var data = new Dictionary<string, string>
				{
					{"grant_type", string.IsNullOrEmpty(refresh_token) ? "authorization_code" : "refresh_token"},
					{"client_id", ClientId},
					{"client_secret", ClientSecret},
					{"redirect_uri", "https://www.oauth-redirect.example/oauthredirect"},
					{"code", code},
				};

				if (refresh_token != null)
					data.Add("refresh_token", refresh_token);

				// The Accept header asks for JSON because the reply is always deserialized as JSON
				// below.
				var response = await JitbitHttpClient.SendAsync(new()
				{
					RequestUri = new (TokenUrl), Headers = {{ "Accept", "application/json" }}, Method = HttpMethod.Post, Content = new FormUrlEncodedContent(data),
				}, 10000, cancellationToken: cancellationToken).ConfigureAwait(false);

				return JsonSerializer.Deserialize<RefreshTokenJsonResponse>(response);
			}
		}

		#region classes

		/// <summary>
		/// System.Text.Json matches property names case-sensitively by default, so these lower-case
		/// names must equal the JSON field names exactly. Fields missing from a provider's reply
		/// keep their defaults (null, or false for ok).
		/// </summary>
		public class RefreshTokenJsonResponse
		{
			public string access_token { get; set; }
			public string refresh_token { get; set; }
			public string id_token { get; set; }
			public bool ok { get; set; }
			public Incoming_webhook incoming_webhook { get; set; }

			public class Incoming_webhook
			{
				public string url { get; set; }
			}
		}

		#endregion
	}

	public class OAuthHijackingPropectionAttribute : ActionFilterAttribute
	{
		public override void OnActionExecuting(ActionExecutingContext filterContext)
		{
			if (!string.IsNullOrEmpty((string)filterContext.HttpContext.Request.Query["code"]))
			{
				// The session key is the route's action name, so each protected action has its own
				// timestamp.
				DateTime? date = WebHelpers.GetDateTime(filterContext.HttpContext.Session, filterContext.RouteData.Values["Action"].ToString());
				// A missing stamp counts as DateTime.MinValue, so a code with no earlier visit is
				// rejected. A visit 14 minutes ago passes; one 16 minutes ago does not.
				if ((date.HasValue ? date.GetValueOrDefault() : DateTime.MinValue) < DateTime.UtcNow.AddMinutes(-15))
				{
					// Setting a Result short-circuits the pipeline, so the action never runs and
					// an empty response is returned.
					filterContext.Result = new EmptyResult();
					return;
				}
			}
			else
				WebHelpers.SetDateTime(filterContext.HttpContext.Session, filterContext.RouteData.Values["Action"].ToString(), DateTime.UtcNow);

			base.OnActionExecuting(filterContext);
		}
	}
}
