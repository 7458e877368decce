/*
 * Each test keys its tickets, categories, replies and tags by a fresh GUID, so tests sharing one
 * factory and one database see only their own rows. Tickets are created directly through the
 * TestApp helpers, while the actions under test go through HTTP posts from an administrator
 * client. Results are read back through business-layer calls or raw SQL. Bulk actions finish after
 * the response, so the Eventually helper polls until the expected state shows up.
 */
using System.Net;
using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using static HelpDesk.Tests.TestApp;

namespace HelpDesk.Tests
{
	/// <summary>
	/// The ticket list, signed in as the seeded administrator: bulk actions, filters kept in cookies with the "more" rows,
	/// and a ticket created on behalf of a user as a sub-ticket with an attachment.
	/// </summary>
	public class TicketListTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		/// <summary>
		/// xUnit builds the factory once for the class, so every test here hits the same app and
		/// database.
		/// </summary>
		public TicketListTests(WebApplicationFactory<Program> factory) => _factory = factory;

		/// <summary>
		/// Reads up to 50 times, 100 ms apart (about 5 s), until done holds, then returns one more
		/// fresh read, which the caller asserts on even if the wait ran out.
		/// </summary>
		static async Task<T> Eventually<T>(Func<T> read, Func<T, bool> done)
		{
			//the bulk actions run on after the request has answered
			for (var i = 0; i < 50 && !done(read()); i++) await Task.Delay(100);
			return read();
		}

		[Fact]
		public async Task BulkActionsChangeTheCheckedTicketsOrTheWholeFilteredListAndNothingElse()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			var ids = new[] { await NewTicket("A " + token), await NewTicket("B " + token), await NewTicket("C " + token) };
			// Checkbox fields are named cbDel plus the ticket id; only A and B are checked, and C
			// is left out as the control.
			var (a, b) = ("cbDel" + ids[0], "cbDel" + ids[1]);
			int[] Priorities() => ids.Select(id => TicketUtils.GetTicketBasicInfo(id).Priority).ToArray();
			// Counts only comments carrying this run's reply text, so other comments on a ticket
			// don't count.
			int[] Replies() => ids.Select(id => Sql<int>("SELECT COUNT(*) FROM hdComments WHERE IssueID=@id AND Body LIKE @body", new { id, body = "%Reply " + token + "%" })).ToArray();

			// A takeover with no boxes checked must change nothing; the last assertion, that no
			// ticket has an assignee, rests on this.
			await client.PostAsync("/Tickets/BulkAction", Form(("actionName", "takeover")));
			await client.PostAsync("/Tickets/BulkAction", Form(("actionName", "priority"), ("ddlPriority", "2"), (a, "1"), (b, "1")));
			await client.PostAsync("/Tickets/BulkAction", Form(("actionName", "reply"), ("reply", "Reply " + token), (a, "1"), (b, "1")));
			await client.PostAsync("/Tickets/BulkAction", Form(("actionName", "tagadd"), ("Tags", "tag" + token), (a, "1"), (b, "1")));
			// Waits for one reply each on A and B; C's 0 shows the bulk action reached only
			// checked tickets.
			Assert.Equal(new[] { 1, 1, 0 }, await Eventually(Replies, r => r.Sum() >= 2));
			Assert.Equal(new[] { 2, 2, 0 }, await Eventually(Priorities, p => p.Sum() >= 4));

			//the whole list of a filter, here the tag the two tickets now have
			var tagId = Sql<int>("SELECT TagID FROM hdTags WHERE Name=@name", new { name = "tag" + token });
			// With actionName on GetMore, priority -1 goes to every ticket matching mode and
			// tagId, with no checkboxes posted; C lacks the tag and keeps 0.
			await client.PostAsync($"/Tickets/GetMore?mode=ShowAll&tagId={tagId}&sortBy=0&actionName=priority", Form(("ddlPriority", "-1")));
			// A sum of -2 or less means both A and B went from 2 to -1.
			Assert.Equal(new[] { -1, -1, 0 }, await Eventually(Priorities, p => p.Sum() <= -2));
			Assert.All(ids, id => Assert.Null(TicketUtils.GetTicketBasicInfo(id).AssignedToUserID));
		}

		[Fact]
		public async Task NewTabListsTheUnansweredTickets()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			// A category of its own limits the New tab to these two tickets.
			var categoryId = TicketCategories.CreateCategory("New " + token, 0);
			var ids = new[] { await NewTicket("Waiting " + token, categoryId: categoryId), await NewTicket("Answered " + token, categoryId: categoryId) };
			// Taking over and commenting as the technician answers the second ticket, which must
			// then drop out of New.
			await client.PostAsync("/Ticket/TakeOver", Form(("ticketId", ids[1])));
			await client.PostAsync("/Ticket/AddComment", Form(("ticketId", ids[1]), ("tbNewComment", "Done " + token)));

			var list = await client.GetStringAsync($"/Tickets?mode=New&categoryId={categoryId}");
			// Rows carry ticketRow plus the ticket id, the marker every list assertion here relies
			// on.
			Assert.Contains("ticketRow" + ids[0], list);
			Assert.DoesNotContain("ticketRow" + ids[1], list);
		}

		[Fact]
		public async Task BulkTagAddKeepsTheTicketsOtherTags()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			var id = await NewTicket("Tagged " + token);
			// The old tag is put on directly, so only the bulk tagadd goes through HTTP.
			await TagUtils.TagTicket(0, "old" + token, id, 0);

			await client.PostAsync("/Tickets/BulkAction", Form(("actionName", "tagadd"), ("Tags", "new" + token), ("cbDel" + id, "1")));
			// Names are sorted so the assertion doesn't depend on the order tags come back in;
			// polling stops once both are there.
			var tags = await Eventually(() => TagUtils.GetTicketTags(id).Select(t => t.Name).Order().ToArray(), t => t.Length >= 2);
			Assert.Equal(new[] { "new" + token, "old" + token }, tags);
		}

		[Fact]
		public async Task FiltersAreKeptInCookiesAndMoreRowsFollowTheShownOnes()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			var categoryId = TicketCategories.CreateCategory("List " + token, 0);
			var ids = new[] { await NewTicket("First " + token, categoryId: categoryId), await NewTicket("Second " + token, categoryId: categoryId), await NewTicket("Third " + token, categoryId: categoryId) };
			// This ticket is in the first category, outside the filter, so it shows whether the
			// filter is applied.
			var other = await NewTicket("Other " + token);

			var filtered = await client.GetStringAsync($"/Tickets?mode=ShowAll&categoryId={categoryId}");
			Assert.Contains("ticketRow" + ids[0], filtered);
			Assert.DoesNotContain("ticketRow" + other, filtered);
			// A bare /Tickets with no query must reuse the category filter, which reaches it only
			// through the cookie the previous request left on the client.
			var again = await client.GetStringAsync("/Tickets");
			Assert.Contains("ticketRow" + ids[2], again);
			Assert.DoesNotContain("ticketRow" + other, again);

			// numTicketsShown=2 skips the first and second tickets, the rows already shown under
			// sortBy=1, so only the third comes back, and HasMoreTickets is false because nothing
			// follows it.
			var more = await client.GetAsync($"/Tickets/GetMore?mode=ShowAll&categoryId={categoryId}&sortBy=1&numTicketsShown=2");
			var rows = await more.Content.ReadAsStringAsync();
			Assert.Contains("ticketRow" + ids[2], rows);
			Assert.DoesNotContain("ticketRow" + ids[1], rows);
			Assert.Equal("false", more.Headers.GetValues("HasMoreTickets").Single());

			// resetFilter drops the saved category, so the ticket from the other category is
			// listed again.
			var reset = await client.GetStringAsync("/Tickets?resetFilter=true&filterPressed=true");
			Assert.Contains("ticketRow" + other, reset);
		}

		[Fact]
		public async Task TicketOnBehalfOfAUserBecomesTheSubTicketWithItsAttachment()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			var categoryId = TestApp.AdminAndCategory().CategoryId;
			var parent = await NewTicket("Parent " + token);
			var userId = UserUtils.AddNewUser("u" + token, "pass1234", token + "@example.test", "Una", "User", "", "", "", 0, false);

			var key = Guid.NewGuid().ToString("N");
			var upload = new MultipartFormDataContent { { new ByteArrayContent("log line"u8.ToArray()), "file0", "error.log" } };
			// The file is stored under a random key first; posting the same key as uploadKey with
			// the form attaches it to the new ticket.
			Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/File/FileUpload?key=" + key, upload)).StatusCode);

			var post = await client.PostAsync("/Tickets/New", Form(("CategoryID", categoryId.ToString()), ("Subject", "Child " + token), ("Body", "Part of the parent"),
				("OnBehalf", "true"), ("OnBehalfUserId", userId.ToString()), ("ParentTicketId", parent.ToString()), ("uploadKey", key)));
			// A successful post redirects, and the new ticket's id is the last segment of the
			// Location path.
			Assert.Equal(HttpStatusCode.Redirect, post.StatusCode);
			var child = int.Parse(post.Headers.Location!.OriginalString.Split('/').Last());

			// The on-behalf user, not the signed-in administrator, becomes the submitter.
			Assert.Equal(userId, TicketUtils.GetTicketBasicInfo(child).UserID);
			Assert.Equal("error.log", Sql<string>("SELECT FileName FROM hdFileAttachments WHERE IssueID=@child", new { child }));
			// ParentTicketId makes the child show up among the parent's sub-tickets.
			Assert.Contains("ticketRow" + child, await client.GetStringAsync("/Tickets/GetSubtickets?ticketId=" + parent));
		}
	}
}
