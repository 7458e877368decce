/*
 * Exercises the help desk's JSON API through the in-memory host of one WebApplicationFactory,
 * which xUnit shares across the tests of this class. Each test gets a client from Api and posts
 * form, multipart or JSON bodies. It checks the JSON replies and, through TestApp.Sql, the rows
 * those calls left in the database. Subjects, names and tags carry a fresh GUID token so a test
 * can pick out its own rows in a database other tests also write to. Tests that change shared
 * state, such as settings, subscriptions or permissions, put it back in finally blocks.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using static HelpDesk.Tests.TestApp;

namespace HelpDesk.Tests
{
	/// <summary>
	/// The JSON API (/api/...) as other programs call it: basic authentication as the seeded administrator unless a test
	/// says otherwise.
	/// </summary>
	public class ApiTests : IClassFixture<WebApplicationFactory<Program>>
	{
		/// <summary>
		/// Created once by xUnit for this class and handed to each test instance; every client and
		/// raw request below goes through this host.
		/// </summary>
		private readonly WebApplicationFactory<Program> _factory;

		public ApiTests(WebApplicationFactory<Program> factory) => _factory = factory;

		/// <summary>
		/// Sends HTTP basic credentials, Base64 of "username:password" in UTF-8, on every request;
		/// defaults to the admin login. Redirects are not followed, so a redirect to the login page
		/// arrives as a 302 the test can assert instead of the page behind it.
		/// </summary>
		private HttpClient Api(string username = "admin", string password = "admin")
		{
			var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
			client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
			return client;
		}

		/// <summary>
		/// Default System.Text.Json options keep property names as written, so the anonymous
		/// objects below go out in camelCase.
		/// </summary>
		private static StringContent Json(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

		/// <summary>
		/// Takes the pending response task so calls can be wrapped inline, and reads the body
		/// whatever the status, which lets tests check error text as well.
		/// </summary>
		private static async Task<string> Text(Task<HttpResponseMessage> response) => await (await response).Content.ReadAsStringAsync();

		/// <summary>
		/// GetStringAsync throws on a non-success status, so tests that expect an error code use
		/// GetAsync instead.
		/// </summary>
		private static async Task<JsonElement> Get(HttpClient client, string url) => JsonDocument.Parse(await client.GetStringAsync(url)).RootElement;

		/// <summary>
		/// Reads one integer property from each array element in order; the key differs by endpoint
		/// (IssueID, TicketID, CommentID, UserID, ArticleId, ItemID).
		/// </summary>
		private static int[] Ids(JsonElement list, string name = "IssueID") => list.EnumerateArray().Select(t => t.GetProperty(name).GetInt32()).ToArray();

		/// <summary>
		/// Posts the ticket form and parses the plain-text reply as the new ticket id; extra pairs
		/// such as tags are spread onto the end of the form.
		/// </summary>
		private static async Task<int> NewTicket(HttpClient api, int categoryId, string subject, params (string, object)[] more) =>
			int.Parse(await Text(api.PostAsync("/api/Ticket", Form([("categoryId", categoryId), ("subject", subject), ("body", "Body of " + subject), .. more]))));

		[Fact]
		public async Task TicketsAreListedByTagFoundAndReadWithTheirRelations()
		{
			var api = Api();
			var token = Guid.NewGuid().ToString("N");
			var (_, cat) = TestApp.AdminAndCategory();
			var printer = await NewTicket(api, cat, "Printer " + token, ("tags", "t" + token));
			var scanner = await NewTicket(api, cat, "Scanner " + token);

			// Only the first ticket is tagged, so the tag list holds just it. An unknown tag name
			// is a 400 rather than an empty list, and a search for the second subject finds only
			// the second ticket.
			Assert.Equal([printer], Ids(await Get(api, "/api/Tickets?tagName=t" + token)));
			Assert.Equal(HttpStatusCode.BadRequest, (await api.GetAsync("/api/Tickets?tagName=none" + token)).StatusCode);
			Assert.Equal([scanner], Ids(await Get(api, "/api/Search?query=Scanner%20" + token)));

			var ticket = await Get(api, "/api/Ticket?id=" + printer);
			Assert.Equal("Printer " + token, ticket.GetProperty("Subject").GetString());
			Assert.Equal("t" + token, ticket.GetProperty("Tags")[0].GetProperty("Name").GetString());
			// An id no ticket has gives 404.
			Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync("/api/Ticket?id=999999")).StatusCode);

			// The same pair is both linked and made parent and child. LinkedTickets keys its rows
			// TicketID, SubTickets uses IssueID, and ParentTicket answers with the bare parent id
			// as text.
			await api.PostAsync("/api/LinkTickets", Form(("id", printer), ("id2", scanner)));
			await api.PostAsync("/api/AddSubTicket", Form(("parentId", printer), ("childId", scanner)));
			Assert.Equal([scanner], Ids(await Get(api, "/api/LinkedTickets?id=" + printer), "TicketID"));
			Assert.Equal([scanner], Ids(await Get(api, "/api/SubTickets?id=" + printer)));
			Assert.Equal(printer.ToString(), await api.GetStringAsync("/api/ParentTicket?id=" + scanner));
		}

		[Fact]
		public async Task TicketUrlIsOfTheAddressTheCallerUsed()
		{
			var api = Api();
			var (_, cat) = TestApp.AdminAndCategory();
			var id = await NewTicket(api, cat, "Address " + Guid.NewGuid().ToString("N"));
			// The Url field follows the host of the request: the same ticket read through two host
			// names yields two different addresses.
			foreach (var address in new[] { "http://localhost/", "http://helpdesk.test/" })
				Assert.Equal(address + "Ticket/" + id, JsonDocument.Parse(await api.GetStringAsync(address + "api/Ticket?id=" + id)).RootElement.GetProperty("Url").GetString());
		}

		[Fact]
		public async Task TicketIsCreatedFromFormFileAndJsonAndUpdated()
		{
			var api = Api();
			var token = Guid.NewGuid().ToString("N");
			var (_, cat) = TestApp.AdminAndCategory();
			// Multipart post whose "file" part carries a file name; the attachment row must keep
			// that name.
			var withFile = int.Parse(await Text(api.PostAsync("/api/Ticket", new MultipartFormDataContent
			{
				{ new StringContent(cat.ToString()), "categoryId" }, { new StringContent("VPN " + token), "subject" }, { new StringContent("down"), "body" },
				{ new StringContent("log " + token), "file", "vpn.log" }
			})));
			Assert.Equal("vpn.log", Sql<string>("SELECT FileName FROM hdFileAttachments WHERE IssueID=@withFile", new { withFile }));

			// JSON body with a submitter e-mail; the user joined to the new ticket must carry that
			// address.
			var json = int.Parse(await Text(api.PostAsync("/api/Ticket", Json(new { categoryId = cat, subject = "Mail " + token, body = "bounces", submitterEmail = token + "@example.com" }))));
			Assert.Equal(token + "@example.com", Sql<string>("SELECT Email FROM hdUsers JOIN hdIssues ON hdIssues.UserID=hdUsers.UserID WHERE IssueID=@json", new { json }));
			// A form without body is refused with 400.
			Assert.Equal(HttpStatusCode.BadRequest, (await api.PostAsync("/api/Ticket", Form(("categoryId", cat), ("subject", "no body")))).StatusCode);

			// UpdateTicket also accepts JSON; the priority and the due date must both reach the
			// row.
			await api.PostAsync("/api/UpdateTicket", Json(new { id = json, priority = 1, dueDate = new DateTime(2031, 5, 6), tags = "u" + token }));
			Assert.Equal((1, new DateTime(2031, 5, 6)), (Sql<int>("SELECT Priority FROM hdIssues WHERE IssueID=@json", new { json }), Sql<DateTime>("SELECT DueDate FROM hdIssues WHERE IssueID=@json", new { json })));
			// An unknown id is a 404 for updates, and for Close too, which takes its id in the
			// query and no body.
			Assert.Equal(HttpStatusCode.NotFound, (await api.PostAsync("/api/UpdateTicket", Form(("id", 999999), ("priority", 1)))).StatusCode);

			// The status is set by id and read back from the ticket row.
			await api.PostAsync("/api/SetTicketStatus", Form(("id", withFile), ("statusId", 3)));
			Assert.Equal(3, Sql<int>("SELECT StatusID FROM hdIssues WHERE IssueID=@withFile", new { withFile }));
			Assert.Equal(HttpStatusCode.NotFound, (await api.PostAsync("/api/Close?id=999999", null)).StatusCode);
		}

		[Fact]
		public async Task CommentsFromFormJsonAndZapierAreListed()
		{
			var api = Api();
			var (_, cat) = TestApp.AdminAndCategory();
			var id = await NewTicket(api, cat, "Comments " + Guid.NewGuid().ToString("N"));

			// Form and JSON comments answer with the comment id as plain text, while the Zapier
			// variant answers with a JSON object whose id is a string.
			var form = int.Parse(await Text(api.PostAsync("/api/Comment", Form(("id", id), ("body", "from the form"), ("forTechsOnly", true)))));
			var json = int.Parse(await Text(api.PostAsync("/api/Comment", Json(new { id, body = "from JSON" }))));
			var zapier = JsonDocument.Parse(await Text(api.PostAsync("/api/CommentZapier", Form(("id", id), ("body", "from Zapier"))))).RootElement.GetProperty("id").GetString();
			// For an unknown ticket the form endpoint answers with this text (its status isn't
			// checked), while the Zapier endpoint gives 400.
			Assert.Equal("ticket not found", await Text(api.PostAsync("/api/Comment", Form(("id", 999999), ("body", "lost")))));
			Assert.Equal(HttpStatusCode.BadRequest, (await api.PostAsync("/api/CommentZapier", Form(("id", 999999), ("body", "lost")))).StatusCode);

			var comments = await Get(api, "/api/Comments?id=" + id);
			// Comments come back newest first, so the first three are the Zapier, JSON and form
			// comments in the reverse of their creation order.
			Assert.Equal([int.Parse(zapier!), json, form], Ids(comments, "CommentID").Take(3));
			Assert.True(comments.EnumerateArray().Single(c => c.GetProperty("CommentID").GetInt32() == form).GetProperty("ForTechsOnly").GetBoolean());
		}

		[Fact]
		public async Task UsersAreCreatedUpdatedMergedAndDeleted()
		{
			var api = Api();
			var token = Guid.NewGuid().ToString("N");
			// Form and JSON creation both return the new user id; company and department are
			// passed as names.
			var form = int.Parse(await Text(api.PostAsync("/api/CreateUser", Form(("username", "f" + token), ("email", "f" + token + "@example.com"), ("firstName", "Fay"), ("company", "Co " + token), ("department", "Dep " + token)))));
			var json = int.Parse(await Text(api.PostAsync("/api/CreateUser", Json(new { username = "j" + token, email = "j" + token + "@example.com", firstName = "Jo" }))));
			// Reusing a username gives 400 with a message naming it.
			var taken = await api.PostAsync("/api/CreateUser", Form(("username", "f" + token), ("email", "x" + token + "@example.com")));
			Assert.Equal((HttpStatusCode.BadRequest, $"Username f{token} already exists"), (taken.StatusCode, await taken.Content.ReadAsStringAsync()));

			// Only the first name and notes are sent. The company and department set at creation
			// must still be there when the user is looked up by e-mail.
			await api.PostAsync("/api/UpdateUser", Form(("userId", form), ("firstName", "Faye"), ("notes", "VIP " + token)));
			var user = await Get(api, "/api/UserByEmail?email=f" + token + "@example.com");
			Assert.Equal(("Faye", "Co " + token, "Dep " + token), (user.GetProperty("FirstName").GetString(), user.GetProperty("CompanyName").GetString(), user.GetProperty("DepartmentName").GetString()));
			Assert.Equal([form], Ids(await Get(api, "/api/UserSearch?query=f" + token), "UserID"));

			// Merging removes the source user and keeps its e-mail as a secondary e-mail of the
			// target.
			await api.PostAsync("/api/MergeUsers", Form(("fromUserId", json), ("toUserId", form)));
			Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync("/api/User?userId=" + json)).StatusCode);
			Assert.Equal(form, Sql<int>("SELECT UserID FROM SecondaryEmails WHERE Email=@email", new { email = "j" + token + "@example.com" }));

			await api.PostAsync("/api/DeleteUser", Form(("userId", form)));
			Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync("/api/UserByUsername?username=f" + token)).StatusCode);
			// DeleteUser without a userId is a 400.
			Assert.Equal(HttpStatusCode.BadRequest, (await api.PostAsync("/api/DeleteUser", Form())).StatusCode);
		}

		[Fact]
		public async Task CompaniesAreCreatedUpdatedAndLookedUp()
		{
			var api = Api();
			var token = Guid.NewGuid().ToString("N");
			var id = int.Parse(await Text(api.PostAsync("/api/Company", Form(("name", "Acme " + token)))));
			// Posting a name that already exists returns the existing company's id rather than
			// making a second one.
			Assert.Equal(id.ToString(), await Text(api.PostAsync("/api/Company", Form(("name", "Acme " + token)))));

			// E-mail domains go in comma-separated and come back as one string joined with "; ".
			await api.PostAsync("/api/UpdateCompany", Form(("id", id), ("name", "Acme " + token), ("notes", "Bio"), ("emailDomains", token + ".example," + token + ".test")));
			var company = (await Get(api, "/api/Companies")).EnumerateArray().Single(c => c.GetProperty("CompanyID").GetInt32() == id);
			Assert.Equal(("Bio", $"{token}.example; {token}.test"), (company.GetProperty("Notes").GetString(), company.GetProperty("EmailDomain").GetString()));
			Assert.Equal([id], Ids(await Get(api, "/api/CompanyLookup?q=" + token), "CompanyID"));

			// The company custom field is made through the business layer; the value set over the
			// API is then read back and the field deleted.
			var field = CustomFields.AddField("Tier " + token, CustomFieldType.Text, 0, AccessType.ForAdminsOnly, false, false, CustomFieldUsageType.Company);
			await api.PostAsync("/api/SetCustomFieldForCompany", Form(("id", id), ("fieldId", field), ("value", "Gold")));
			Assert.Contains("Gold", (await Get(api, "/api/CompanyCustomFields?id=" + id))[0].GetProperty("Value").GetString());
			CustomFields.DeleteField(field);
		}

		[Fact]
		public async Task KbArticlesAreWrittenListedAndTheirFileServed()
		{
			var api = Api();
			var token = Guid.NewGuid().ToString("N");
			var (_, cat) = TestApp.AdminAndCategory();
			var open = int.Parse(await Text(api.PostAsync("/api/Article", Form(("categoryId", cat), ("subject", "Reset " + token), ("body", "Click Lost password")))));
			// The second article is marked for techs only.
			var techs = int.Parse(await Text(api.PostAsync("/api/Article", Form(("categoryId", cat), ("subject", "Driver " + token), ("body", "Install it"), ("forTechsOnly", true)))));

			// The admin's list includes the techs-only article.
			Assert.Contains(techs, Ids((await Get(api, "/api/Articles?categoryId=" + cat)).GetProperty("Articles"), "ArticleId"));
			// A plain user, made without a welcome mail, reads the same category with basic
			// credentials and must see the open article but not the techs-only one.
			var user = UserUtils.AddNewUserGetInfo("k" + token, "Secret123", "k" + token + "@example.com", "Kim", "", "", "", "", 0, sendWelcome: false);
			var visible = Ids((await Get(Api(user.Username, "Secret123"), "/api/Articles?categoryId=" + cat)).GetProperty("Articles"), "ArticleId");
			Assert.Contains(open, visible);
			Assert.DoesNotContain(techs, visible);

			Assert.Equal("Reset " + token, (await Get(api, "/api/Article?id=" + open)).GetProperty("Subject").GetString());
			Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync("/api/Article?id=999999")).StatusCode);

			await api.PostAsync("/api/AttachFile?id=" + open, new MultipartFormDataContent { { new StringContent("steps " + token), "file", "steps.txt" } });
			// The article is fetched again, with fresh=1 added to the query, to get its attachment
			// list; the first file's id then serves the uploaded text unchanged.
			var fileId = (await Get(api, "/api/Article?id=" + open + "&fresh=1")).GetProperty("Attachments")[0].GetProperty("FileID").GetInt32();
			Assert.Equal("steps " + token, await api.GetStringAsync("/api/Attachment?id=" + fileId));
		}

		[Fact]
		public async Task AssetsAreCreatedUpdatedAssignedAndDisabled()
		{
			var api = Api();
			var token = Guid.NewGuid().ToString("N");
			var (admin, cat) = TestApp.AdminAndCategory();
			// Asset creation answers with a JSON object whose id is an integer.
			int Created(string json) => JsonDocument.Parse(json).RootElement.GetProperty("id").GetInt32();
			var laptop = Created(await Text(api.PostAsync("/api/Asset", Form(("modelName", "Laptop " + token), ("manufacturer", "Maker " + token), ("type", "Laptop")))));
			var printer = Created(await Text(api.PostAsync("/api/Asset", Json(new { modelName = "Printer " + token, type = "Printer", quantity = 2 }))));
			// Without a modelName the asset is refused with 400.
			Assert.Equal(HttpStatusCode.BadRequest, (await api.PostAsync("/api/Asset", Form(("manufacturer", "nameless")))).StatusCode);

			await api.PostAsync("/api/UpdateAsset", Form(("id", laptop), ("location", "Room " + token), ("quantity", 1)));
			Assert.Equal("Room " + token, (await Get(api, "/api/Asset?id=" + laptop)).GetProperty("Location").GetString());

			// Assets assigned to a user and assets added to a ticket are listed separately, by
			// assignedToUserId and assignedToTicketId.
			await api.PostAsync("/api/AssignAssetToUser", Form(("assetId", laptop), ("userId", admin)));
			Assert.Contains(laptop, Ids(await Get(api, "/api/Assets?assignedToUserId=" + admin), "ItemID"));
			var ticket = await NewTicket(api, cat, "Asset " + token);
			await api.PostAsync("/api/AddAssetToTicket", Form(("assetId", printer), ("ticketId", ticket)));
			Assert.Equal([printer], Ids(await Get(api, "/api/Assets?assignedToTicketId=" + ticket), "ItemID"));

			// Disable and enable are read back from the Disabled column of the asset row.
			await api.PostAsync("/api/DisableAsset", Form(("assetId", printer)));
			Assert.True(Sql<bool>("SELECT Disabled FROM hdAssets WHERE ItemID=@printer", new { printer }));
			await api.PostAsync("/api/EnableAsset", Form(("assetId", printer)));
			Assert.False(Sql<bool>("SELECT Disabled FROM hdAssets WHERE ItemID=@printer", new { printer }));
		}

		[Fact]
		public async Task ZapierHookGetsTheNewTicketAndPollingListsIt()
		{
			var api = Api();
			var (_, cat) = TestApp.AdminAndCategory();
			// Binding to port 0 lets the OS pick a free port. The probe is stopped at once so the
			// HttpListener can take that port for the hook URL.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
			probe.Stop();
			using var listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			Settings.Get(0).Integration.ZapierEnabled = false; //as before the first subscription, which turns the hooks on

			// Subscribes the local listener to TicketCreated; the returned id is used to
			// unsubscribe in the finally block.
			var subscription = JsonDocument.Parse(await Text(api.PostAsync("/api/ZapierSubscribe", Json(new { @event = "TicketCreated", target_url = url + "hook" })))).RootElement.GetProperty("id").GetInt32();
			var integration = Settings.Get(0).Integration;
			// The flag as the subscription left it, kept so the finally block can restore it after
			// the hook and polling checks.
			var wasEnabled = integration.ZapierEnabled;
			try
			{
				var id = await NewTicket(api, cat, "Zapier " + Guid.NewGuid().ToString("N"));
				// Waits up to 30 seconds for the app to call the hook; WaitAsync throws
				// TimeoutException if no call comes.
				var hook = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
				var payload = await new StreamReader(hook.Request.InputStream).ReadToEndAsync();
				// Closing the response answers the app's pending request.
				hook.Response.Close();
				// The payload is a JSON array whose first element is the new ticket. It must go to
				// the /hook path and carry no Password property.
				var sent = JsonDocument.Parse(payload).RootElement[0];
				Assert.Equal((id, "/hook"), (sent.GetProperty("id").GetInt32(), hook.Request.Url!.AbsolutePath));
				Assert.DoesNotContain("\"Password\"", payload);

				// The polling list must hold the new ticket exactly once, with both TicketID and
				// id set to its id.
				var polled = (await Get(api, "/api/ZapierPollingUrl")).EnumerateArray().Single(t => t.GetProperty("TicketID").GetInt32() == id);
				Assert.Equal(id, polled.GetProperty("id").GetInt32());
			}
			finally
			{
				integration.ZapierEnabled = wasEnabled;
				await api.PostAsync("/api/ZapierUnsubscribe?id=" + subscription, null);
			}
			// Once unsubscribed, the subscription row is gone.
			Assert.Equal(0, Sql<int>("SELECT COUNT(*) FROM ZapierSubscriptions WHERE SubscriptionID=@subscription", new { subscription }));
		}

		[Fact]
		public async Task ZapierUnsubscribeLeavesTheSubscriptionOfAnotherInstance()
		{
			var api = Api();
			// A row for instance 1 is inserted straight into the table. @@IDENTITY comes back as a
			// SQL numeric, so it is read as decimal and cast to int.
			var other = (int)Sql<decimal>("INSERT INTO ZapierSubscriptions (InstanceID, EventID, TargetURL) VALUES(1, 1, 'http://127.0.0.1:9/hook') SELECT @@IDENTITY");
			try
			{
				// Unsubscribing by that id through the API must leave the row in place.
				await api.PostAsync("/api/ZapierUnsubscribe?id=" + other, null);
				Assert.Equal(1, Sql<int>("SELECT COUNT(*) FROM ZapierSubscriptions WHERE SubscriptionID=@other", new { other }));
			}
			finally
			{
				// Removed directly whatever the outcome, since the API call is expected not to
				// remove it.
				Sql<int>("DELETE FROM ZapierSubscriptions WHERE SubscriptionID=@other", new { other });
			}
		}

		[Fact]
		public async Task WrongCredentialsAndWhatATechnicianMayNotSeeAreRefused()
		{
			// the brute-force lock counts per address: these requests come from one of their own
			async Task<HttpStatusCode> Authorization(string password) => (HttpStatusCode)(await _factory.Server.SendAsync(c =>
			{
				// Sent straight to the test server so the connection's remote address can be set,
				// which a client from CreateClient can't do.
				c.Request.Method = "GET";
				c.Request.Host = new Microsoft.AspNetCore.Http.HostString("localhost");
				c.Request.Path = "/api/Authorization";
				c.Request.Headers.Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + password));
				c.Connection.RemoteIpAddress = IPAddress.Parse("192.0.2.23");
			})).Response.StatusCode;
			// One good login, then five wrong passwords. After that, even the right password is
			// answered with 400.
			Assert.Equal(HttpStatusCode.OK, await Authorization("admin"));
			for (var i = 0; i < 5; i++)
				Assert.Equal(HttpStatusCode.Unauthorized, await Authorization("wrong"));
			Assert.Equal(HttpStatusCode.BadRequest, await Authorization("admin"));

			var api = Api();
			var token = Guid.NewGuid().ToString("N");
			var (_, cat) = TestApp.AdminAndCategory();
			// A new category on which only the new user is given tech permission. The ticket in
			// the admin's usual category must stay hidden from that user.
			var techCat = TicketCategories.CreateCategory("Tech " + token, 0);
			var tech = UserUtils.AddNewUserGetInfo("t" + token, "Secret123", "t" + token + "@example.com", "Tess", "", "", "", "", 0, sendWelcome: false);
			await api.PostAsync("/api/AddCategoryTechPermission", Form(("userId", tech.UserID), ("categoryId", techCat)));
			try
			{
				var mine = await NewTicket(api, techCat, "Mine " + token);
				var other = await NewTicket(api, cat, "Other " + token);
				var techApi = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
				// The technician signs in with a JWT made with the instance's
				// AutoLoginSharedSecret rather than basic credentials.
				techApi.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", LoginUtils.GenerateJWTToken(UserUtils.GetUserInfoById(tech.UserID), Settings.Get(0).AutoLoginSharedSecret));

				var list = Ids(await Get(techApi, "/api/Tickets?count=300"));
				Assert.Contains(mine, list);
				Assert.DoesNotContain(other, list);
				// The admin may read the other ticket's comments. For the technician that ticket
				// and its comments are 404.
				Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("/api/Comments?id=" + other)).StatusCode);
				Assert.Equal(HttpStatusCode.NotFound, (await techApi.GetAsync("/api/Comments?id=" + other)).StatusCode);
				Assert.Equal(HttpStatusCode.NotFound, (await techApi.GetAsync("/api/Ticket?id=" + other)).StatusCode);
				// The users list is closed to technicians: they get a redirect, visible as a 302
				// because redirects are not followed.
				Assert.Equal(HttpStatusCode.Redirect, (await techApi.GetAsync("/api/Users")).StatusCode);
			}
			finally
			{
				// With its only category permission removed in finally, the user must no longer
				// count as a tech.
				await api.PostAsync("/api/RemoveCategoryTechPermission", Form(("userId", tech.UserID), ("categoryId", techCat)));
			}
			Assert.False(UserUtils.GetUserInfoById(tech.UserID).IsTech);
		}
	}
}
