using System.Net;
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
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
			var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
			await client.PostAsync("/User/Login", new FormUrlEncodedContent(new Dictionary<string, string> { ["Username"] = "admin", ["Password"] = "admin" }));
			int userId, categoryId;
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				userId = cn.ExecuteScalar<int>("SELECT TOP 1 UserID FROM hdUsers WHERE InstanceID=0 AND IsAdministrator=1");
				categoryId = cn.ExecuteScalar<int>("SELECT TOP 1 CategoryID FROM hdCategories WHERE InstanceID=0");
			}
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
