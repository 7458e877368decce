using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Report pages, signed in as the seeded administrator.
	/// </summary>
	public class ReportsTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public ReportsTests(WebApplicationFactory<Program> factory) => _factory = factory;

		private async Task<HttpClient> SignedInClient()
		{
			var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
			await client.PostAsync("/User/Login", new FormUrlEncodedContent(new Dictionary<string, string> { ["Username"] = "admin", ["Password"] = "admin" }));
			return client;
		}

		[Fact]
		public async Task HomeListsTheReportsAndThePermissionsForm()
		{
			var page = await (await SignedInClient()).GetAsync("/Reporting");
			Assert.Equal(HttpStatusCode.OK, page.StatusCode);
			var html = await page.Content.ReadAsStringAsync();
			Assert.Contains("href=\"/Reporting/TechnicianStat\"", html);
			Assert.Contains("action=\"/Reporting/SavePermissions\"", html);
			Assert.Contains("<select name=\"Summary\">", html);
		}
	}
}
