/*
 * Uploads files under a random key, takes one back, then attaches the rest by posting a reply that
 * names the same key. As administrator it then fetches each file every way the app serves them:
 * directly, as an .eml view, in a zip, through the old .ashx address, and as a thumbnail. A new
 * user with no permission and an anonymous client must get redirects or an empty zip instead.
 */
using System.IO.Compression;
using System.Net;
using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Files of a ticket: uploaded before the reply is posted (one taken back), downloaded, zipped, an .eml and an image's thumbnail shown, each only
	/// to who may see the ticket.
	/// </summary>
	public class FileTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public FileTests(WebApplicationFactory<Program> factory) => _factory = factory;

		[Fact]
		public async Task AttachmentsAreServedOnlyToWhoMaySeeTheTicket()
		{
			var admin = await _factory.AdminClient();
			var id = await TestApp.NewTicket("Files");
			var key = Guid.NewGuid().ToString("N");
			var eml = "Subject: Invoice " + key + "\r\nFrom: a@example.test\r\n\r\nWhere is it?";
			// All three parts share one upload key, with distinct form names file0 to file2.
			await admin.PostAsync("/File/FileUpload?key=" + key, new MultipartFormDataContent
			{
				{ new StringContent("log " + key), "file0", "scan.log" }, { new StringContent("dropped"), "file1", "drop.txt" }, { new StringContent(eml), "file2", "mail.eml" }
			});
			// drop.txt is removed before the reply, so only two files reach the ticket.
			await admin.PostAsync("/File/RemoveFileUpload", new FormUrlEncodedContent(new Dictionary<string, string> { ["name"] = "drop.txt", ["key"] = key }));
			// uploadKey attaches the pending uploads under this key to the new reply.
			await admin.PostAsync("/Ticket/AddComment", new FormUrlEncodedContent(new Dictionary<string, string> { ["ticketId"] = id.ToString(), ["tbNewComment"] = "Files", ["uploadKey"] = key }));

			// Keyed by file name, which works because the two names differ.
			var files = Attachments.GetTicketAttachments(id).ToDictionary(f => f.FileName, f => f.FileID);
			Assert.Equal(["mail.eml", "scan.log"], files.Keys.Order());
			Assert.Equal("log " + key, await admin.GetStringAsync("/File/Get/" + files["scan.log"]));
			Assert.Contains("Invoice " + key, await admin.GetStringAsync("/File/EmlViewerIframe/" + files["mail.eml"]));
			using (var zip = new ZipArchive(await admin.GetStreamAsync("/File/GetAllTicketFiles/" + id)))
				Assert.Equal(["mail.eml", "scan.log"], zip.Entries.Select(e => e.Name).Order());
			// The old .ashx address answers with a redirect to /File/Get for the same file id.
			Assert.EndsWith("/File/Get/" + files["scan.log"], (await admin.GetAsync("/GetAttachment.ashx?FileID=" + files["scan.log"])).Headers.Location!.OriginalString);

			var name = "u" + key.Substring(0, 12);
			// A plain user with no category permission, who may not see the ticket.
			UserUtils.AddNewUser(name, "pass12345", name + "@example.test", "", "", "", "", "", 0, false);
			// Both a signed-in outsider and an anonymous client are checked in the same way.
			foreach (var other in new[] { await _factory.SignedInClient(name, "pass12345"), _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }) })
			{
				Assert.Equal(HttpStatusCode.Redirect, (await other.GetAsync("/File/Get/" + files["scan.log"])).StatusCode);
				Assert.Equal(HttpStatusCode.Redirect, (await other.GetAsync("/File/EmlViewerIframe/" + files["mail.eml"])).StatusCode);
				// The zip endpoint answers these with an empty body rather than a redirect.
				Assert.Empty(await other.GetByteArrayAsync("/File/GetAllTicketFiles/" + id));
			}
		}

		[Fact]
		public async Task ThumbnailIsShownOnlyToWhoMaySeeTheTicket()
		{
			var admin = await _factory.AdminClient();
			var id = await TestApp.NewTicket("Thumbnail");
			var key = Guid.NewGuid().ToString("N");
			var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
			await admin.PostAsync("/File/FileUpload?key=" + key, new MultipartFormDataContent { { new ByteArrayContent(png), "file0", "shot.png" } });
			await admin.PostAsync("/Ticket/AddComment", new FormUrlEncodedContent(new Dictionary<string, string> { ["ticketId"] = id.ToString(), ["tbNewComment"] = "Shot", ["uploadKey"] = key }));
			// The ticket holds this single upload, so Single takes its id.
			var url = "/File/Thumbnail/" + Attachments.GetTicketAttachments(id).Single().FileID;
			// For the admin the thumbnail is served as image/png.
			Assert.Equal("image/png", (await admin.GetAsync(url)).Content.Headers.ContentType!.MediaType);

			var name = "u" + key.Substring(0, 12);
			UserUtils.AddNewUser(name, "pass12345", name + "@example.test", "", "", "", "", "", 0, false);
			foreach (var other in new[] { await _factory.SignedInClient(name, "pass12345"), _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }) })
				Assert.Equal(HttpStatusCode.Redirect, (await other.GetAsync(url)).StatusCode);
		}
	}
}
