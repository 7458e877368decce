using System.Net;
using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// The ticket page and a reply posted from it, signed in as the seeded administrator.
	/// </summary>
	public class ViewTicketTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public ViewTicketTests(WebApplicationFactory<Program> factory) => _factory = factory;

		[Fact]
		public async Task ReplyPostedFromTheTicketPageShowsOnIt()
		{
			var client = await _factory.AdminClient();
			var (userId, categoryId) = TestApp.AdminAndCategory();
			var token = Guid.NewGuid().ToString("N");
			var ticketId = await TicketUtils.AddNewTicketAsync(userId, categoryId, "Scanner " + token, "It jams", 0, 0, skipGettingKBSuggestions: true);

			var page = await client.GetAsync("/Ticket/" + ticketId);
			Assert.Equal(HttpStatusCode.OK, page.StatusCode);
			var html = await page.Content.ReadAsStringAsync();
			Assert.Contains("Scanner " + token, html);
			Assert.Contains("name=\"tbNewComment\"", html);

			var reply = await client.PostAsync("/Ticket/AddComment", new FormUrlEncodedContent(new Dictionary<string, string> { ["ticketId"] = ticketId.ToString(), ["tbNewComment"] = "Reply " + token }));
			Assert.Equal(HttpStatusCode.Redirect, reply.StatusCode);
			Assert.Contains("Reply " + token, await client.GetStringAsync("/Ticket/" + ticketId));
		}
	}
}
