/*
 * Tests that the administrator's settings pages store what their forms post and that the stored
 * values take effect, against one program instance shared by the whole class through
 * ClientIpFactory. Each test signs in with the factory's admin client, posts forms, then checks
 * the live Settings.Get(0) object, other pages, or helpers such as AddWorkDays and UpdatePassword.
 * The settings are shared state, so each test saves or fixes the values it changes and writes them
 * back in a finally block. Some tests assert after that block that the write-back worked. The IP
 * tests use the X-Test-IP header to choose the client address the program sees.
 */
using System.Net;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static HelpDesk.Tests.TestApp;

namespace HelpDesk.Tests
{
	/// <summary>
	/// The program with the client address taken from an X-Test-IP header (the test server sets none), for the IP allow-list.
	/// </summary>
	public class ClientIpFactory : WebApplicationFactory<Program>
	{
		/// <summary>
		/// Registering the filter as an IStartupFilter puts its middleware ahead of the program's
		/// own pipeline.
		/// </summary>
		protected override void ConfigureWebHost(IWebHostBuilder builder) =>
			builder.ConfigureServices(s => s.AddTransient<IStartupFilter, ClientIpFilter>());

		class ClientIpFilter : IStartupFilter
		{
			/// <summary>
			/// The middleware is added before next(app) builds the program's pipeline, so every
			/// later middleware, the IP allow-list among them, sees the header's address.
			/// </summary>
			public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
			{
				app.Use((ctx, go) =>
				{
					ctx.Connection.RemoteIpAddress = IPAddress.Parse(ctx.Request.Headers["X-Test-IP"].FirstOrDefault() ?? "127.0.0.1");
					return go(ctx);
				});
				next(app);
			};
		}
	}

	/// <summary>
	/// Admin settings pages (general, e-mail, password policy, IP allow-list, holidays, mailboxes), signed in as the seeded administrator.
	/// Each test puts back what it changed: the settings are the shared instance's.
	/// </summary>
	public class AdminSettingsTests : IClassFixture<ClientIpFactory>
	{
		private readonly ClientIpFactory _factory;

		public AdminSettingsTests(ClientIpFactory factory) => _factory = factory;

		[Fact]
		public async Task GeneralAndEmailSettingsKeepWhatTheFormPosted()
		{
			var client = await _factory.AdminClient();
			var s = Settings.Get(0);
			// These values are saved before any change so that the finally block can post them
			// back.
			var (title, secret, saml, subject, unreg) = (s.Title, s.AutoLoginSharedSecret, s.SamlEndpoint, s.EmailTemplates.EmailSubjectTemplate, s.MailCheckerAllowUnregisteredUsers);
			var (server, port) = (s.SMTPServer, s.SMTPPort);
			try
			{
				var logo = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");
				var form = new MultipartFormDataContent
				{
					{ new StringContent("Settings test desk"), "Title" }, { new StringContent("secret-for-test"), "AutoLoginSharedSecret" },
					{ new StringContent("https://idp.test/sso"), "SamlEndpoint" }, { new ByteArrayContent(logo), "fileLogo", "logo.png" }
				};
				Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Admin/GeneralSettings", form)).StatusCode);
				// The form's fields land on the same Settings instance s, so reading s again shows
				// them without fetching the settings anew.
				Assert.Equal(("Settings test desk", "secret-for-test", "https://idp.test/sso"), (s.Title, s.AutoLoginSharedSecret, s.SamlEndpoint));
				Assert.Equal(logo, await client.GetByteArrayAsync("/File/LogoImage"));

				await client.PostAsync("/Admin/Email", Form(("EmailTemplates.EmailSubjectTemplate", "[Test] #Subject#"), ("MailCheckerAllowUnregisteredUsers", "true"), ("SmtpSettings", "custom")));
				Assert.Equal(("[Test] #Subject#", true), (s.EmailTemplates.EmailSubjectTemplate, s.MailCheckerAllowUnregisteredUsers));
				// btnResetTemplate discards the custom subject, and the next assertion expects the
				// default RE: #Subject# back.
				await client.PostAsync("/Admin/Email", Form(("btnResetTemplate", "1"), ("MailCheckerAllowUnregisteredUsers", "false"), ("SmtpSettings", "custom")));
				Assert.Equal("RE: #Subject#", s.EmailTemplates.EmailSubjectTemplate);
				var test = await client.PostAsync("/Admin/Email", Form(("testsmtp", "1"), ("hiddenTestEmail", "ops@example.com"), ("SMTPServer", "127.0.0.1"), ("SMTPPort", "1"), ("SmtpSettings", "custom")));
				Assert.Contains("ERROR sending email", await test.Content.ReadAsStringAsync());
			}
			finally
			{
				// Null saved values are posted as empty strings, and removeLogo drops the logo
				// that the test uploaded.
				await client.PostAsync("/Admin/GeneralSettings", new MultipartFormDataContent
				{
					{ new StringContent(title ?? ""), "Title" }, { new StringContent(secret ?? ""), "AutoLoginSharedSecret" }, { new StringContent(saml ?? ""), "SamlEndpoint" }, { new StringContent("true"), "removeLogo" }
				});
				await client.PostAsync("/Admin/Email", Form(("EmailTemplates.EmailSubjectTemplate", subject), ("MailCheckerAllowUnregisteredUsers", unreg.ToString()),
					("SMTPServer", server ?? ""), ("SMTPPort", port.ToString()), ("SmtpSettings", "custom")));
			}
			// This runs after the finally block, to show that the restoring post removed the logo.
			Assert.Null(s.LogoImage);
		}

		[Fact]
		public async Task PasswordPolicyIsEnforcedWhenAPasswordIsSet()
		{
			var client = await _factory.AdminClient();
			var (userId, _) = TestApp.AdminAndCategory();
			try
			{
				// The policy asks for at least 12 characters with lowercase letters, digits and
				// special characters, but no uppercase.
				await client.PostAsync("/Admin/PswPolicy", Form(("MinLength", "12"), ("Lowercase", "true"), ("Uppercase", "false"), ("Numbers", "true"), ("SpecialChars", "true")));
				Assert.Contains("value=\"12\"", await client.GetStringAsync("/Admin/PswPolicy"));
				// short1! has 7 characters, under the minimum; longenough123 is long enough but
				// lacks a special character; only longenough123! meets every rule.
				Assert.False(UserUtils.UpdatePassword(userId, 0, "short1!", false, false));
				Assert.False(UserUtils.UpdatePassword(userId, 0, "longenough123", false, false));
				Assert.True(UserUtils.UpdatePassword(userId, 0, "longenough123!", false, false));
			}
			finally
			{
				// The password is set back to admin first, then the policy is reposted with fixed
				// values: 8 characters with lowercase, uppercase and digits.
				UserUtils.UpdatePassword(userId, 0, "admin", true, false);
				await client.PostAsync("/Admin/PswPolicy", Form(("MinLength", "8"), ("Lowercase", "true"), ("Uppercase", "true"), ("Numbers", "true"), ("SpecialChars", "false")));
			}
		}

		[Fact]
		public async Task IpAllowListRefusesOtherAddressesUntilLifted()
		{
			var client = await _factory.AdminClient();
			// This reads the allow-list page as if sent from ip; a refused address gets only the
			// refusal text, not the form.
			async Task<string> From(string ip)
			{
				var request = new HttpRequestMessage(HttpMethod.Get, "/Admin/IpRestrictions");
				request.Headers.Add("X-Test-IP", ip);
				return await (await client.SendAsync(request)).Content.ReadAsStringAsync();
			}
			try
			{
				await client.PostAsync("/Admin/IpRestrictions", Form(("IpRestrictions", "127.0.0.1\nnot an address\n10.0.0.0/8")));
				Assert.Equal("127.0.0.1/32\n10.0.0.0/8", Settings.Get(0).IPRestrictions);
				Assert.Equal("Your IP is not allowed in this helpdesk", await From("192.0.2.7"));
				Assert.Contains("name=\"IpRestrictions\"", await From("10.1.2.3"));
			}
			finally
			{
				// An empty list lifts the restriction, and the check after the block shows the
				// same outside address is let in again.
				await client.PostAsync("/Admin/IpRestrictions", Form(("IpRestrictions", "")));
			}
			Assert.Contains("name=\"IpRestrictions\"", await From("192.0.2.7"));
		}

		[Fact]
		public async Task IpAllowListTakesASingleIpv6AddressAsThatOneHost()
		{
			var client = await _factory.AdminClient();
			var request = new HttpRequestMessage(HttpMethod.Get, "/Admin/IpRestrictions");
			request.Headers.Add("X-Test-IP", "2001:db8::2");
			try
			{
				await client.PostAsync("/Admin/IpRestrictions", Form(("IpRestrictions", "127.0.0.1\n2001:db8::1")));
				// The single IPv6 address is stored as a /128 host, so its neighbour 2001:db8::2
				// is refused.
				Assert.Equal("127.0.0.1/32\n2001:db8::1/128", Settings.Get(0).IPRestrictions);
				Assert.Equal("Your IP is not allowed in this helpdesk", await (await client.SendAsync(request)).Content.ReadAsStringAsync());
			}
			finally
			{
				await client.PostAsync("/Admin/IpRestrictions", Form(("IpRestrictions", "")));
			}
		}

		[Fact]
		public async Task CustomHolidayIsSkippedByTheDueDateUntilDeleted()
		{
			var client = await _factory.AdminClient();
			var s = Settings.Get(0);
			var (from, to) = (s.WorkHourFrom, s.WorkHourTo);
			// 3 January 2031 is a Friday, and the custom holiday, 6 January, is the Monday after
			// it.
			var friday = new DateTime(2031, 1, 3);
			try
			{
				await client.PostAsync("/Admin/GeneralSettings", new MultipartFormDataContent { { new StringContent("900"), "WorkHourFrom" }, { new StringContent("1700"), "WorkHourTo" } });
				await client.PostAsync("/Admin/CustomHolidays", Form(("date", "2031-01-06")));
				Assert.Contains("2031-01-06", await client.GetStringAsync("/Admin/CustomHolidays"));
				// With the Monday a holiday, one work day after Friday skips the weekend and that
				// Monday: 3 January plus 4 days is Tuesday 7 January.
				Assert.Equal(friday.AddDays(4), friday.AddWorkDays(1, s));
			}
			finally
			{
				await client.PostAsync("/Admin/DeleteHoliday", Form(("date", "2031-01-06")));
				// Saved work hours that were null are posted as empty strings.
				await client.PostAsync("/Admin/GeneralSettings", new MultipartFormDataContent { { new StringContent(from?.ToString() ?? ""), "WorkHourFrom" }, { new StringContent(to?.ToString() ?? ""), "WorkHourTo" } });
			}
			Assert.DoesNotContain(new DateTime(2031, 1, 6), s.CustomHolidays);
			// With the holiday gone, one work day after Friday is Monday, 3 days on.
			Assert.Equal(friday.AddDays(3), friday.AddWorkDays(1, s));
		}

		[Fact]
		public async Task MailboxSignInErrorIsShownAsText()
		{
			var client = await _factory.AdminClient();
			// The error code and description come back in the page with < and > HTML-encoded, so
			// the description shows as text.
			Assert.Contains("access_denied The user declined &lt;consent&gt;", await client.GetStringAsync("/Admin/O365Callback?error=access_denied&error_description=The+user+declined+%3Cconsent%3E"));
		}

		[Fact]
		public async Task MailboxIsAddedEditedWithoutItsPasswordDisabledTestedAndDeleted()
		{
			var client = await _factory.AdminClient();
			// A fresh login value marks the test's mailbox so it can be picked out from the
			// instance's other mailboxes.
			var token = Guid.NewGuid().ToString("N");
			await client.PostAsync("/Admin/SaveEmailServer", Form(("InstanceID", "0"), ("Protocol", "0"), ("HostName", "127.0.0.1"), ("Port", "9"), ("Login", token), ("Password", "pop-secret")));
			var server = Settings.Get(0).MailServers.Single(m => m.Login == token);
			try
			{
				Assert.Contains(token, await client.GetStringAsync("/Admin/EmailServers"));
				// The second save uses protocol 1, port 1 and an empty password; the next
				// assertion expects IMAP and the new port, while the empty password keeps the
				// stored pop-secret.
				await client.PostAsync("/Admin/SaveEmailServer", Form(("InstanceID", "0"), ("ServerID", server.ServerID.ToString()!), ("Protocol", "1"), ("HostName", "127.0.0.1"), ("Port", "1"), ("Login", token), ("Password", "")));
				server = Settings.Get(0).MailServers.Single(m => m.Login == token);
				Assert.Equal((ServerType.IMAP, 1, "pop-secret", false), (server.Protocol, server.Port, server.Password, server.Disabled));

				await client.PostAsync("/Admin/SaveEnabled", Form(("serverId", server.ServerID.ToString()!), ("enabled", "false")));
				Assert.True(Settings.Get(0).MailServers.Single(m => m.Login == token).Disabled);

				var test = await client.PostAsync("/Admin/TestEmailServer", Form(("ServerID", server.ServerID.ToString()!)));
				var json = await test.Content.ReadAsStringAsync();
				Assert.Contains("\"success\":false", json);
				Assert.Contains("Error connecting to server", json);
			}
			finally
			{
				// The mailbox is deleted in the finally block, and the assertion after it shows no
				// mailbox with the token is left.
				await client.GetAsync("/Admin/DeleteEmailServer?serverId=" + server.ServerID);
			}
			Assert.DoesNotContain(Settings.Get(0).MailServers, m => m.Login == token);
		}
	}
}
