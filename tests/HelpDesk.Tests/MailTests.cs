/*
 * Runs mail in and out of the help desk end to end. Each test puts a fresh GUID token into a
 * sender address or subject, so it can find its own ticket, user and outgoing mail among
 * everything else in the shared database and sent-mail folder. Incoming mail reaches MailChecker
 * in one of two ways: by polling the mailbox with Run, or directly through
 * ProcessEmailObjectAsync. Outgoing mail is read back with TestApp.SentMail and matched on subject
 * and the X-RcptTo header. Tests that change instance 0's in-memory settings put them back in a
 * finally block.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.AspNetCore.Mvc.Testing;
using MimeKit;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Mail in and out through the mail stand-ins and the database stand-in that .ci/run starts.
	/// </summary>
	public class MailTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public MailTests(WebApplicationFactory<Program> factory)
		{
			_factory = factory;
			// Creating a client starts the application host, which the settings and database calls
			// below need; the client itself is not kept.
			factory.CreateClient();
			TestApp.UseMailStandIns();
		}

		/// <summary>
		/// Returns the bodies of the ticket's comments, oldest first. Dapper buffers the rows by
		/// default, so the result can still be read after the using block disposes the connection.
		/// </summary>
		private static IEnumerable<string> Comments(int ticketId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			return cn.Query<string>("SELECT Body FROM hdComments WHERE IssueID=@ticketId ORDER BY CommentID", new { ticketId });
		}

		[Fact]
		public async Task MessageInTheMailboxBecomesATicketAndItsSenderGetsTheConfirmation()
		{
			var token = Guid.NewGuid().ToString("N");
			var message = TestApp.Mail($"{token}@example.com", "Printer " + token, "It jams");
			var body = new BodyBuilder { TextBody = "It jams" };
			// The attachment is checked later through Attachments.GetTicketAttachments on the new
			// ticket.
			body.Attachments.Add("jam.log", "paper jam"u8.ToArray());
			message.Body = body.ToMessageBody();
			await TestApp.DropIntoMailbox(message);

			TicketBasicInfo ticket = null;
			for (var i = 0; i < 10 && ticket == null; i++) //the mailbox may hold other messages, five are taken a round
			{
				// Each round polls the mailbox once, then looks the ticket up by its token
				// subject. SingleOrDefault would throw on two matches, which the unique token
				// prevents.
				await MailChecker.Run(CancellationToken.None);
				using var cn = DBUtils.GetNewOpenConnection();
				ticket = cn.Query<TicketBasicInfo>("SELECT IssueID AS TicketID, UserID, Origin FROM hdIssues WHERE Subject=@subject", new { subject = "Printer " + token }).SingleOrDefault();
			}

			Assert.NotNull(ticket);
			Assert.Equal((TicketOrigin.Email, $"{token}@example.com"), (ticket.Origin, UserUtils.GetUserInfoById(ticket.UserID).Email));
			Assert.Contains(Attachments.GetTicketAttachments(ticket.TicketID), f => f.FileName == "jam.log");
			// Doubled braces in the interpolated string give literal braces, so for ticket 42 the
			// subject must end with "Printer <token> {42}". Single requires exactly one such mail
			// to the sender.
			Assert.Single(await TestApp.SentMail(m => m.Subject.EndsWith($"Printer {token} {{{ticket.TicketID}}}") && m.Headers["X-RcptTo"] == $"{token}@example.com"));
		}

		[Fact]
		public async Task ReplyToANotificationBecomesACommentByItsHeadersAlone()
		{
			var token = Guid.NewGuid().ToString("N");
			// The returned value is the id of the ticket the message made or added to; 0 means
			// none, as the rule test below asserts.
			var ticketId = await MailChecker.ProcessEmailObjectAsync(TestApp.Mail($"{token}@example.com", "VPN " + token, "It does not connect"), 0, "helpdesk@localhost", null);
			var notification = (await TestApp.SentMail(m => m.Subject.EndsWith($"{{{ticketId}}}"))).First();

			// The reply's subject carries no {id}, so only InReplyTo, set to the notification's
			// Message-ID, can tie it to the ticket. The stored comment must keep the new text and
			// drop the quoted part after "wrote:".
			var reply = TestApp.Mail($"{token}@example.com", "Re: VPN " + token, "Still down.\n\nOn Monday Support Team wrote:\n> It does not connect");
			reply.InReplyTo = notification.MessageId;
			Assert.Equal(ticketId, await MailChecker.ProcessEmailObjectAsync(reply, 0, "helpdesk@localhost", null));
			Assert.Contains(Comments(ticketId), c => c.Contains("Still down.") && !c.Contains("wrote:"));
		}

		[Fact]
		public async Task ReplyOfATechMailsTheSubmitterAndTheCopiedSubscriber()
		{
			var token = Guid.NewGuid().ToString("N");
			var message = TestApp.Mail($"{token}@example.com", "Laptop " + token, "The screen flickers");
			// The Cc'd address is expected to become a subscriber who also gets the technician's
			// reply.
			message.Cc.Add(MailboxAddress.Parse($"boss.{token}@example.com"));
			var ticketId = await MailChecker.ProcessEmailObjectAsync(message, 0, "helpdesk@localhost", null);
			var (adminId, _) = TestApp.AdminAndCategory();

			await TicketComments.AddCommentToTicketAsync(ticketId, adminId, "We replace the cable " + token, false, false, null, false);

			// This waits for two matching mails, one per recipient.
			var mails = await TestApp.SentMail(m => m.Subject.EndsWith($"Laptop {token} {{{ticketId}}}") && m.TextBody.Contains("We replace the cable"), 2);
			// Both sides are sorted because the order in which the mails arrive is not fixed.
			Assert.Equal(new[] { $"boss.{token}@example.com", $"{token}@example.com" }.Order(), mails.Select(m => m.Headers["X-RcptTo"]).Order());
		}

		[Fact]
		public async Task MessagesTheRulesRefuseMakeNoTicket()
		{
			var token = Guid.NewGuid().ToString("N");
			var settings = Settings.Get(0);
			// The same settings object is changed in memory, so the finally block clears the
			// restriction before other tests run.
			settings.MailcheckerRestrictedDomains = "blocked.example";
			try
			{
				Assert.Equal(0, await MailChecker.ProcessEmailObjectAsync(TestApp.Mail($"{token}@blocked.example", "Cheap watches", "Buy"), 0, "helpdesk@localhost", null));
				// A refused message must not create its sender as a user either.
				Assert.Equal(0, UserUtils.GetUserIDByEmail($"{token}@blocked.example", 0));
			}
			finally
			{
				settings.MailcheckerRestrictedDomains = null;
			}

			var ownNotification = TestApp.Mail($"{token}@example.com", "Out of office", "Back on Monday");
			// The X-Mailer header is set to the application's own id, so the checker sees the
			// message as mail it sent itself and makes no ticket.
			ownNotification.Headers["X-Mailer"] = VariousUtils.GetUniqueHdAppId(0);
			Assert.Equal(0, await MailChecker.ProcessEmailObjectAsync(ownNotification, 0, "helpdesk@localhost", null));

			//a permanent bounce turns the address's notifications off
			var userId = UserUtils.AddNewUser($"{token}@example.com", "pass", $"{token}@example.com", "", "", "", "", "", 0, false);
			// A multipart/report delivery-status message whose Final-Recipient is the new user and
			// whose Status 5.1.1 marks a permanent failure.
			var bounce = MimeMessage.Load(new MemoryStream(System.Text.Encoding.ASCII.GetBytes($"From: MAILER-DAEMON@mx.example.com\r\nTo: helpdesk@localhost\r\nSubject: Undelivered\r\nMIME-Version: 1.0\r\n" +
				"Content-Type: multipart/report; report-type=delivery-status; boundary=b\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nNot delivered\r\n--b\r\nContent-Type: message/delivery-status\r\n\r\n" +
				$"Reporting-MTA: dns; mx.example.com\r\n\r\nFinal-Recipient: rfc822; {token}@example.com\r\nAction: failed\r\nStatus: 5.1.1\r\n\r\n--b--\r\n")));
			Assert.Equal(0, await MailChecker.ProcessEmailObjectAsync(bounce, 0, "helpdesk@localhost", null));
			Assert.False(UserUtils.GetUserInfoById(userId).SendEmail);
		}

		[Fact]
		public async Task NewTechnicianIsMailedAboutANewTicketInTheirCategory()
		{
			var token = Guid.NewGuid().ToString("N");
			var (_, categoryId) = TestApp.AdminAndCategory();
			var tech = UserUtils.AddNewUserGetInfo("t" + token, "secret1", token + "@example.com", "Tess", "", "", "", "", 0, sendWelcome: false);
			TicketCategories.AddCategoryPermission(tech.UserID, categoryId);
			var settings = Settings.Get(0);
			// The previous value is saved so the finally block can restore it.
			var wasOn = settings.SendTechniciansEmailOnNewIssue;
			settings.SendTechniciansEmailOnNewIssue = true;
			try
			{
				await TestApp.NewTicket("Scanner " + token);
				Assert.Single(await TestApp.SentMail(m => m.Subject.Contains("Scanner " + token) && m.Headers["X-RcptTo"] == token + "@example.com"));
			}
			finally
			{
				settings.SendTechniciansEmailOnNewIssue = wasOn;
				// The permission is removed so the extra technician does not affect other tests of
				// the category.
				TicketCategories.DelCategoryPermission(tech.UserID, categoryId, 0);
			}
		}

		[Fact]
		public async Task RelayPushesRawMailIntoThePlusAddressedCategory()
		{
			var token = Guid.NewGuid().ToString("N");
			var (_, categoryId) = TestApp.AdminAndCategory();
			// Setting the shared secret in configuration is what lets the correct secret pass the
			// check in Push below.
			Startup.StaticConfiguration["pusherSecret"] = token;
			var message = TestApp.Mail($"{token}@example.com", "Pushed " + token, "Through the relay");
			message.To.Clear();
			// The plus part of the address, "helpdesk+<categoryId>", is what selects the ticket's
			// category.
			message.To.Add(MailboxAddress.Parse($"helpdesk+{categoryId}@localhost"));
			var client = _factory.CreateClient();
			// Push posts the raw message with a secret and returns the response body as text.
			Task<string> Push(string secret) => client.PostAsync("/API/Push", new FormUrlEncodedContent(new Dictionary<string, string> { ["message"] = message.ToString(), ["sharedSecret"] = secret }))
				.ContinueWith(r => r.Result.Content.ReadAsStringAsync()).Unwrap();

			Assert.StartsWith("Auth failed", await Push("wrong"));
			Assert.Equal("OK", await Push(token));
			Assert.Equal(categoryId, TestApp.Sql<int>("SELECT CategoryID FROM hdIssues WHERE Subject=@subject", new { subject = "Pushed " + token }));
		}

		[Fact]
		public void MailboxPasswordStoredUnderAnotherKeyIsKeptAsItIs()
		{
			// The server is saved first so that it has a ServerID for the raw update below.
			var server = new MailServerSettings { InstanceID = 0, HostName = "127.0.0.1", Port = 1, Login = "kept@localhost", Protocol = ServerType.POP3, Disabled = true };
			server.SaveToDB();
			var stored = CryptoUtils.Encrypt("mailbox password", "abcdefgh"); //written while another key was set
			try
			{
				TestApp.Sql<int>("UPDATE hdPOPServers SET POPPassword=@stored WHERE ServerID=@ServerID", new { stored, server.ServerID });
				var loaded = new MailServerSettings { ServerID = server.ServerID, InstanceID = 0, HostName = "127.0.0.1", Port = 1, Login = "kept@localhost", Protocol = ServerType.POP3, Disabled = true, PasswordFromDb = stored };
				// Reading Password is the step under test; PasswordFromDb holds ciphertext made
				// with a different key.
				var password = loaded.Password;
				Assert.Equal(stored, TestApp.Sql<string>("SELECT POPPassword FROM hdPOPServers WHERE ServerID=@ServerID", new { server.ServerID }));
				Assert.Null(password); //not the ciphertext, which a save would encrypt as the password
			}
			finally
			{
				server.DeleteFromDB();
			}
		}
	}
}
