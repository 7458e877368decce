/*
 * Serves the help desk's account pages and JSON endpoints: user and company popups, profile and
 * user editing, registration, several login routes (password, Google, SAML or remote redirect,
 * auto-login links, two-factor codes), password reset, avatars, impersonation and autocomplete
 * lookups. Actions work through static helpers such as UserUtils, LoginUtils and TicketCategories,
 * and pass CurrentInstanceID from the base controller to scope queries. Multi-step flows share
 * state through the session. The password login stores TwoFactorDate, TwoFactorUsername and
 * TwoFactorUserID, which the TwoFactorAuth POST later reads. The Google button stamps a
 * GoogleLogin time that GoogleLogin must find within three minutes. Attributes gate whole actions,
 * and code inside many actions re-checks admin versus tech before touching admin-only fields.
 */
using System.IO;
using System.Runtime.Caching;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using Dapper;
using HelpDesk.BusinessLayer;
using static HelpDesk.BusinessLayer.Integrations;
using HelpDesk.Models;
using Jitbit.Utils;
using Jose;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using HelpDesk.Resources;
using System.Net.Mail;

namespace HelpDesk.Controllers
{
	/// <summary>
	/// Every action needs a signed-in user unless it carries AllowAnonymous; TechsOnly and
	/// AdminsOnly narrow this per action.
	/// </summary>
	[Authorize]
	public class UserController : BaseController
	{
		public UserController(HdSettingsService hdSettingsService)
			: base(hdSettingsService)
		{
		}

		/// <summary>
		/// Builds the JSON for a tech's user popup: the user record, avatar URL, custom fields as
		/// Name/Value pairs and the five most recently updated tickets. A zero or unknown id gives
		/// an empty result. A user from another instance gets the request flagged and a placeholder
		/// object instead of data.
		/// </summary>
		[TechsOnly]
		public IActionResult UserInfoJson(int id = 0)
		{
			if (id == 0)
				return Empty;

			var u = UserUtils.GetUserInfoById(id);
			if (u == null)
				return Empty;

			if (u.InstanceID != CurrentInstanceID)
			{
				WAF.MarkRequestAsMalicious(Request, "cross-instance");
				return Json(new { lol = "no" });
			}

			u.AvatarURL = UserUtils.GetAvatarUrl(id, u.Email, u.IsTech, Url);

			List<TicketBasicInfo> recentTickets;
			IEnumerable<TicketCustomField> customFields;

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// Non-admins only see tickets in categories they may access, and that category
				// list is capped at 2000 IDs before it is bound to the IN parameter. StatusID>-1
				// leaves out tickets with negative status values.
				recentTickets = DBUtils.Query<TicketBasicInfo>(
					 cn,
					 "SELECT TOP 5 IssueID as TicketID, Subject, IssueDate, StatusID, UpdatedByUser, UpdatedForTechView, UpdatedByPerformer " +
					 "FROM hdIssues WITH(NOLOCK) WHERE UserID = @id AND hdIssues.StatusID>-1 AND hdIssues.InstanceID = @instanceId " +
					 (User.IsAdmin() ? "" : " AND CategoryID in @categories") +
					 " ORDER BY LastUpdated desc", new
					 {
						 id,
						 instanceId = CurrentInstanceID,
						 categories = User.IsAdmin() ? null : TicketCategories.GetAllowedCategoriesForCurrentTech().Take(2000)
					 })
					.AsList();
			}

			customFields = HelpDesk.BusinessLayer.CustomFields.GetFieldValuesForObject(
				id,
				false,
				CurrentInstanceID,
				CustomFieldUsageType.User
			);

			// The shared ago-time options serialize dates; Fields and RecentTickets are then
			// grafted onto the user node, so the output stays one flat object.
			var root = JsonSerializer.SerializeToNode(u, _jsonOptionsAgoTime.Value);
			JsonNode[] array = customFields.Select(f => new JsonObject { ["Name"] = f.FieldName, ["Value"] = f.Value.ToString() }).ToArray();
			root["Fields"] = new JsonArray(array);
			root["RecentTickets"] = JsonSerializer.SerializeToNode(recentTickets, _jsonOptionsAgoTime.Value);
			return this.Content(root.ToJsonString());
		}

		/// <summary>
		/// Company counterpart of UserInfoJson: it adds the member count. Unless the instance is
		/// flagged as big and slow, it also adds the five latest tickets of any member and the
		/// company custom fields; otherwise Fields stays an empty array.
		/// </summary>
		[TechsOnly]
		public IActionResult CompanyInfoJson(int id = 0)
		{
			if (id == 0)
				return Empty;

			var c = UserUtils.GetCompanyInfoById(id);
			if (c == null)
				return Empty;

			if (c.InstanceID != CurrentInstanceID)
			{
				WAF.MarkRequestAsMalicious(Request, "cross-instance");
				return Json(new { lol = "no" });
			}

			IEnumerable<TicketCustomField> customFields = Enumerable.Empty<TicketCustomField>();
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				c.UsersCount = cn.ExecuteScalar<int>("SELECT COUNT(UserID) FROM hdUsers WHERE InstanceID=@InstanceID AND CompanyID=@companyId", new { InstanceID = CurrentInstanceID, companyId = id });

				// The ticket list goes through CacheUtils.GetOrAdd on MemoryCache.Default with the
				// key companyTickets plus the company id and a 30-minute span.
				if (!Instance.IsBigSlowInstance(CurrentInstanceID))
				{
					//to prevent index scan, forceseek
					c.RecentTickets = CacheUtils.GetOrAdd(MemoryCache.Default, "companyTickets" + id, () => DBUtils.Query<TicketBasicInfo>(
						cn,
						"SELECT TOP 5 IssueID as TicketID, Subject, IssueDate, StatusID, UpdatedByUser, UpdatedForTechView, UpdatedByPerformer " +
						"FROM hdIssues WITH(NOLOCK, FORCESEEK) WHERE UserID IN (SELECT UserID FROM hdUsers WITH(FORCESEEK) WHERE InstanceID=@instanceId AND CompanyID=@companyId) AND hdIssues.StatusID>-1 AND hdIssues.InstanceID = @instanceId " +
						"ORDER BY LastUpdated desc", new { companyId = id, instanceId = CurrentInstanceID })
					.AsList(),
					TimeSpan.FromMinutes(30)
				   );
					// The connection is closed as soon as the ticket query is done; the custom
					// field lookup that follows takes no connection argument.
					cn.Close();

					//company custom fields - for users
					customFields = HelpDesk.BusinessLayer.CustomFields.GetFieldValuesForObject(
						id,
						false,
						CurrentInstanceID,
						CustomFieldUsageType.Company
					);
				}
			}

			JsonNode root = JsonSerializer.SerializeToNode(c, _jsonOptionsAgoTime.Value);

			// Unlike UserInfoJson, each field becomes an object keyed by its own name, e.g.
			// {Region: North}, rather than a Name/Value pair.
			JsonNode[] array = customFields.Select(f => new JsonObject { [f.FieldName] = f.Value.ToString() }).ToArray();
			root["Fields"] = new JsonArray(array);
			return this.Content(root.ToJsonString());
		}

		/// <summary>
		/// Answers the text 1 when the user is an admin or a tech in the given category, otherwise
		/// 0.
		/// </summary>
		public IActionResult IsAdminOrTechInCategory(int id, int categoryId)
		{
			return Content(UserUtils.IsAdmin(id) || TicketCategories.IsTechInCategory(id, categoryId) ? "1" : "0", "text/plain");
		}

		/// <summary>
		/// Starts impersonation only when the current session is not already impersonating, so a
		/// second one cannot be layered on the first.
		/// </summary>
		[AdminsOnly]
		[ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
		public IActionResult Impersonate(int id)
		{
			if (!User.IsImpersonated())
				User.ImpersonateUser(id);
			return Redirect("~/");
		}

		public IActionResult StopImpersonation()
		{
			User.StopImpersonation();
			return Redirect("~/");
		}

		/// <summary>
		/// Non-techs may only open their own page, while techs can open anyone's. A null ViewedUser
		/// means the id did not resolve for this instance.
		/// </summary>
		public IActionResult View(int id)
		{
			if (id == 0)
				return NotFound();

			if (!UserUtils.IsCurrentUserTech() && id != UserUtils.CurrentUserID)
				return Content("Access denied");

			var model = new ViewUserModel(id, CurrentInstanceID);
			if (model.ViewedUser == null)
				return Content("User not found");

			return View(model);
		}

		[TechsOnly]
		public IActionResult LogonHistory(int id)
		{
			return View(new HelpDesk.Models.LogonHistoryModel(id, CurrentInstanceID));
		}

		/// <summary>
		/// Runs the search on the bound model for this instance and renders the admin user search
		/// view under the Tickets menu.
		/// </summary>
		[TechsOnly]
		public IActionResult Search(UserSearchModel model)
		{
			ViewBag.ActiveMenu = MenuElements.Tickets;
			model.Search(CurrentInstanceID);

			return View("../Admin/UserSearch", model);
		}

		/// <summary>
		/// The TwoFactorEnabled flag arrives through TempData from EnableTwoFactorAuth. A resetHash
		/// in the query must match one of the user's email hashes; otherwise the expired-link text
		/// replaces the form.
		/// </summary>
		public IActionResult Profile()
		{
			ViewBag.TwoFactorEnabled = TempData["TwoFactorEnabled"];
			//it's possible to supply resetHash param via query
			string resetHash = Request.Query["resetHash"];
			if (!string.IsNullOrEmpty(resetHash) && !VerifyChangePswHash(resetHash))
				return Content("This password reset link has expired, please request a reset again");

			var model = EditUserModel.CreateModel(UserUtils.CurrentUserID, CurrentInstanceID);
			return View("Edit", model);
		}

		/// <summary>
		/// Forces the edited id to the current user, and for non-admins downgrades role and admin
		/// flag, before delegating to the Edit POST. Edit is called as a plain method here, so its
		/// filter attributes do not run again, but the checks inside it still apply.
		/// </summary>
		[HttpPost]
		[ValidateAntiForgeryToken]
		public Task<IActionResult> Profile(EditUserModel model, string llLang, string newCompanyName, string role, string newDepartmentName)
		{
			model.UserID = UserUtils.CurrentUserID;
			if (!User.IsAdmin())
			{
				role = "user"; //to prevent tampering/fuckery with checkboxes in dom
				model.IsAdministrator = false;
			}

			return 	Edit(model.UserID, model, llLang, newCompanyName, role, newDepartmentName);
		}

		/// <summary>
		/// Both custom field pages load the instance's definitions at admin access level and differ
		/// only in usage type: User here, Company in the next action.
		/// </summary>
		[HttpGet]
		[AdminsOnly]
		public IActionResult CustomFields()
		{
			ViewBag.ActiveMenu = MenuElements.Admin;
			var fields = HelpDesk.BusinessLayer.CustomFields.GetCustomFields(CurrentInstanceID, AccessType.ForAdminsOnly, false, 0, CustomFieldUsageType.User);

			return View(fields);
		}

		[HttpGet]
		[AdminsOnly]
		public IActionResult CompanyCustomFields()
		{
			ViewBag.ActiveMenu = MenuElements.Admin;
			var fields = HelpDesk.BusinessLayer.CustomFields.GetCustomFields(CurrentInstanceID, AccessType.ForAdminsOnly, false, 0, CustomFieldUsageType.Company);

			return View(fields);
		}

		/// <summary>
		/// Deletes the field, then returns to the list matching the usage type; any value other
		/// than User lands on the company list.
		/// </summary>
		[HttpGet]
		[AdminsOnly]
		[ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "FieldID", TableName = "hdCustomFields")]
		public IActionResult DeleteCustomField(int id, CustomFieldUsageType usageType)
		{
			HelpDesk.BusinessLayer.CustomFields.DeleteField(id);

			return RedirectToAction(usageType == CustomFieldUsageType.User ? "CustomFields" : "CompanyCustomFields");
		}

		/// <summary>
		/// Returns an empty result rather than an error page when self-registration is off.
		/// </summary>
		[AllowAnonymous]
		public IActionResult Register()
		{
			if (!HdSettings.AllowUserRegistration)  
				return Empty;
			return View(new HelpDesk.Models.RegisterUserModel());
		}

		/// <summary>
		/// Checks run in this order: registration enabled, captcha on multi-instance hosting, model
		/// validation, matching passwords, the instance password policy, link-like names, and a
		/// banned email. Password failures re-show the form with a message. The link and ban checks
		/// return an empty result with no message.
		/// </summary>
		[HttpPost]
		[AllowAnonymous]
		[RateLimit(LimitTimes = 5, PeriodSeconds = 20)]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> Register(HelpDesk.Models.RegisterUserModel model, string llLang, string fromCompanyId_txt)
		{
			if (!HdSettings.AllowUserRegistration)
				return Empty;

			if (Instance.IsMultiInstanceApp && !await LoginUtils.VerifyRecaptcha(Request))
				return Empty;

			model.Lang = llLang;

			if (ModelState.IsValid)
			{
				if (model.Password != model.PasswordConfirm)
				{
					ModelState.AddModelError(string.Empty, LangStrings.Passwords_do_not_match);
					return View(model);
				}

				var passwordPolicy = PasswordPolicy.GetPolicy(CurrentInstanceID);
				if (!passwordPolicy.Validate(model.Password))
				{
					ModelState.AddModelError(string.Empty, passwordPolicy.ToString());
					return View(model);
				}

				if (model.FirstName?.Contains("://") == true || model.LastName?.Contains("://") == true || model.Username.Contains("http://") || model.Username.Contains("https://"))
				{
					//this to prevent spammy links that auto-redirect
					return Empty;
				}

				if (UserUtils.IsUserRegistrationBanned(model.Email))
					return Empty;

				try
				{
					// An ArgumentException from user creation carries a message that is shown on
					// the form as a model error.
					UserUtils.AddNewUser(
						model.Username,
						model.Password,
						model.Email,
						model.FirstName,
						model.LastName,
						model.Phone,
						model.Location,
						model.Lang,
						CurrentInstanceID,
						true,
						null,
						null,
						true
					);

					ViewData["success"] = $"<span style='color:green'>{LangStrings.VerificationEmailSent}: {model.Email} {LangStrings.PleaseCheckYourMailbox}.</span>";
					return View(model);
				}
				catch (ArgumentException ex)
				{
					ModelState.AddModelError(string.Empty, ex.Message);
					return View(model);
				}
			}

			return View(model);
		}

		[AllowAnonymous]
		public IActionResult Trial()
		{
			return View();
		}

		/// <summary>
		/// The hash arrives under the query name date because of the Bind prefix. It must be
		/// exactly 32 hex characters. It must also equal the hash generated for the current time
		/// or, failing that, for one hour earlier. On a match the account is enabled and the
		/// visitor is sent to the login page.
		/// </summary>
		[AllowAnonymous]
		public IActionResult VerifyEmail(int id, [Bind(Prefix = "date")] string hash)
		{
			if (hash == null)
				return Empty;

			if (!System.Text.RegularExpressions.Regex.IsMatch(hash, "^[0-9a-fA-F]{32}$"))
				return Empty;

			var user = UserUtils.GetUserInfoById(id, CurrentInstanceID);
			if (user == null)
				return Empty;

			// Primary check
			string expectedHash = UserUtils.GenerateVerifyEmailHash(user, DateTime.UtcNow);
			if (hash != expectedHash)
			{
				// Fallback: hash from one hour earlier
				expectedHash = UserUtils.GenerateVerifyEmailHash(user, DateTime.UtcNow.AddHours(-1));
				if (hash != expectedHash)
					return Empty;
			}
			UserUtils.Enable(id, CurrentInstanceID);

			return Redirect("~/User/Login");
		}

		/// <summary>
		/// Records the logout time for the current user id before LoginUtils clears the sign-in;
		/// with a void return, the response is left to that call.
		/// </summary>
		[AllowAnonymous]
		public void Logout()
		{
			UserUtils.SaveLastLogoutDate(User.UserID);
			LoginUtils.Logout(HttpContext);
		}

		/// <summary>
		/// Sends X-Frame-Options DENY so the reset form cannot be framed by another site.
		/// </summary>
		[AllowAnonymous]
		public IActionResult LostPassword()
		{
			Response.Headers.Append("X-Frame-Options", "DENY");

			return View(new LostPasswordModel());
		}

		/// <summary>
		/// An unknown user gets the same success view as a real one. For a 2FA account, a submit
		/// without a code re-shows the form asking for one. A code that validates turns 2FA off for
		/// that user before the reset link is sent. An SMTP failure becomes an Email field error
		/// instead of success.
		/// </summary>
		[AllowAnonymous]
		[HttpPost]
		[ValidateAntiForgeryToken]
		[RateLimit(LimitTimes = 10, PeriodSeconds = 60)]
		public async Task<IActionResult> LostPassword(LostPasswordModel model, string authCode)
		{
			if (ModelState.IsValid)
			{
				model.InitUserDetails(CurrentInstanceID);
				if (model.UserDetails == null)
				{
					ViewBag.Success = true; //looks paranoid, but it's to prevent anyone from finding out is some username exists or not, so show message "we sent you a password reset link, if user exists"
					return View(model);
				}
				else if (model.UserDetails.TwoFactorAuthEnabled) //IF 2 factor auth is enabled for current user, try validate is the two factor auth code is correct
				{
					if (String.IsNullOrEmpty(authCode))
					{
						ViewBag.TwoFactor = true;
						return View(model);
					}
					else
					{
						if (UserUtils.ValidateTwoFactorCode(model.UserDetails.Username, authCode, HdSettings.AutoLoginSharedSecret))
							UserUtils.DisableTwoFactorAuth(model.UserDetails.UserID);
					}
				}

				try
				{
					await model.SendAutoLoginLink(Url);
					ViewBag.Success = true;
				}
				catch (SmtpException ex)
				{
					ModelState.AddModelError("Email", ex.Message);
				}
			}

			return View(model);
		}

		/// <summary>
		/// True when the hash matches the reset hash of the current user's primary email or of any
		/// secondary email. The primary is tried first, and Any stops at the first match.
		/// </summary>
		private bool VerifyChangePswHash(string hash)
		{
			return hash == LostPasswordModel.GeneratePswResetHash(User.UserInfo.Email, CurrentInstanceID) //just in case, i don't know if user has primary email registered
				|| UserUtils.GetSecondaryEmails(User.UserID).Any(e => hash == LostPasswordModel.GeneratePswResetHash(e, CurrentInstanceID)); //verify the secondary email addresses as well
		}

		/// <summary>
		/// MergeUsers receives mergeWithUserId first and id second; afterwards the page for
		/// mergeWithUserId is shown.
		/// </summary>
		[HttpPost]
		[AdminsOnly]
		[ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
		[ValidateInstanceForParameter(ParameterName = "mergeWithUserId", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
		public async Task<ActionResult> Merge(int id, int mergeWithUserId)
		{
			await UserUtils.MergeUsers(mergeWithUserId, id);

			return RedirectToAction("View", new { id = mergeWithUserId });
		}

		/// <summary>
		/// Frame denial is skipped for the new-ticket flow and for hosts found in the
		/// WhitelistXFrame setting, which is a substring test on the raw setting text. Unless
		/// noredirect is given, a configured remote login URL wins, then SAML auto-redirect. The
		/// remote redirect appends the current query string as is.
		/// </summary>
		[AllowAnonymous]
		public IActionResult Login(string noredirect, bool needAuthToken = false, bool fromNewTicket = false, string ReturnURL = null)
		{
			if (!fromNewTicket)
			{
				if (!(Startup.StaticConfiguration["WhitelistXFrame"]?.Contains(Request.Host.Host) ?? false))
				{
					Response.Headers.Append("X-Frame-Options", "DENY");
				}
			}

			if (!string.IsNullOrEmpty(HdSettings.RemoteLoginURL) && string.IsNullOrEmpty(noredirect))
			{
				string qs = "";
				if (Request.Query != null && Request.Query.Count > 0)
					qs = Request.QueryString.ToString();
				return Redirect(HdSettings.RemoteLoginURL + qs);
			}

			if (HdSettings.EnableSaml && HdSettings.SamlAutoRedirect && string.IsNullOrEmpty(noredirect) && !string.IsNullOrWhiteSpace(HdSettings.SamlEndpoint))
			{
				//redirect ~/Saml/Auth
				return Redirect("~/Saml/Auth", new Params { ["ReturnUrl"] = ReturnURL, ["needAuthToken"] = needAuthToken.ToString() });
			}

			ViewBag.HideLoginBtn = true;
			if (!HdSettings.AllowGuestSubmission)
				ViewBag.HideNewTicketBtn = true;

			return View(new LoginUserModel());
		}

		/// <summary>
		/// Second leg of the Google sign-in started by the Login POST. The session stamp must be at
		/// most three minutes old and is removed once it passes, so a stamp serves one attempt. The
		/// code is exchanged for an ID token whose payload supplies email and picture. A domain
		/// allow-list, when set, is split on semicolons, commas and newlines and trimmed, e.g.
		/// "a.com; b.com" gives a.com and b.com.
		/// </summary>
		[AllowAnonymous]
		public async Task<IActionResult> GoogleLogin(bool needAuthToken = false, string code = null)
		{
			if (!HdSettings.EnableGoogleLogin)
				return Empty;

			var googleLoginDate = Request.HttpContext.Session.GetDateTime("GoogleLogin");
			if (googleLoginDate == null || googleLoginDate.Value < DateTime.UtcNow.AddMinutes(-3))
				return Empty;
			Request.HttpContext.Session.Remove("GoogleLogin");

			if (string.IsNullOrEmpty(code))
				return Empty;

			JwtIdToken? googleAccountInfo;
			try
			{
				var idToken = (await OAuthUtils.Google.GetTokenJsonResponse(code)).id_token;
				var googlePayload = Jose.JWT.Payload(idToken, true);
				googleAccountInfo = JsonSerializer.Deserialize<JwtIdToken>(googlePayload);
			}
			catch (Exception ex)
			{
				return Content("Invalid token. Error message: " + ex.Message);
			}

			string userEmail = googleAccountInfo.email;
			string? avatarUrl = null;
			try
			{
				avatarUrl = googleAccountInfo.picture;
			}
			catch { }

			if (!string.IsNullOrWhiteSpace(HdSettings.GoogleLoginDomains))
			{
				string userEmailDomain = userEmail.ExtractDomainFromEmail();
				if (!HdSettings.GoogleLoginDomains.Split(";,\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(userEmailDomain))
					return Content("Google login not allowed for this domain");
			}

			var user = UserUtils.GetUserInfoByEmail(userEmail, CurrentInstanceID);
			// An unknown email is auto-registered only when registration is allowed, using the
			// email as username; a disabled account is refused by name.
			if (user == null)
			{
				if (!HdSettings.AllowUserRegistration)
				{
					return Content("User '" + userEmail + "' not found");
				}

				//auto-registration
				try
				{
					user = UserUtils.AddNewUserGetInfo(userEmail, "", userEmail, "", "", "", "", "", CurrentInstanceID);
				}
				catch (ArgumentException ex)
				{
					return Content(ex.Message);
				}
			}
			else if (user.Disabled)
			{
				return Content("User '" + userEmail + "' disabled");
			}

			// The session is registered before the avatar save and the cookie sign-in; a Google
			// picture URL is saved as the avatar on each such login.
			ActiveUserSessions.AddOrRefresh(user, Request.Host.Value);

			if (!string.IsNullOrWhiteSpace(avatarUrl))
			{
				UserUtils.SaveAvatarImageToDB(user.UserID, null, avatarUrl);
			}

			// The helper is handed this controller for the sign-in and redirect, and the action
			// itself then returns an empty result.
			await LoginUtils.FormsAuthLoginAndRedirectToReturnUrl(this, user.UserID, user.Username, true, Url.Content("~/"), needAuthToken);
			return Empty;
		}

		/// <summary>
		/// The Google button branch takes the current URL, swaps /Login for /GoogleLogin, switches
		/// http to https for hosted-domain hosts and escapes the result into the state parameter of
		/// Google's consent URL. Otherwise a valid model passes the brute-force check (limit 5),
		/// then credential validation, then either a 2FA detour or a direct cookie sign-in.
		/// </summary>
		[HttpPost]
		[AllowAnonymous]
		public async Task<IActionResult> Login(LoginUserModel model, string samlButton, string googleButton, string ReturnURL, bool needAuthToken = false, string rememberMe = "true")
		{
			if (!string.IsNullOrEmpty(googleButton) && HdSettings.EnableGoogleLogin)
			{
				//redirect to GoogleLogin action with the data in req

				Request.HttpContext.Session.SetDateTime("GoogleLogin", DateTime.UtcNow);
				var url = Request.GetDisplayUrl();
				if (url.Contains(".jitbit.com"))
					url = url.Replace("http://", "https://");
				url = url.Replace("/Login", "/GoogleLogin");
				return Redirect("https://accounts.google.com/o/oauth2/v2/auth?client_id=" + OAuthUtils.Google.ClientId + "&response_type=code&scope=https%3A//www.googleapis.com/auth/userinfo.email&include_granted_scopes=true&redirect_uri=https%3A//www.jitbit.com/oauthredirect&state=" + Uri.EscapeDataString(url));
			}

			if (ModelState.IsValid)
			{
				if (LoginUtils.IsBruteForce(HttpContext, 5))
					return ErrorPage("Too many invalid login attempts. Please wait 5 mins from your last attempt.");

				if (model.ValidateLogin(CurrentInstanceID, out var user))
				{
					ActiveUserSessions.AddOrRefresh(user, Request.Host.Value);

					if (user.TwoFactorAuthEnabled) //IF 2 factor auth is enabled for current user, try validate is the two factor auth code is correct
					{
						Request.HttpContext.Session.SetDateTime("TwoFactorDate", DateTime.UtcNow); //astart up timer for 2 factor auth to less down
						Request.HttpContext.Session.SetString("TwoFactorUsername", user.Username);
						Request.HttpContext.Session.SetInt32("TwoFactorUserID", user.UserID); //used in  VerifyResetCode method
						// The session keys set above are what the TwoFactorAuth POST checks.
						// rememberMe becomes true only for the exact string "true".
						return RedirectToAction("TwoFactorAuth", new { ReturnURL, RememberMe = rememberMe == "true", needAuthToken });
					}

					await LoginUtils.FormsAuthLoginAndRedirectToReturnUrl(this, user.UserID, user.Username, rememberMe == "true", Url.Content("~/"), needAuthToken);
					return new ContentResult { Content = "", ContentType = "text/html" };
				}
				else
				{
					// Failed attempts are logged against the HttpContext so that IsBruteForce can
					// count them on later requests.
					LoginUtils.LogInvalidLoginAttempt(HttpContext);
					ModelState.AddModelError("", LangStrings.LoginError);
					return View(model);
				}
			}

			return View(model);
		}

		[TechsOnly]
		[ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
		public IActionResult Edit(int id)
		{
			// Non-admin techs asking to edit an admin are sent to the View page instead.
			Response.Headers.Append("X-Frame-Options", "DENY");

			//prevent admins from being edited by non-admin techs
			if (!UserUtils.IsCurrentUserAdmin() && UserUtils.IsAdmin(id))
				return RedirectToAction("View", new { id = id });

			var model = EditUserModel.CreateModel(id, CurrentInstanceID);
			if (model == null)
				return Content("User not found");

			return View(model);
		}

		[TechsOnly]
		[HttpPost]
		[ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
		[ValidateAntiForgeryToken]
		[RateLimit(CheckHostedTrialOnly = true, LimitTimes = 5, PeriodSeconds = 60)]
		public async Task<IActionResult> Edit(int id, EditUserModel model, string llLang, string newCompanyName, string role, string newDepartmentName)
		{
			// The steps run in order. The route id and the instance are forced onto the model, and
			// optional text fields become empty strings, with Notes sanitized. Admin-only role
			// changes are applied, and the last-admin rule may add an error that blocks saving.
			// Non-admins save through SaveToDbExceptAdminFields. After any failure the form is
			// rebuilt from the database, dropping the posted values.
			if (!UserUtils.IsCurrentUserAdmin() && UserUtils.IsAdmin(id))
				return RedirectToAction("View", new { id = id });

			model.UserID = id;
			model.InstanceID = CurrentInstanceID;

			// Any tech may create a company here by name, and the new company's id replaces the
			// posted CompanyId.
			if (!string.IsNullOrWhiteSpace(newCompanyName) && User.IsTech())
				model.CompanyId = UserUtils.CreateCompany(CurrentInstanceID, newCompanyName);

			model.Lang = llLang ?? "";
			model.Signature = model.Signature ?? "";
			model.Greeting = model.Greeting ?? "";
			model.Notes = (model.Notes ?? "").SanitizeHtml(false, true, true);
			model.TimezoneID = model.TimezoneID ?? "";

			//Prevent Admin rights changing for non-admin techs
			if (UserUtils.IsCurrentUserAdmin())
			{
				if (!string.IsNullOrEmpty(newDepartmentName))
					model.DepartmentID = UserUtils.GetOrCreateDepartmentByName(CurrentInstanceID, newDepartmentName);

				// The role value sets the account type. admin sets IsAdministrator. user removes
				// all category permissions from a current tech. tech with nothing selected grants
				// every category; otherwise it replaces the permissions with exactly the selected
				// ones. Any role but user also clears both manager flags.
				model.IsAdministrator = role == "admin";
				if (role == "user" && UserUtils.IsTech(model.UserID))
					TicketCategories.DelAllCategoryPermissionsFromUser(model.UserID, CurrentInstanceID);

				if (role == "tech")
				{
					if (model.AllowedCategoryIDs == null || !model.AllowedCategoryIDs.Any())
						TicketCategories.AddAllCategoryPermissionsToUser(model.UserID, CurrentInstanceID);
					else
					{
						TicketCategories.DelAllCategoryPermissionsFromUser(model.UserID, CurrentInstanceID); //removoing all selected first
						foreach (var catId in model.AllowedCategoryIDs)
							TicketCategories.AddCategoryPermission(model.UserID, catId);
					}
				}

				if (role != "user") //managers and department managers can be techs and admins only
					model.IsManager = model.IsDepartmentManager = false;

				//The last administrator in the system could not be deleted
				if (role != "admin")
				{
					// Example: demoting the only admin while that admin is enabled adds
					// LastAdministratorError, ModelState turns invalid and nothing is saved. If
					// that admin is disabled, the demotion goes through.
					if (UserUtils.IsAdmin(model.UserID))
					{
						if (UserUtils.GetAdminUsers(CurrentInstanceID).Count() == 1)
						{
							if (!UserUtils.GetUserInfoById(id).Disabled)
								ModelState.AddModelError("", LangStrings.LastAdministratorError);
						}
					}
				}
			}

			var userInfo = UserUtils.GetUserInfoById(model.UserID, CurrentInstanceID);
			var oldUsername = userInfo.Username;
			// When username and email editing is locked for end users, the stored values overwrite
			// the posted ones, so usernameChanged is false.
			if (HdSettings.DisableUsernameEmailEdit && !User.IsTech())
			{
				model.Username = userInfo.Username;
				model.Email = userInfo.Email;
			}
			var usernameChanged = oldUsername != model.Username;

			if (ModelState.IsValid)
			{
				try
				{
					if (UserUtils.IsCurrentUserAdmin())
						model.SaveToDb();
					else
						model.SaveToDbExceptAdminFields();

					AuditLog.Log("edited user " + model.Username, CurrentInstanceID, User.UserID);

					//if current tech edits himself - username may have been changed to log out
					if (model.UserID == UserUtils.CurrentUserID && usernameChanged && !ADUtils.IsWindowsAuthentication())
					{
						// When users change their own username outside Windows authentication, 2FA
						// is turned off and the cookie is signed out and reissued under the new
						// name.
						ViewBag.UsernameChanged = true;
						UserUtils.DisableTwoFactorAuth(model.UserID);
						//first sign out current tech's cookie, requires httpContext
						await HttpContext.SignOutAsync();
						await LoginUtils.FormsAuthLogin(this, model.UserID, model.Username, true);
					}

					// Custom fields are read from the posted form only after the main save
					// succeeds; an exception from saving skips them.
					HelpDesk.BusinessLayer.CustomFields.UpdateCustomFieldsFromPostBack(this, model.UserID, CustomFieldUsageType.User);

					return RedirectToAction("View", new { id = id });
				}
				catch (UserUtils.EmailAlreadyTakenException)
				{
					ModelState.AddModelError(String.Empty, LangStrings.Email_already_taken);
				}
				catch (ArgumentException ex)
				{
					ModelState.AddModelError(String.Empty, ex.Message);
				}
			}

			model = EditUserModel.CreateModel(id, CurrentInstanceID); //re-build model from DB cause current "model" has been damaged
			return View("Edit", model);
		}

		[TechsOnly]
		[HttpPost]
		[ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
		[RateLimit(HideFriendlyMessage = true, LimitTimes = 10, PeriodSeconds = 60)]
		public IActionResult ResendWelcomeEmail(int id)
		{
			// On trial instances this returns an alert script instead of sending; otherwise the
			// email is sent and a confirmation alert script is returned.
			if (Instance.IsTrial(CurrentInstanceID))
				return JavaScript("alert('This module is disabled in the trial version')");


			UserUtils.SendWelcomeEmail(id);
			return JavaScript("alert('Email sent')");
		}

		[AdminsOnly]
		[HttpPost]
		[ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> Delete(int id)
		{
			await UserUtils.DeleteUserAsync(id, CurrentInstanceID);

			// Returns a script that moves the browser to the admin users list, for callers that
			// run the response as JavaScript.
			return JavaScript("window.location='" + Url.Content("~/Admin/Users") + "';");
		}

		[AdminsOnly]
		[HttpPost]
		[ValidateAntiForgeryToken]
		public IActionResult Disable(int id)
		{
			// Disable and Enable both switch the account state and return to the edit page.
			UserUtils.Disable(id, CurrentInstanceID);

			return RedirectToAction("Edit", new { id = id });
		}

		[AdminsOnly]
		[HttpPost]
		[ValidateAntiForgeryToken]
		public IActionResult Enable(int id)
		{
			UserUtils.Enable(id, CurrentInstanceID);

			return RedirectToAction("Edit", new { id = id });
		}

		public async Task<ActionResult> AdSync(int id)
		{
			// Looks up the username, refreshes the user from the directory by it, then returns to
			// Profile for the current user or to Edit otherwise.
			var username = UserUtils.GetUserNameById(id);
			await UserUtils.UpdateUserFromAd(id, username, CurrentInstanceID);

			ViewBag.AdSynced = true;

			return RedirectToAction(UserUtils.CurrentUserID == id ? "Profile" : "Edit", new { id = id });
		}

		[ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> ChangePassword(ChangePasswordModel model, string oldPassword, string resetHash)
		{
			// Non-admins may only change their own password. They must prove it with a valid reset
			// hash from the emailed link or with the old password, checked through normal login
			// validation; admins skip both. The ChangePsw outcome is stored in the session as
			// PswChanged, 1 or 0, for the next page.
			if (!UserUtils.IsCurrentUserAdmin() && UserUtils.CurrentUserID != model.id)
				return RedirectToAction(UserUtils.IsCurrentUserAdmin() ? "Edit" : "Profile", new { id = model.id });

			//checking "old password"
			bool hashIsValid = false;
			if (!string.IsNullOrEmpty(resetHash))
				hashIsValid = VerifyChangePswHash(resetHash);

			if (!UserUtils.IsCurrentUserAdmin() && !hashIsValid)
			{
				if (string.IsNullOrEmpty(oldPassword))
					return RedirectToAction(UserUtils.IsCurrentUserAdmin() ? "Edit" : "Profile", new { id = model.id });

				var loginModel = new LoginUserModel
				{
					Username = UserUtils.GetUserNameById(model.id),
					Password = oldPassword
				};

				if (!loginModel.ValidateLogin(CurrentInstanceID, out var user))
					return RedirectToAction(UserUtils.IsCurrentUserAdmin() ? "Edit" : "Profile", new { id = model.id });
			}

			if (ModelState.IsValid)
				this.HttpContext.Session.SetInt32("PswChanged", model.ChangePsw(CurrentInstanceID) ? 1 : 0);

			AuditLog.Log("changed password for user " + UserUtils.GetUserNameById(model.id, true), CurrentInstanceID, User.UserID);

			//log out a tech that has changed his password
			//so his cookie would be remade with a new "password hash" in the username (yeah kinda'hacky way TBH)
			if (User.GetUserID() == model.id)
			{
				await Task.Delay(1000);
				await LoginUtils.FormsAuthLogin(this, model.id, User.Identity.Name, true);
			}

			return RedirectToAction(UserUtils.CurrentUserID == model.id ? "Profile" : "Edit", new { id = model.id });
		}

		public IActionResult ChangeAvatar(int id, IFormFile avatar)
		{
			if (!UserUtils.IsCurrentUserAdmin() && UserUtils.CurrentUserID != id)
				return RedirectToAction(UserUtils.IsCurrentUserAdmin() ? "Edit" : "Profile", new { id });

			// Accepts an upload of 1 to 49999 bytes; empty or larger files are skipped and the
			// redirect still happens.
			if (avatar != null && avatar.Length > 0 && avatar.Length < 50000) //about 500x500 gif
			{
				using MemoryStream ms = new MemoryStream();
				avatar.CopyTo(ms);
				var data = ms.ToArray();
				UserUtils.SaveAvatarImageToDB(id, data, null);
			}
			return RedirectToAction(UserUtils.IsCurrentUserAdmin() ? "Edit" : "Profile", new { id, _ = 1 }); //tricks cloudflare so new image is loaded
		}

		public IActionResult RemoveAvatar(int id)
		{
			if (!UserUtils.IsCurrentUserAdmin() && UserUtils.CurrentUserID != id)
				return RedirectToAction(UserUtils.IsCurrentUserAdmin() ? "Edit" : "Profile", new { id });

			// Stores null for both the image data and the URL.
			UserUtils.SaveAvatarImageToDB(id, null, null);

			return RedirectToAction(UserUtils.IsCurrentUserAdmin() ? "Edit" : "Profile", new { id, _ = 1 }); //tricks cloudflare so new image is loaded
		}

		[HttpGet]
		public IActionResult New(int? viewIssue, int? newIssue)
		{
			// viewIssue and newIssue are handed to the view through ViewBag.
			ViewBag.ViewIssue = viewIssue;
			ViewBag.NewIssue = newIssue;
			return View(new NewUserModel());
		}

		[HttpPost]
		[TechsOnly]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> New(NewUserModel model, int? viewIssue, int? newIssue, string newCompanyName)
		{
			// A password is required unless Windows authentication is in use. On a trial instance
			// past its user count, a failed captcha ends the request with an empty result.
			if (!ADUtils.IsWindowsAuthentication() && string.IsNullOrEmpty(model.Password))
				ModelState.AddModelError("Password", LangStrings.Password_is_required_);

			//require captcha for users that try to create infinite users on trial account
			bool doSpamCheck = (Instance.IsTrial(CurrentInstanceID) && UserUtils.IsTrialUserCountExceeded(CurrentInstanceID));
			if (doSpamCheck)
				doSpamCheck = !await LoginUtils.VerifyRecaptcha(Request);
			if (doSpamCheck)
				return Empty;

			// Unlike Edit, where any tech may create a company, here only admins can.
			if (!string.IsNullOrWhiteSpace(newCompanyName) && User.IsAdmin())
				model.CompanyId = UserUtils.CreateCompany(CurrentInstanceID, newCompanyName);

			if (ModelState.IsValid)
			{
				UserInfo userInfo;
				try
				{
					userInfo = UserUtils.AddNewUserGetInfo(
						model.Username,
						model.Password,
						model.Email,
						model.FirstName,
						model.LastName,
						"",
						"",
						"",
						CurrentInstanceID,
						model.SendWelcomeEmail,
						model.CompanyId,
						model.DepartmentID,
						false,
						false,
						User.UserID);
				}
				catch (ArgumentException ex)
				{
					ModelState.AddModelError(String.Empty, ex.Message);
					return View(model);
				}

				// After creation, newIssue equal to 1 opens a new ticket for the user. A viewIssue
				// subscribes the user to that ticket and opens it. Otherwise the new user's edit
				// page follows.
				if (newIssue == 1)
					return RedirectToAction("New", "Tickets", new { userId = userInfo.UserID });
				else if (viewIssue.HasValue)
				{
					TicketSubscribers.AddSubscriber(viewIssue.Value, userInfo.UserID, null, true, userInfo);

					return Redirect("~/Ticket/" + viewIssue.Value);
				}

				return RedirectToAction("Edit", new { id = userInfo.UserID });
			}

			return View(model);
		}

		[AllowAnonymous]
		public async Task<IActionResult> AutoLogin(string username, string email, string userHash, string new_ticket, string ReturnUrl, string analyticsEvent, bool rememberMe = false)
		{
			// The target is chosen first: legacy new_ticket goes to the new-ticket page, a
			// ReturnUrl is kept only if local, and anything else goes to the root. Example:
			// %2FTickets%2F5 has no slash but has %, so it is unescaped to /Tickets/5 before the
			// local check. Users already signed in go straight to the target.
			string url;
			if (new_ticket != null) //LEGACY, all this later handled by the URL, "new_ticket" is deprecated and not used anywere
				url = Url.Content("~/Tickets/New"); //this also escapes unsafe params, so..
			else if (!string.IsNullOrEmpty(ReturnUrl))
			{
				url = ReturnUrl;

				//sometimes the returnUrl is escaped already. happens during GET, but not during POST. gotta check if it's not double-escaped
				if (!string.IsNullOrEmpty(url) && !url.Contains('/') && url.Contains('%'))
					url = Uri.UnescapeDataString(url);

				//IsLocalUrl - small hack to prevent possible  on-click jacking (or whatever they call it)
				if (!url.IsLocalUrl(Request))
					url = Url.Content("~/");
			}
			else
				url = Url.Content("~/");

			if (UserUtils.CurrentUserID != 0)
				return Redirect(url);

			string firstName = Request.Query["FirstName"].FirstOrDefault() ?? "";
			string lastName = Request.Query["LastName"].FirstOrDefault() ?? "";
			string companyName = Request.Query["CompanyName"].FirstOrDefault() ?? "";

			// The callback runs when the account is missing. It creates the user from the query
			// names, links the company by name and returns the new id.
			var loginResult = await LoginUtils.VerifyAutoLoginAsync(this, username, email, userHash, HdSettings.AutoLoginSharedSecret, () =>
			 {
				 //if user does not exist (error "AUTOLOGIN WRONG EMAIL OR HASH" or "REDIRECT_TO_LOGIN") try create new user
				 int newUserId = UserUtils.AddNewUser(username, "", email, firstName, lastName, "", "", "", CurrentInstanceID, false);
				 UserUtils.UpdateUserCompanyByCompanyName(CurrentInstanceID, newUserId, companyName);
				 return newUserId;
			 }, rememberMe);

			if (loginResult.Success)
				return Redirect(url);
			else
				return ErrorPage(loginResult.Message + " You can login manually here: <a href='" + Url.Action("Login") + (string.IsNullOrEmpty(ReturnUrl) ? "" : "?ReturnUrl=" + Uri.EscapeDataString(ReturnUrl)) + "'>login</a>");
		}

		[TechsOnly]
		[HttpPost]
		[ValidateInstanceForParameter(ParameterName = "userId", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
		public void SaveNotesFromPopup(int userId, string notes)
		{
			// Techs may edit a user's notes, but only admins may edit a tech's notes. Notes are
			// sanitized, and only the notes argument is supplied to UpdateUser.
			if (!UserUtils.IsCurrentUserTech())
				return;

			if (UserUtils.IsTech(userId) && !UserUtils.IsCurrentUserAdmin()) //admin only
				return;

			//test xss vector: '-(alert(1))-' or "/>QQ" onload="alert(1) - this works
			UserUtils.UpdateUser(userId, null, null, null, null, notes.SanitizeHtml(false, true, false), null, null, null);
		}

		public IActionResult Company(int id)
		{
			if (id == 0)
				return NotFound();

			// Techs may see any company; a regular user sees only their own company, and only when
			// SameCompanyUserPermission is on.
			if (UserUtils.IsCurrentUserTech() || (UserUtils.CurrentUserInfo.CompanyId == id && HdSettings.SameCompanyUserPermission))
			{
				var model = new ViewCompanyModel(id, CurrentInstanceID);
				return View(model);
			}
			else //user is not part of company
				return ErrorPage("Access denied");
		}

		public IActionResult Department(int id)
		{
			if (id == 0)
				return NotFound();

			// Same rule as Company, matched on the user's DepartmentID.
			if (UserUtils.IsCurrentUserTech() || (UserUtils.CurrentUserInfo.DepartmentID == id && HdSettings.SameCompanyUserPermission))
			{
				var model = new ViewDepartmentModel(id, CurrentInstanceID);
				return View(model);
			}
			else //user is not part of department
				return ErrorPage("Access denied");
		}

		[AllowAnonymous]
		[RateLimit(LimitTimes = 20, PeriodSeconds = 30)]
		public IActionResult CheckUserNameAvailability(string Username)
		{
			//available for registration only
			if (!HdSettings.AllowUserRegistration && !User.Identity.IsAuthenticated)
				return Ok();

			bool isNameAvailable = UserUtils.GetUserIDByUsername(Username, CurrentInstanceID) == 0;
			return Json(isNameAvailable);
		}

		[AllowAnonymous]
		[RateLimit(LimitTimes = 20, PeriodSeconds = 30)]
		public IActionResult CheckEmailAvailability(string Email)
		{
			//available for registration only
			if (!HdSettings.AllowUserRegistration && !User.Identity.IsAuthenticated)
				return Ok();


			bool isEmailAvailable = UserUtils.GetUserIDByEmail(Email, CurrentInstanceID) == 0;
			return Json(isEmailAvailable);
		}

		//Menu
		public IActionResult GetRecentlyViewedTIckets()
		{
			// Techs see all recently viewed tickets; others see only tickets they submitted.
			var recentTickets = TicketUtils.GetRecentlyViewTickets(this).Where(t => User.IsTech() || t.UserID == User.UserID);
			return PartialView("_RecentTickets", recentTickets);
		}

		[AllowAnonymous]
		[NonAuthOnlyCache(Duration = 600, GroupName = "UserSearch")]
		public IActionResult AutoComplete(string q, int catId = 0, bool allTechs = false, int excludeUserId = 0, bool includeDisabled = false, bool json = false)
		{
			// Blank queries and those containing < or > are refused before any lookup. Text mode
			// writes one line per user, e.g. "Ann Lee (North Office)|42" and CRLF, with pipes in
			// the name turned into spaces so the pipe stays the only separator. json mode returns
			// objects with name, id and username.
			if (string.IsNullOrWhiteSpace(q) || q.IndexOfAny(new char[] { '<', '>' }) > -1)
				return json ? Content("[]") : Empty;

			var users = UserUtils.GetUsersAutoComplete(q, CurrentInstanceID, UserUtils.IsCurrentUserTech(), UserUtils.CurrentUserInfo.CompanyId, catId, allTechs, excludeUserId, includeDisabled);

			var sb = new StringBuilder();
			if (!json)
			{
				foreach (UserInfo item in users)
				{
					string autocompleteText = UserUtils.GetUserFullName(item.Username, item.FirstName, item.LastName, true);
					string autocompleteTextCompany = (string.IsNullOrWhiteSpace(item.CompanyName) ? "" : " (" + item.CompanyName + ")");
					sb.Append((autocompleteText + autocompleteTextCompany).Replace('|', ' ')).Append('|').Append(item.UserID).Append("\r\n");
				}

				return Content(sb.ToString(), "text/plain");
			}
			else
			{
				var result = users.Select(u => new { name = u.FullName, id = u.UserID, username = u.Username });
				return Json(result);
			}
		}

		public IActionResult CompanyAutoComplete(string q)
		{
			// Needs at least two characters after trimming, so " a " returns nothing. Each line is
			// name|CompanyID, with pipes in the name encoded as %7C.
			if (string.IsNullOrEmpty(q)) return Empty;

			q = q.Trim();

			if (q.Length < 2) return Empty;

			var items = UserUtils.GetCompaniesAutoComplete(q, CurrentInstanceID);
			var sb = new StringBuilder();

			foreach (var item in items)
			{
				sb.Append(item.Name.ToString().Replace("|", "%7C")).Append('|').Append(item.CompanyID).Append("\r\n");
			}

			return Content(sb.ToString(), "text/plain");
		}

		[TechsOnly]
		public async Task<ActionResult> GetLookupData(string email)
		{
			// Returns the lookup HTML built for the email as the response body.
			var html = await UserUtils.GetLookupData(email, CurrentInstanceID);
			return Content(html);
		}

		[TechsOnly]
		public async Task<IActionResult> GetStripeData(string email)
		{
			// Any API error text reaches the partial through ViewBag.Error, alongside whatever
			// customer data came back.
			var (data, apiError) = await Stripe.GetStripeCustomer(CurrentInstanceID, email);

			if (!string.IsNullOrEmpty(apiError))
				ViewBag.Error = apiError;

			return PartialView("_StripeData", data);
		}

		[ValidateInstanceForParameter(ParameterName = "userId", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
		public IActionResult EnableTwoFactorAuth(int userId, string username, string authCode)
		{
			// Only users themselves can enable 2FA. The username and code are checked against the
			// shared secret, and the TempData flag reports the result to the Profile page.
			if (UserUtils.CurrentUserID != userId)
			{
				TempData["TwoFactorEnabled"] = false;
				return RedirectToAction(UserUtils.CurrentUserID == userId ? "Profile" : "Edit", new { id = userId });
			}

			//if user set his username and authcodes correctly - we deem his secret being set up succesfully and save it to DB, along with a flag that it's enabled
			if (UserUtils.ValidateTwoFactorCode(username, authCode, HdSettings.AutoLoginSharedSecret))
			{
				UserUtils.EnableTwoFactorAuth(userId);
				TempData["TwoFactorEnabled"] = true;
			}
			else
			{
				TempData["TwoFactorEnabled"] = false;
			}

			return RedirectToAction(UserUtils.CurrentUserID == userId ? "Profile" : "Edit", new { id = userId });
		}

		[ValidateInstanceForParameter(ParameterName = "userId", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
		public IActionResult DisableTwoFactorAuth(int userId, string authCode)
		{
			// Because && binds tighter than ||, an admin can disable any user's 2FA without a
			// code. A user needs a valid current code to disable their own.
			if (UserUtils.CurrentUserID == userId && !string.IsNullOrEmpty(authCode)
					&& UserUtils.ValidateTwoFactorCode(UserUtils.CurrentUserName, authCode, HdSettings.AutoLoginSharedSecret) || UserUtils.IsCurrentUserAdmin())
			{
				//user can enable 2-factor for himself and either user or admin can diable it
				UserUtils.DisableTwoFactorAuth(userId);
			}
			return RedirectToAction(UserUtils.CurrentUserID == userId ? "Profile" : "Edit", new { id = userId });
		}

		public IActionResult GetTwoFactorAuthSetupCode()
		{
			// Returns the current user's two-factor setup data as JSON.
			var response = UserUtils.GetTwoFactorAuthSetupCode(User.UserID, CurrentInstanceID);
			return Json(response);
		}

		[AllowAnonymous]
		[HttpGet]
		public IActionResult TwoFactorAuth(string ReturnURL, bool RememberMe = true, bool needAuthToken = false)
		{
			// Carries the login options into the code entry form.
			ViewBag.ReturnURL = ReturnURL;
			ViewBag.RememberMe = RememberMe.ToString();
			ViewBag.NeedAuthToken = needAuthToken;
			return View();
		}

		[AllowAnonymous]
		[HttpPost]
		public async Task<IActionResult> TwoFactorAuth(string authCode, string ReturnURL, bool RememberMe = true, bool needAuthToken = false)
		{
			// Rejects the attempt when the login stamp is over five minutes old, a lockout began
			// under a minute ago, or no pending username exists. Example: login at 10:00 and
			// submit at 10:06 gives 6 > 5 and fails.
			var now = DateTime.UtcNow;
			//2 factor auth must be submited within 5 mins after login OR 1 min after last submit
			if ((now - (Request.HttpContext.Session.GetDateTime("TwoFactorDate") ?? DateTime.MinValue)).TotalMinutes > 5
				|| (now - (Request.HttpContext.Session.GetDateTime("TwoFactorTimeout") ?? DateTime.MinValue)).TotalMinutes < 1
				|| Request.HttpContext.Session.GetString("TwoFactorUsername") == null)
			{
				ModelState.AddModelError("Code", "Something went wrong. Go back and try logging in again");
				return View();
			}

			//if 2 factor authcode entered correcly, we log in user
			if (UserUtils.ValidateTwoFactorCode(Request.HttpContext.Session.GetString("TwoFactorUsername"), authCode, HdSettings.AutoLoginSharedSecret))
			{
				// Signs in with the user id and username stored by the password step, not with
				// values from the form.
				await LoginUtils.FormsAuthLoginAndRedirectToReturnUrl(this, Request.HttpContext.Session.GetInt32("TwoFactorUserID").Value, Request.HttpContext.Session.GetString("TwoFactorUsername"), RememberMe, Url.Content("~/"), needAuthToken);
				return Empty;
			}
			// Failure counting: the first wrong code stores 1, the second 2 and the third 3. The
			// fourth sees 3, starts the one-minute TwoFactorTimeout and clears the count.
			ModelState.AddModelError("Code", "The auth code is incorrect");

			//prevent user of tying indefinetly to put in useless code, if fails 3 times - wait a minute
			if (!Request.HttpContext.Session.GetInt32("TwoFactorFailedTries").HasValue)
			{
				Request.HttpContext.Session.SetInt32("TwoFactorFailedTries", 1);
			}
			else
			{
				int tries = Request.HttpContext.Session.GetInt32("TwoFactorFailedTries").Value;
				if (tries >= 3)
				{
					Request.HttpContext.Session.SetDateTime("TwoFactorTimeout", DateTime.UtcNow);
					Request.HttpContext.Session.Remove("TwoFactorFailedTries");
				}
				else
				{
					tries++;
					Request.HttpContext.Session.SetInt32("TwoFactorFailedTries", tries);
				}
			}

			return View();
		}

		public IActionResult Token(string token, bool json = false)
		{
			// With no shared secret no token can be signed, so setup instructions are shown
			// instead.
			if (string.IsNullOrEmpty(HdSettings.AutoLoginSharedSecret))
				return Content("Error: You have not specified 'Shared secret' for your app. Please head to <a href='" + Url.Content("~/Admin/GeneralSettings") + "'>Admin - General settings</a> and set it up.", "text/html");

			//generate a token unless specified. Redirect mobiles to this page with a token already generated, so we can later share it with APN's servesr 
			if (string.IsNullOrEmpty(token))
			{
				// A missing token is generated for the current user; smartphones are then
				// redirected to this page with the token in the query.
				token = LoginUtils.GenerateJWTToken(UserUtils.CurrentUserInfo, HdSettings.AutoLoginSharedSecret);
				if (Request.IsSmartphone())
					return Redirect("~/User/Token?token=" + token);
			}

			if (json)
				return Json(new { token });
			else
				return View((object)token);
		}


		//"pretty date" in absolute mode (e.g. "2015-01-02"), but in last 48 hours mode - relative - e.g. "2 days ago"
		private static Lazy<JsonSerializerOptions> _jsonOptionsAgoTime = new Lazy<JsonSerializerOptions>(() => new JsonSerializerOptions { Converters = { new Jitbit.Utils.AgoDateTimeConvertor() } });

		/// <summary>
		/// Receives the email and picture claims from Google's ID token. The lower-case names match
		/// the claim keys, because System.Text.Json matches names case-sensitively by default.
		/// </summary>
		public class JwtIdToken
		{
			public string email { get; set; }
			public string picture { get; set; }
		}
	}
}
