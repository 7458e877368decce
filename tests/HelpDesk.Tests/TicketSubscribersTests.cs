using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// A ticket's subscribers (CC), against the database stand-in that .ci/run starts.
	/// </summary>
	public class TicketSubscribersTests : IClassFixture<WebApplicationFactory<Program>>
	{
		public TicketSubscribersTests(WebApplicationFactory<Program> factory) => factory.CreateClient();

		[Fact]
		public async Task SubscriberIsAddedOnceAndRemoved()
		{
			var (userId, categoryId) = TestApp.AdminAndCategory();
			var ticketId = await TicketUtils.AddNewTicketAsync(userId, categoryId, "Subscribers", "Who follows this ticket", 0, 0, skipGettingKBSuggestions: true);

			TicketSubscribers.AddSubscriber(ticketId, userId);
			TicketSubscribers.AddMultiple(ticketId, [userId, userId]);
			Assert.Equal([userId], TicketSubscribers.GetTicketSubscribersIds(ticketId));

			TicketSubscribers.RemoveSubscriber(ticketId, userId);
			Assert.False(TicketSubscribers.IsUserSubscriber(ticketId, userId));
		}
	}
}
