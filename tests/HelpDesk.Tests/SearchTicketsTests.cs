using System.Net;
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Ticket search, signed in as the seeded administrator: text finds the ticket, a bare number opens it.
	/// </summary>
	public class SearchTicketsTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public SearchTicketsTests(WebApplicationFactory<Program> factory) => _factory = factory;

		[Fact]
		public async Task SearchFindsTheTicketByTextAndOpensItByNumber()
		{
			var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
			await client.PostAsync("/User/Login", new FormUrlEncodedContent(new Dictionary<string, string> { ["Username"] = "admin", ["Password"] = "admin" }));
			int userId, categoryId;
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				userId = cn.ExecuteScalar<int>("SELECT TOP 1 UserID FROM hdUsers WHERE InstanceID=0 AND IsAdministrator=1");
				categoryId = cn.ExecuteScalar<int>("SELECT TOP 1 CategoryID FROM hdCategories WHERE InstanceID=0");
			}
			var token = Guid.NewGuid().ToString("N");
			var ticketId = await TicketUtils.AddNewTicketAsync(userId, categoryId, "Monitor " + token, "It flickers", 0, 0, skipGettingKBSuggestions: true);

			Assert.Contains("name=\"q\"", await client.GetStringAsync("/Tickets/Search"));
			var found = await client.GetAsync("/Tickets/Search?q=" + token + "&btnSearch=1");
			Assert.Equal(HttpStatusCode.OK, found.StatusCode);
			var html = await found.Content.ReadAsStringAsync();
			Assert.Contains("Monitor " + token, html);
			Assert.Contains("Ticket/" + ticketId, html);

			var jump = await client.GetAsync("/Tickets/Search?q=" + ticketId);
			Assert.EndsWith("/Ticket/" + ticketId, jump.Headers.Location!.OriginalString);
		}
	}
}
