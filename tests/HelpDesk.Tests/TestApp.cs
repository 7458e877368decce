using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.AspNetCore.Mvc.Testing;
using MimeKit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// What the tests share: clients signed in as the seeded administrator or another user, a form's antiforgery token, the
	/// administrator with the first category, a new ticket, a statement's value and the mail stand-ins.
	/// </summary>
	static class TestApp
	{
		public static Task<HttpClient> AdminClient(this WebApplicationFactory<Program> factory) => factory.SignedInClient("admin", "admin");

		public static async Task<HttpClient> SignedInClient(this WebApplicationFactory<Program> factory, string username, string password)
		{
			var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
			await client.LogIn(username, password);
			return client;
		}

		/// <summary>
		/// The sign-in form's post; its answer.
		/// </summary>
		public static Task<HttpResponseMessage> LogIn(this HttpClient client, string username, string password) =>
			client.PostAsync("/User/Login", Form(("Username", username), ("Password", password)));

		/// <summary>
		/// The antiforgery token of the form page at url.
		/// </summary>
		public static async Task<string> FormToken(this HttpClient client, string url) =>
			System.Text.RegularExpressions.Regex.Match(await client.GetStringAsync(url), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

		/// <summary>
		/// A form post of these fields, in their order.
		/// </summary>
		public static FormUrlEncodedContent Form(params (string Name, object Value)[] fields) =>
			new(fields.Select(f => KeyValuePair.Create(f.Name, f.Value?.ToString())));

		public static (int UserId, int CategoryId) AdminAndCategory()
		{
			using var cn = DBUtils.GetNewOpenConnection();
			return (cn.ExecuteScalar<int>("SELECT TOP 1 UserID FROM hdUsers WHERE InstanceID=0 AND IsAdministrator=1"),
				cn.ExecuteScalar<int>("SELECT TOP 1 CategoryID FROM hdCategories WHERE InstanceID=0"));
		}

		/// <summary>
		/// A ticket with the body "Body of" its subject, submitted by the administrator in the first category unless given.
		/// </summary>
		public static Task<int> NewTicket(string subject, int? userId = null, int? categoryId = null, int? assigneeUserId = null, DateTime? dueDate = null)
		{
			var (adminId, firstCategoryId) = AdminAndCategory();
			return TicketUtils.AddNewTicketAsync(userId ?? adminId, categoryId ?? firstCategoryId, subject, "Body of " + subject, 0, 0,
				assigneeUserId: assigneeUserId, dueDate: dueDate, skipGettingKBSuggestions: true);
		}

		/// <summary>
		/// The first value the statement returns (default for one that returns none).
		/// </summary>
		public static T Sql<T>(string sql, object param = null)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			return cn.ExecuteScalar<T>(sql, param);
		}

		//the mail stand-ins of stubs/Mail/start-mail.sh (.ci/run starts them), at the ports and folder it takes from the environment
		static int MailPort(string name, int fallback) => int.TryParse(Environment.GetEnvironmentVariable(name), out var port) ? port : fallback;
		static string SentMailFolder => Path.Combine(Environment.GetEnvironmentVariable("MAILSTANDIN_DIR") ?? "/tmp/helpdesk-mail", "smtp", "new");

		/// <summary>
		/// Points the instance (its settings in memory) at the SMTP stand-in and adds the help desk's mailbox on the POP3 stand-in.
		/// </summary>
		public static MailServerSettings UseMailStandIns()
		{
			var settings = Settings.Get(0);
			settings.SMTPServer = "127.0.0.1";
			settings.SMTPPort = MailPort("MAILSTANDIN_SMTP_PORT", 2525);
			settings.EmailNotificationsEnabled = true;
			settings.MailCheckerAllowUnregisteredUsers = true;
			var mailbox = settings.MailServers.FirstOrDefault(m => m.ServerID == null);
			if (mailbox == null)
				settings.MailServers.Add(mailbox = new MailServerSettings { HostName = "127.0.0.1", Port = MailPort("MAILSTANDIN_POP3_PORT", 1110), Login = "helpdesk@localhost", Password = "helpdesk", Protocol = ServerType.POP3 });
			return mailbox;
		}

		public static async Task DropIntoMailbox(MimeMessage message)
		{
			using var imap = new ImapClient();
			await imap.ConnectAsync("127.0.0.1", MailPort("MAILSTANDIN_IMAP_PORT", 1143), SecureSocketOptions.None);
			await imap.AuthenticateAsync("helpdesk@localhost", "helpdesk");
			await imap.Inbox.AppendAsync(new MailKit.AppendRequest(message));
			await imap.DisconnectAsync(true);
		}

		/// <summary>
		/// The messages the SMTP stand-in took that match, once there are as many as expected (waits up to 10 s).
		/// </summary>
		public static async Task<List<MimeMessage>> SentMail(Func<MimeMessage, bool> match, int expected = 1)
		{
			var found = new List<MimeMessage>();
			for (var i = 0; i < 100 && found.Count < expected; i++, await Task.Delay(100))
				found = Directory.EnumerateFiles(SentMailFolder).Select(f => MimeMessage.Load(f)).Where(match).ToList();
			return found;
		}

		public static MimeMessage Mail(string from, string subject, string text)
		{
			var message = new MimeMessage { Subject = subject, MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("example.com"), Body = new TextPart("plain") { Text = text } };
			message.From.Add(MailboxAddress.Parse(from));
			message.To.Add(MailboxAddress.Parse("helpdesk@localhost"));
			return message;
		}
	}
}
