using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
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
			int userId, categoryId;
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				userId = cn.ExecuteScalar<int>("SELECT TOP 1 UserID FROM hdUsers WHERE InstanceID=0 AND IsAdministrator=1");
				categoryId = cn.ExecuteScalar<int>("SELECT TOP 1 CategoryID FROM hdCategories WHERE InstanceID=0");
			}
			var ticketId = await TicketUtils.AddNewTicketAsync(userId, categoryId, "Subscribers", "Who follows this ticket", 0, 0, skipGettingKBSuggestions: true);

			TicketSubscribers.AddSubscriber(ticketId, userId);
			TicketSubscribers.AddMultiple(ticketId, [userId, userId]);
			Assert.Equal([userId], TicketSubscribers.GetTicketSubscribersIds(ticketId));

			TicketSubscribers.RemoveSubscriber(ticketId, userId);
			Assert.False(TicketSubscribers.IsUserSubscriber(ticketId, userId));
		}
	}
}
