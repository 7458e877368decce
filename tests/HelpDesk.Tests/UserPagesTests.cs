/*
 * Exercises the user pages through an in-process server that one WebApplicationFactory hosts for
 * every test in the class. Each test makes a fresh Guid token and builds usernames, emails and
 * department names from it, so records from repeated or parallel runs never clash in the shared
 * store. Form posts first fetch the antiforgery token from the same page, then check the result by
 * reading the user back through UserUtils.
 */
using System.Net;
using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// The user pages (new user form, user card, edit form), signed in as the seeded administrator.
	/// </summary>
	public class UserPagesTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public UserPagesTests(WebApplicationFactory<Program> factory) => _factory = factory;

		/// <summary>
		/// Creates the user directly in the business layer rather than through the pages, with the
		/// welcome email turned off.
		/// </summary>
		private static UserInfo NewUser(string token) =>
			UserUtils.AddNewUserGetInfo("u" + token, "secret1", token + "@example.com", "Ann", "Lee", "", "", "", 0, sendWelcome: false);

		[Fact]
		public async Task NewUserFormCreatesTheUser()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			Assert.Contains("name=\"Username\"", await client.GetStringAsync("/User/New"));
			// The form sends no LastName, so only the required fields and FirstName are posted.
			var post = await client.PostAsync("/User/New", new FormUrlEncodedContent(new Dictionary<string, string>
			{
				["__RequestVerificationToken"] = await client.FormToken("/User/New"),
				["Username"] = "u" + token, ["Email"] = token + "@example.com", ["Password"] = "secret1", ["FirstName"] = "Ann", ["SendWelcomeEmail"] = "false"
			}));
			Assert.Equal(HttpStatusCode.Redirect, post.StatusCode);
			var user = UserUtils.GetUserInfoByEmail(token + "@example.com", 0);
			Assert.Equal(("u" + token, "Ann"), (user.Username, user.FirstName));
			// A successful create redirects to the new user's edit page, so the location must end
			// with the ID found by email.
			Assert.EndsWith("/User/Edit/" + user.UserID, post.Headers.Location!.OriginalString);
		}

		[Fact]
		public async Task UserCardShowsTheUser()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			var user = NewUser(token);
			var page = await client.GetAsync("/User/View/" + user.UserID);
			Assert.Equal(HttpStatusCode.OK, page.StatusCode);
			var html = await page.Content.ReadAsStringAsync();
			Assert.Contains(token + "@example.com", html);
			Assert.Contains("/User/Edit/" + user.UserID, html);
		}

		[Fact]
		public async Task EditFormChangesTheFirstName()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			var user = NewUser(token);
			Assert.Contains("name=\"FirstName\"", await client.GetStringAsync("/User/Edit/" + user.UserID));
			var post = await client.PostAsync("/User/Edit/" + user.UserID, new FormUrlEncodedContent(new Dictionary<string, string>
			{
				["__RequestVerificationToken"] = await client.FormToken("/User/Edit/" + user.UserID),
				["Username"] = user.Username, ["Email"] = user.Email, ["FirstName"] = "Beth", ["LastName"] = "Lee", ["role"] = "user", ["SendEmail"] = "true"
			}));
			Assert.Equal(HttpStatusCode.Redirect, post.StatusCode);
			var saved = UserUtils.GetUserInfoById(user.UserID);
			// Username and Email were posted unchanged, so the email must survive while the names
			// change.
			Assert.Equal(("Beth", "Lee", user.Email), (saved.FirstName, saved.LastName, saved.Email));
		}

		[Fact]
		public async Task EndUserSeesTheirOwnDepartmentPageButNotAnother()
		{
			var token = Guid.NewGuid().ToString("N");
			var own = UserUtils.GetOrCreateDepartmentByName(0, "Dept " + token)!.Value;
			var other = UserUtils.GetOrCreateDepartmentByName(0, "Other " + token)!.Value;
			var user = UserUtils.AddNewUserGetInfo("u" + token, "secret1", token + "@example.com", "Ann", "Lee", "", "", "", 0, sendWelcome: false, departmentID: own);
			// Settings.Get(0) is shared by every test, so the old value is kept and restored in
			// the finally block even if an assertion fails.
			var before = Settings.Get(0).SameCompanyUserPermission;
			Settings.Get(0).SameCompanyUserPermission = true;
			try
			{
				var client = await _factory.SignedInClient(user.Username, "secret1");
				Assert.Contains("Dept " + token, await client.GetStringAsync("/User/Department/" + own));
				// GetStringAsync throws on a non-success status, so the other department's page
				// must still load, just without that department's name.
				Assert.DoesNotContain("Other " + token, await client.GetStringAsync("/User/Department/" + other));
			}
			finally
			{
				Settings.Get(0).SameCompanyUserPermission = before;
			}
		}
	}
}
