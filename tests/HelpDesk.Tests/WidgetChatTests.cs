/*
 * Runs a guest chat end to end. A light widget form post creates the ticket and redirects to a
 * chat url carrying ticketId and widgetClientId, which the test parses. Two SignalR clients then
 * subscribe to the ticket, one with the real client id and one with a wrong one, and a
 * technician's comment must reach only the first. The visitor's posts are checked the same way:
 * the real id adds a comment as the submitter, while a wrong one adds nothing and gets redirected
 * to a fresh widget.
 */
using System.Net;
using System.Text.Json;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.WebUtilities;
using Xunit;
using static HelpDesk.Tests.TestApp;

namespace HelpDesk.Tests
{
	/// <summary>
	/// The live-chat widget: a visitor's chat started from the light form, the technician's reply pushed over the hub to the
	/// visitor's widget token, and the visitor's replies back to the ticket.
	/// </summary>
	public class WidgetChatTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public WidgetChatTests(WebApplicationFactory<Program> factory) => _factory = factory;

		/// <summary>
		/// Builds a hub client that runs in memory through the test server's handler; long polling
		/// needs nothing but the plain HTTP requests that handler sends.
		/// </summary>
		async Task<(HubConnection Hub, Task<string> Reply)> Subscribe(int ticketId, string widgetClientId)
		{
			var reply = new TaskCompletionSource<string>();
			var hub = new HubConnectionBuilder().WithUrl(new Uri(_factory.Server.BaseAddress, "hdHub"), o =>
			{
				o.HttpMessageHandlerFactory = _ => _factory.Server.CreateHandler();
				o.Transports = HttpTransportType.LongPolling;
			}).Build();
			// The first newComment event completes the task with its Body; TrySetResult ignores
			// any later ones.
			hub.On<JsonElement>("newComment", c => reply.TrySetResult(c.GetProperty("Body").GetString()));
			await hub.StartAsync();
			await hub.InvokeAsync("SubscribeTicket", ticketId, widgetClientId, false);
			return (hub, reply.Task);
		}

		[Fact]
		public async Task VisitorsChatGoesBothWaysAndOnlyToItsToken()
		{
			var visitor = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
			var settings = Settings.Get(0);
			var guests = settings.AllowGuestSubmission;
			// The instance's settings are shared in memory, so guest submission is switched on
			// here and put back in finally for the other tests.
			settings.AllowGuestSubmission = true;
			try
			{
				var token = Guid.NewGuid().ToString("N");
				var post = await visitor.PostAsync("/Tickets/New", Form(("LightWidget", true), ("Origin", "LiveChat"), ("YourEmail", token + "@example.test"),
					("CategoryID", TestApp.AdminAndCategory().CategoryId), ("Subject", "Chat " + token), ("Body", "Hello")));
				var chatUrl = post.Headers.Location!.OriginalString;
				// The substring from '?' is the query part, which ParseQuery accepts with its
				// leading question mark.
				var query = QueryHelpers.ParseQuery(chatUrl.Substring(chatUrl.IndexOf('?')));
				var (ticketId, clientId) = (int.Parse(query["ticketId"]!), query["widgetClientId"].ToString());
				Assert.Contains("Chat " + token, await visitor.GetStringAsync(chatUrl));

				var (hub, reply) = await Subscribe(ticketId, clientId);
				var (stranger, strangersReply) = await Subscribe(ticketId, "not-the-token");
				await using (hub)
				await using (stranger)
				{
					await (await _factory.AdminClient()).PostAsync("/Ticket/AddComment", Form(("ticketId", ticketId), ("tbNewComment", "Restart it " + token)));
					Assert.Contains("Restart it " + token, await reply.WaitAsync(TimeSpan.FromSeconds(10)));
					// Gives a misrouted message half a second to arrive before checking that the
					// stranger got none.
					await Task.Delay(500);
					Assert.False(strangersReply.IsCompleted);
				}

				await visitor.PostAsync("/Widget/WidgetChatComment", Form(("comment", "Done " + token), ("widgetClientId", clientId), ("ticketId", ticketId)));
				await visitor.PostAsync("/Widget/WidgetChatComment", Form(("comment", "Forged " + token), ("widgetClientId", "not-the-token"), ("ticketId", ticketId)));
				var submitterId = TicketUtils.GetTicketBasicInfo(ticketId).UserID;
				var comments = TicketCommentsModel.GetComments(ticketId, true);
				Assert.Contains(comments, c => c.Body.Contains("Done " + token) && c.UserID == submitterId);
				Assert.DoesNotContain(comments, c => c.Body.Contains("Forged"));
				Assert.Contains("Restart it " + token, await visitor.GetStringAsync(chatUrl));
				// A wrong widget id on the chat page redirects to a new widget with the current
				// chat reset.
				Assert.EndsWith("NewWidget?resetCurrentChat=true", (await visitor.GetAsync($"/Widget/WidgetChat?ticketId={ticketId}&widgetClientId=not-the-token")).Headers.Location!.OriginalString);
			}
			finally
			{
				settings.AllowGuestSubmission = guests;
			}
		}
	}
}
