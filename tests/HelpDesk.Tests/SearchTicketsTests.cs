/*
 * Searches tickets through the page as the admin. Free text lists the ticket with a link to it,
 * and a query that is a ticket number redirects to that ticket.
 */
using System.Net;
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
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			var ticketId = await TestApp.NewTicket("Monitor " + token);

			Assert.Contains("name=\"q\"", await client.GetStringAsync("/Tickets/Search"));
			// btnSearch=1 runs the search. The token is unique, so the result must be this ticket.
			var found = await client.GetAsync("/Tickets/Search?q=" + token + "&btnSearch=1");
			Assert.Equal(HttpStatusCode.OK, found.StatusCode);
			var html = await found.Content.ReadAsStringAsync();
			Assert.Contains("Monitor " + token, html);
			Assert.Contains("Ticket/" + ticketId, html);

			// Without btnSearch, a bare ticket id is answered with a redirect to that ticket
			// rather than a result list.
			var jump = await client.GetAsync("/Tickets/Search?q=" + ticketId);
			Assert.EndsWith("/Ticket/" + ticketId, jump.Headers.Location!.OriginalString);
		}
	}
}
