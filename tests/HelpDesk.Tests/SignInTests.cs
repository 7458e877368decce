/*
 * Signs in through the login form with clients that don't follow redirects, so each 302 is
 * asserted as it comes. The admin/admin account must exist in the database.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Sign-in and the ticket list through the real Startup, against the database stand-in that .ci/run starts
	/// (the seeded administrator is admin/admin).
	/// </summary>
	public class SignInTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public SignInTests(WebApplicationFactory<Program> factory) => _factory = factory;

		/// <summary>
		/// Each call gives a new client, so no session cookie carries over between tests.
		/// </summary>
		private HttpClient NewClient() => _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

		[Fact]
		public async Task AdministratorSignsInSeesTheTicketListAndSignsOut()
		{
			var client = NewClient();
			// Before sign-in, the ticket list answers with a redirect.
			Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Tickets")).StatusCode);

			var login = await client.LogIn("admin", "admin");
			Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);

			var list = await client.GetAsync("/Tickets");
			Assert.Equal(HttpStatusCode.OK, list.StatusCode);
			Assert.Contains("id=\"noTicketsMessage\"", await list.Content.ReadAsStringAsync()); //the grid, empty or not

			// Logout redirects to /User/Login, and after it /Tickets redirects again, which shows
			// the session is gone.
			Assert.Equal("/User/Login", (await client.GetAsync("/User/Logout")).Headers.Location?.OriginalString);
			Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Tickets")).StatusCode);
		}

		[Fact]
		public async Task WrongPasswordShowsTheLoginPageAgain()
		{
			var response = await NewClient().LogIn("admin", "wrong");
			// A failed sign-in answers 200 with the form, not a redirect.
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			Assert.Contains("name=\"Password\"", await response.Content.ReadAsStringAsync());
		}
	}
}
