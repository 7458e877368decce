/*
 * Exercises accounts through the full application host: registration, password reset, auto-login
 * links, an administrator's actions on other users, two-factor setup and the plan's technician
 * limit. Tests change instance 0's shared settings through _settings and put them back in finally
 * blocks. Mailed links are read back with TestApp.SentMail and cut down by Link and PathOf so the
 * test client can follow them. Clients made here do not follow redirects, so the tests assert on
 * status codes and Location headers.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.AspNetCore.Mvc.Testing;
using OtpNet;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Accounts through the real Startup: self-registration, lost password, auto-login links, the admin's actions on users and the
	/// technician allowance of the instance's plan. The mail they send goes to the SMTP stand-in that .ci/run starts.
	/// </summary>
	public class UserAccountTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;
		private readonly Settings.InstanceSettings _settings;

		public UserAccountTests(WebApplicationFactory<Program> factory)
		{
			_factory = factory;
			_ = factory.Services; //the host, with its connection string, starts before the settings are read
			_settings = Settings.Get(0);
			TestApp.UseMailStandIns();
		}

		/// <summary>
		/// With redirects not followed, tests can read each redirect's Location header themselves.
		/// </summary>
		private HttpClient AnonymousClient() => _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

		/// <summary>
		/// Builds "u" plus the first 12 hex digits of a GUID, for example "u3f9a1c2b7d4e", 13
		/// characters that other tests will not reuse.
		/// </summary>
		private static string NewName() => "u" + Guid.NewGuid().ToString("N")[..12];

		private static UserInfo NewUser(string name) =>
			UserUtils.AddNewUserGetInfo(name, "Secret123", name + "@example.com", "Ann", "Lee", "", "", "", 0, sendWelcome: false);

		/// <summary>
		/// Takes the first single-quoted href that starts with http and HTML-decodes it, so
		/// &amp;amp; between query parameters becomes &amp;.
		/// </summary>
		private static string Link(string mailHtml) => WebUtility.HtmlDecode(Regex.Match(mailHtml, "href='(http[^']+)'").Groups[1].Value);

		private static string PathOf(string url) => new Uri(url).PathAndQuery;

		[Fact]
		public async Task RegistrationIsEnabledByTheLinkOfTheVerificationMail()
		{
			_settings.AllowUserRegistration = true;
			try
			{
				var client = AnonymousClient();
				var name = NewName();
				// Each attempt fetches a fresh antiforgery token from the form page before
				// posting.
				async Task<string> Register(string username) => await (await client.PostAsync("/User/Register", new FormUrlEncodedContent(new Dictionary<string, string>
				{
					["__RequestVerificationToken"] = await client.FormToken("/User/Register"),
					["Username"] = username, ["Email"] = name + "@example.com", ["Password"] = "Secret123", ["PasswordConfirm"] = "Secret123"
				}))).Content.ReadAsStringAsync();

				Assert.Contains("Username admin already exists", await Register("admin"));
				// A successful registration answers with a page that names the address the
				// verification mail went to.
				Assert.Contains(name + "@example.com", await Register(name));
				var user = UserUtils.GetUserInfoByUsername(name, 0);
				// The new account stays disabled until the mailed link is opened.
				Assert.True(user.Disabled);
				Assert.Equal("false", await client.GetStringAsync("/User/CheckUserNameAvailability?Username=" + name));

				var mail = Assert.Single(await TestApp.SentMail(m => m.Headers["X-RcptTo"] == name + "@example.com"));
				Assert.Equal(user.Email, mail.To.Mailboxes.Single().Address);
				var link = PathOf(Link(mail.HtmlBody));
				// The link with its four-hex-digit date changed, for example date=1a2b to
				// date=0000, must not enable the account.
				await client.GetAsync(Regex.Replace(link, "date=[0-9a-f]{4}", "date=0000"));
				Assert.True(UserUtils.GetUserInfoById(user.UserID).Disabled);
				// The untouched link enables the account and redirects to the sign-in page.
				Assert.EndsWith("/User/Login", (await client.GetAsync(link)).Headers.Location!.OriginalString);
				Assert.False(UserUtils.GetUserInfoById(user.UserID).Disabled);
			}
			finally
			{
				_settings.AllowUserRegistration = false;
			}
		}

		[Fact]
		public async Task LostPasswordMailSignsInToSetANewPassword()
		{
			var user = NewUser(NewName());
			var client = AnonymousClient();
			var sent = await client.PostAsync("/User/LostPassword", new FormUrlEncodedContent(new Dictionary<string, string>
			{
				["__RequestVerificationToken"] = await client.FormToken("/User/LostPassword"), ["Email"] = user.Email
			}));
			Assert.Equal(HttpStatusCode.OK, sent.StatusCode);

			var link = PathOf(Link(Assert.Single(await TestApp.SentMail(m => m.Headers["X-RcptTo"] == user.Email)).HtmlBody));
			// Opening the mailed link redirects to the profile with the reset hash in the query.
			var profile = (await client.GetAsync(link)).Headers.Location!.OriginalString;
			Assert.StartsWith("/User/Profile?psw=1&resetHash=", profile);
			// An unknown reset hash gets a page saying the link has expired.
			Assert.Contains("expired", await client.GetStringAsync("/User/Profile?resetHash=0123"));

			// The password change reuses the reset hash taken from the redirect, and the form
			// token from that same profile page.
			var change = await client.PostAsync("/User/ChangePassword", new FormUrlEncodedContent(new Dictionary<string, string>
			{
				["__RequestVerificationToken"] = await client.FormToken(profile), ["id"] = user.UserID.ToString(),
				["resetHash"] = profile.Split("resetHash=")[1], ["Password"] = "NewSecret456", ["PasswordConfirm"] = "NewSecret456"
			}));
			Assert.Equal(HttpStatusCode.Redirect, change.StatusCode);
			// Signing in with the new password and opening the profile proves the change took
			// effect.
			var signedIn = await _factory.SignedInClient(user.Username, "NewSecret456");
			Assert.Equal(HttpStatusCode.OK, (await signedIn.GetAsync("/User/Profile")).StatusCode);
		}

		[Fact]
		public async Task LostPasswordMailLinksToTheHelpDeskUrlOfTheSettings()
		{
			var user = NewUser(NewName());
			var client = AnonymousClient();
			var appUrl = _settings.AppURL;
			_settings.AppURL = "http://helpdesk.test/";
			try
			{
				await client.PostAsync("/User/LostPassword", new FormUrlEncodedContent(new Dictionary<string, string>
				{
					["__RequestVerificationToken"] = await client.FormToken("/User/LostPassword"), ["Email"] = user.Email
				}));
			}
			finally
			{
				_settings.AppURL = appUrl;
			}
			// The mail was sent while the test AppURL was set, so its link must start with that
			// URL even though the setting is already restored.
			Assert.StartsWith("http://helpdesk.test/User/AutoLogin?", Link(Assert.Single(await TestApp.SentMail(m => m.Headers["X-RcptTo"] == user.Email)).HtmlBody));
		}

		[Fact]
		public async Task AutoLoginLinkSignsInAndCreatesAnUnknownUser()
		{
			var name = NewName();
			var client = AnonymousClient();
			// The extra FirstName and CompanyName parameters become the new user's details when
			// the link creates the account.
			var link = VariousUtils.GetAutoLoginUrl("", name, name + "@example.com", 0) + "&FirstName=Kim&CompanyName=" + name;

			// Inserting a 0 after "userHash=" spoils the hash; the page rejects the link and no
			// user is created.
			Assert.Contains("WRONG EMAIL OR HASH", await client.GetStringAsync(link.Replace("userHash=", "userHash=0")));
			Assert.Null(UserUtils.GetUserInfoByUsername(name, 0));

			// The older .aspx path redirects to the same link on the current route.
			Assert.Equal(link, (await client.GetAsync(link.Replace("/User/AutoLogin", "/AutoLogin.aspx"))).Headers.Location!.OriginalString);
			Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync(link)).StatusCode);
			var user = UserUtils.GetUserInfoByUsername(name, 0);
			Assert.Equal(("Kim", name), (user.FirstName, user.CompanyName));
			Assert.Contains($"value=\"{name}\"", await client.GetStringAsync("/User/Profile"));
		}

		[Fact]
		public async Task AdminDisablesEnablesMergesDeletesAndImpersonatesUsers()
		{
			var admin = await _factory.AdminClient();
			var (ann, bob) = (NewUser(NewName()), NewUser(NewName()));
			var ticketId = await TestApp.NewTicket("Merged", bob.UserID);
			// Post fetches a token from the user's edit page and always sends ann as
			// mergeWithUserId, which the Merge post uses as the user to merge into.
			async Task<HttpResponseMessage> Post(string url, int id) => await admin.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string>
			{
				["__RequestVerificationToken"] = await admin.FormToken("/User/Edit/" + id), ["id"] = id.ToString(), ["mergeWithUserId"] = ann.UserID.ToString()
			}));

			await Post("/User/Disable", ann.UserID);
			// A disabled user signs in but is redirected away from the profile instead of getting
			// it.
			Assert.Equal(HttpStatusCode.Redirect, (await (await _factory.SignedInClient(ann.Username, "Secret123")).GetAsync("/User/Profile")).StatusCode);
			await Post("/User/Enable", ann.UserID);
			Assert.Equal(HttpStatusCode.OK, (await (await _factory.SignedInClient(ann.Username, "Secret123")).GetAsync("/User/Profile")).StatusCode);

			await admin.GetAsync("/User/Impersonate/" + ann.UserID);
			Assert.Contains($"value=\"{ann.Username}\"", await admin.GetStringAsync("/User/Profile"));
			await admin.GetAsync("/User/StopImpersonation");
			Assert.Contains("value=\"admin\"", await admin.GetStringAsync("/User/Profile"));

			// Merging bob into ann deletes bob, moves bob's ticket to ann and keeps bob's address
			// as one of ann's secondary emails.
			await Post("/User/Merge", bob.UserID);
			Assert.Null(UserUtils.GetUserInfoById(bob.UserID));
			Assert.Equal(ann.UserID, TestApp.Sql<int>("SELECT UserID FROM hdIssues WHERE IssueID=@ticketId", new { ticketId }));
			Assert.Contains(bob.Email, UserUtils.GetSecondaryEmails(ann.UserID));

			await Post("/User/Delete", ann.UserID);
			Assert.Null(UserUtils.GetUserInfoById(ann.UserID));
		}

		[Fact]
		public async Task ImpersonatingAUserMadeAfterTheAdminSignedInKeepsTheAdminSignedIn()
		{
			var admin = await _factory.AdminClient();
			await Task.Delay(2000); //the sign-in cookie keeps whole seconds
			var ann = NewUser(NewName());

			await admin.GetAsync("/User/Impersonate/" + ann.UserID);
			Assert.Contains($"value=\"{ann.Username}\"", await admin.GetStringAsync("/User/Profile"));
			await admin.GetAsync("/User/StopImpersonation");
			Assert.Contains("value=\"admin\"", await admin.GetStringAsync("/User/Profile"));
		}

		[Fact]
		public async Task ProfileSetsUpTwoFactorWithTheShownKeyAndDisablesIt()
		{
			var user = NewUser(NewName());
			var client = await _factory.SignedInClient(user.Username, "Secret123");
			Assert.Contains("action=\"/User/EnableTwoFactorAuth\"", await client.GetStringAsync("/User/Profile"));
			// The manual-entry key is Base32; the code is computed from it the way an
			// authenticator app would.
			var key = JsonDocument.Parse(await client.GetStringAsync("/User/GetTwoFactorAuthSetupCode")).RootElement.GetProperty("ManualEntryKey").GetString();
			var code = new Totp(Base32Encoding.ToBytes(key)).ComputeTotp();
			async Task<string> Post(string action, string authCode) => await client.GetStringAsync((await client.PostAsync("/User/" + action,
				TestApp.Form(("userId", user.UserID), ("username", user.Username), ("authCode", authCode)))).Headers.Location!.OriginalString);

			// The wrong code is chosen to differ from the valid one, even in the rare case where
			// the valid code is 000000.
			Assert.Contains("The auth code is incorrect", await Post("EnableTwoFactorAuth", code == "000000" ? "111111" : "000000"));
			Assert.Contains("action=\"/User/DisableTwoFactorAuth\"", await Post("EnableTwoFactorAuth", code));
			Assert.True(UserUtils.GetUserInfoById(user.UserID).TwoFactorAuthEnabled);
			// Disabling takes the same current code, so the test finishes within one code period.
			Assert.Contains("action=\"/User/EnableTwoFactorAuth\"", await Post("DisableTwoFactorAuth", code));
			Assert.False(UserUtils.GetUserInfoById(user.UserID).TwoFactorAuthEnabled);
		}

		[Fact]
		public async Task CategoryMakesTechsUpToThePlansAllowance()
		{
			var admin = await _factory.AdminClient();
			var (_, categoryId) = TestApp.AdminAndCategory();
			Instance.PlanInfo.InvalidateCache(0);
			var plan = Instance.PlanInfo.Get(0);
			// Makes one more user than the plan has room for. For example, with MaxTechsAllowed 5
			// and CurrentTechCount 3 it creates 3 users: two fit and the third is refused.
			var users = Enumerable.Range(0, Math.Max(0, plan.MaxTechsAllowed - plan.CurrentTechCount) + 1).Select(_ => NewUser(NewName())).ToList();
			Assert.True(users.Count > 1, "the plan leaves no room for a tech");
			try
			{
				foreach (var u in users)
					await admin.GetAsync($"/Admin/AddCategoryPermission?id={categoryId}&userId={u.UserID}");

				Assert.All(users.SkipLast(1), u => Assert.True(TicketCategories.IsTechInCategory(u.UserID, categoryId)));
				Assert.False(TicketCategories.IsTechInCategory(users[^1].UserID, categoryId));
				// The count rises to the allowance, or stays where it was if it already exceeded
				// it.
				Assert.Equal(Math.Max(plan.MaxTechsAllowed, plan.CurrentTechCount), Instance.PlanInfo.Get(0).CurrentTechCount);
			}
			finally
			{
				foreach (var u in users)
					TicketCategories.DelCategoryPermission(u.UserID, categoryId, 0);
				// The cache is cleared again so later reads see the count without these
				// permissions.
				Instance.PlanInfo.InvalidateCache(0);
			}
		}
	}
}
