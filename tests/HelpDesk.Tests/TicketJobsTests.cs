/*
 * Drives the ticket page's actions over HTTP as the seeded administrator. Each test makes its own
 * tickets with TestApp.NewTicket and checks the results in the responses or through business-layer
 * reads. Steps inside a test depend on their order, since each starts from the state the previous
 * post left. The status ids asserted here are 2 after reopen or unmerge, 3 after closing or
 * undelete, and -1 after delete.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using static HelpDesk.Tests.TestApp;

namespace HelpDesk.Tests
{
	/// <summary>
	/// The jobs of one ticket as the ticket page posts them (toolbar, sidebar, replies, relations, subscribers, print and
	/// share), signed in as the seeded administrator.
	/// </summary>
	public class TicketJobsTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public TicketJobsTests(WebApplicationFactory<Program> factory) => _factory = factory;

		/// <summary>
		/// Reads the ticket's current status id straight from the business layer, without going
		/// through the page.
		/// </summary>
		static int Status(int ticketId) => TicketUtils.GetTicketBasicInfo(ticketId).StatusID;

		[Fact]
		public async Task ToolbarAndSidebarChangeStatusAssigneeAndDueDateCalendar()
		{
			var client = await _factory.AdminClient();
			var (adminId, _) = TestApp.AdminAndCategory();
			var id = await NewTicket("Toolbar " + Guid.NewGuid().ToString("N"));

			// Closing to status 3 answers with markup that offers Reopen, which the next post then
			// uses.
			Assert.Contains("Reopen", await (await client.PostAsync("/Ticket/ChangeStatus", Form(("ticketId", id), ("newStatusId", 3)))).Content.ReadAsStringAsync());
			await client.PostAsync("/Ticket/Reopen", Form(("ticketId", id)));
			Assert.Equal(2, Status(id));
			await client.PostAsync("/Ticket/TakeOver", Form(("ticketId", id)));
			Assert.Equal(adminId, TicketUtils.GetTicketAssigneeId(id));
			await client.PostAsync("/Ticket/RemoveAssignee", Form(("ticketId", id)));
			Assert.Null(TicketUtils.GetTicketAssigneeId(id));
			await client.PostAsync("/Ticket/DeleteTicket", Form(("ticketId", id)));
			// A deleted ticket reads as status -1. Undelete brings it back to 3, the status it had
			// before the delete.
			Assert.Equal(-1, Status(id));
			await client.PostAsync("/Ticket/Undelete", Form(("ticketId", id)));
			Assert.Equal(3, Status(id));

			//a trial-gated action answers with the trial page, which opens
			Assert.Contains("User/Trial", await (await client.PostAsync("/Ticket/ChangePriority", Form(("ticketId", id), ("priorityId", 2)))).Content.ReadAsStringAsync());
			// Priority stays 0 because the gated change was not applied.
			Assert.Equal(0, TicketUtils.GetTicketBasicInfo(id).Priority);
			Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/User/Trial")).StatusCode);

			//the sidebar's calendar link gives the ticket's due date
			await TicketUtils.ChangeTicketDueDate(id, adminId, new DateTime(2030, 5, 6, 7, 8, 0), 0);
			// The href is taken from the ticket page and HTML-decoded before the request, since
			// the markup encodes & as &amp;.
			var link = Regex.Match(await client.GetStringAsync("/Ticket/" + id), "href=\"(/Ticket/DueDateCal[^\"]+)\"").Groups[1].Value;
			var ics = await client.GetStringAsync(WebUtility.HtmlDecode(link));
			// Only the date part 20300506 is checked; the time after T is left open.
			Assert.Contains("DTSTART:20300506T", ics);
			Assert.Contains($"UID:{id}@", ics);
		}

		[Fact]
		public async Task TicketsAreLinkedMergedUnmergedAndNested()
		{
			var client = await _factory.AdminClient();
			var (a, b, c) = (await NewTicket("Primary"), await NewTicket("Linked"), await NewTicket("Merged"));

			await client.PostAsync("/Ticket/Link", Form(("duplicateId", b), ("primaryId", a)));
			await client.PostAsync("/Ticket/AddSubTicket", Form(("parentId", a), ("childId", b)));
			var page = await client.GetStringAsync("/Ticket/" + a);
			// Ticket b appears twice on a's page: once as a linked duplicate and once as a
			// sub-ticket.
			Assert.Equal(2, Regex.Matches(page, $"#{b} Linked").Count);

			await client.PostAsync("/Ticket/Merge", Form(("duplicateId", c), ("primaryId", a)));
			// Opening the merged ticket c redirects to its primary ticket a.
			Assert.Equal("/Ticket/" + a, (await client.GetAsync("/Ticket/" + c)).Headers.Location?.OriginalString);
			await client.GetAsync("/Ticket/Unmerge/" + a);
			// After the unmerge, c is an open ticket again with status 2, so CloseDuplicate below
			// can move it to 3.
			Assert.Equal(2, Status(c));

			await client.PostAsync("/Ticket/CloseDuplicate", Form(("duplicateId", c), ("primaryId", a)));
			Assert.Equal(3, Status(c));
			await client.PostAsync("/Ticket/DeleteSubTicket", Form(("ticketId", a), ("linkedTicketId", b)));
			Assert.Empty(TicketUtils.GetSubTickets(a, TicketUtils.SubticketType.Child));
		}

		[Fact]
		public async Task SubscribersAreAddedByEmailAndLeaveByTheUnsubscribeLink()
		{
			var client = await _factory.AdminClient();
			var (adminId, _) = TestApp.AdminAndCategory();
			var id = await NewTicket("Subscribers page");
			var email = Guid.NewGuid().ToString("N") + "@example.test";
			var userId = UserUtils.AddNewUser(email, "pass12345", email, "", "", "", "", "", 0, false);

			// An address that belongs to no user gets an empty JSON object back.
			Assert.Equal("{}", await (await client.PostAsync("/Ticket/AddSubscriberByEmail", Form(("ticketId", id), ("email", "nobody@example.test")))).Content.ReadAsStringAsync());
			await client.PostAsync("/Ticket/AddSubscriberByEmail", Form(("ticketId", id), ("email", email)));
			Assert.True(TicketSubscribers.IsUserSubscriber(id, userId));
			await client.PostAsync("/Ticket/RemoveSubscriber", Form(("ticketId", id), ("userId", userId)));
			Assert.False(TicketSubscribers.IsUserSubscriber(id, userId));

			TicketSubscribers.AddSubscriber(id, adminId);
			// A wrong hash gets an empty body and leaves the subscription unchanged.
			Assert.Equal("", await client.GetStringAsync($"/Ticket/Unsubscribe/{id}?h=wrong"));
			Assert.True(TicketSubscribers.IsUserSubscriber(id, adminId));
			// The valid hash is the SHA1 of AutoLoginSharedSecret followed by the ticket id. For
			// ticket 42 that is the hash of the secret plus "42".
			var link = $"/Ticket/Unsubscribe/{id}?h=" + CryptoUtils.SHA1Hash(Settings.Get(0).AutoLoginSharedSecret + id);
			Assert.NotEqual("Unsubscribed", await _factory.CreateClient().GetStringAsync(link)); //not signed in: the link names no user
			Assert.True(TicketSubscribers.IsUserSubscriber(id, adminId));
			Assert.Equal("Unsubscribed", await client.GetStringAsync(link));
			Assert.False(TicketSubscribers.IsUserSubscriber(id, adminId));
		}

		[Fact]
		public async Task ReplyWithAnUploadedFileIsEditedAndTheTicketToo()
		{
			var client = await _factory.AdminClient();
			var id = await NewTicket("Reply with a file");
			var key = Guid.NewGuid().ToString("N");
			// The file is uploaded under a random key; the comment post then passes the same key
			// so the file is attached to the reply.
			var upload = new MultipartFormDataContent { { new ByteArrayContent("log line"u8.ToArray()), "file0", "scan.log" } };
			await client.PostAsync("/File/FileUpload?key=" + key, upload);

			var post = new HttpRequestMessage(HttpMethod.Post, "/Ticket/AddComment") { Content = Form(("ticketId", id), ("tbNewComment", "See the log"), ("uploadKey", key)) };
			// With this header the action answers with JSON, from which the new CommentID is read.
			post.Headers.Add("X-Requested-With", "XMLHttpRequest");
			var commentId = JsonDocument.Parse(await (await client.SendAsync(post)).Content.ReadAsStringAsync()).RootElement.GetProperty("CommentID").GetInt32();
			// The file id is captured from the download link whose text is scan.log.
			var fileId = Regex.Match(await client.GetStringAsync("/Ticket/" + id), @"/File/Get/(\d+)"">scan.log").Groups[1].Value;
			Assert.Equal("log line", await client.GetStringAsync("/File/Get/" + fileId));

			Assert.Contains("See the log", await client.GetStringAsync($"/Ticket/EditComment?id={commentId}&ticketId={id}"));
			await client.PostAsync("/Ticket/EditComment/" + commentId, Form(("Body", "See the new log")));
			Assert.Contains("See the new log", HelpDesk.Models.TicketComment.GetCommentById(commentId).Body);
			// After an edit, the ticket page carries an edit-log marker named after the comment.
			Assert.Contains("ReplyEditLog" + commentId, await client.GetStringAsync("/Ticket/" + id));

			await client.PostAsync("/Ticket/EditTicket/" + id, Form(("Subject", "Reply with two files"), ("Body", "New body")));
			Assert.Equal("Reply with two files", TicketUtils.GetTicketBasicInfo(id).Subject);
		}

		[Fact]
		public async Task ReplyOfADeletedTicketIsNotOpenedForEditingThroughAnotherTicket()
		{
			var client = await _factory.AdminClient();
			var (deleted, live) = (await NewTicket("Deleted with a reply"), await NewTicket("Live beside it"));
			var email = Guid.NewGuid().ToString("N") + "@example.test";
			var userId = UserUtils.AddNewUser(email, "pass12345", email, "", "", "", "", "", 0, false);
			// The reply is added to the ticket that is then deleted, so its comment id belongs to
			// a deleted ticket.
			var reply = await TicketComments.AddCommentToTicketAsync(deleted, userId, "Reply on the deleted ticket", false, true, null, false);
			await TicketUtils.DeleteTicketAsync(deleted);

			// The comment id is asked for together with a different, live ticket id, and the
			// editor must not show the reply's text.
			Assert.DoesNotContain("Reply on the deleted ticket", await client.GetStringAsync($"/Ticket/EditComment?id={reply.CommentID}&ticketId={live}"));
		}

		[Fact]
		public async Task PrintedSharedOpenedSignedOutAndRated()
		{
			var client = await _factory.AdminClient();
			var anonymous = _factory.CreateClient();
			var (a, b) = (await NewTicket("Print one"), await NewTicket("Print two"));

			var printed = await client.GetStringAsync($"/Ticket/PrintMultiple?ids={a}&ids={b}");
			Assert.Contains("Print one", printed);
			Assert.Contains("Print two", printed);

			// The Share response body is the hash that the anonymous view link needs.
			var hash = await client.GetStringAsync("/Ticket/Share/" + a);
			Assert.Contains("Body of Print one", await anonymous.GetStringAsync($"/Ticket/ViewShared/{a}?h={hash}"));
			await client.GetAsync("/Ticket/Unshare/" + a);
			// After Unshare, the same hash gets an empty body.
			Assert.Equal("", await anonymous.GetStringAsync($"/Ticket/ViewShared/{a}?h={hash}"));

			var rate = $"/Ticket/Rate/{a}?rating=3&h=" + TicketUtils.GetRatingHash(a, 0);
			// The rating link is refused until the ticket is closed; the close below makes it
			// work.
			Assert.Contains("link expired", await anonymous.GetStringAsync(rate)); //not resolved yet
			await client.GetAsync("/Ticket/Close?ticketId=" + a);
			Assert.Contains("Rating saved", await anonymous.GetStringAsync(rate));
			Assert.Equal(3, Sql<int>("SELECT Rating FROM hdIssues WHERE IssueID=@a", new { a }));
		}

		[Fact]
		public async Task OneLineReplyShowsAsTyped()
		{
			var client = await _factory.AdminClient();
			var id = await NewTicket("One-line reply");
			// The text mixes &, double quotes and an apostrophe, so the page must show it intact
			// once its HTML entities are decoded.
			var reply = "Tom & Jerry say \"hi\" it's done " + Guid.NewGuid().ToString("N");

			await client.PostAsync("/Ticket/AddComment", Form(("ticketId", id), ("tbNewComment", reply)));
			Assert.Contains(reply, WebUtility.HtmlDecode(await client.GetStringAsync("/Ticket/" + id)));
		}
	}
}
