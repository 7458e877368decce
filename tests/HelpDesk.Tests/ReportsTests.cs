using System.Net;
using HelpDesk.BusinessLayer;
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
			var client = await _factory.AdminClient();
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

		[Fact]
		public async Task TechnicianStatsCountTheAssigneesTickets()
		{
			var client = await SignedInClient();
			var (userId, categoryId) = TestApp.AdminAndCategory();
			await TicketUtils.AddNewTicketAsync(userId, categoryId, "Mouse " + Guid.NewGuid(), "It lags", 0, 0, assigneeUserId: userId, skipGettingKBSuggestions: true);

			var page = await client.GetAsync("/Reporting/TechnicianStat");
			Assert.Equal(HttpStatusCode.OK, page.StatusCode);
			var html = await page.Content.ReadAsStringAsync();
			Assert.Contains("name=\"periodType\"", html);
			Assert.Matches("<tr><td>" + UserUtils.GetUserFullName(userId) + @"</td><td>\d+</td><td>[1-9]\d*</td>\s+<td>", html); //active tickets > 0
		}
	}
}
