/*
 * Signs in as the seeded administrator without following redirects and reads two CSV exports as
 * raw bytes. The user list is checked for its UTF-8 BOM, its sep=, line, its header and the
 * admin's row; the ticket export is checked for the priority name in the column its header names.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Exports through the real Startup, against the database stand-in that .ci/run starts (seeded administrator admin/admin).
	/// </summary>
	public class ExportTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public ExportTests(WebApplicationFactory<Program> factory) => _factory = factory;

		[Fact]
		public async Task UserListExportsAsCsvReadFromTheDatabase()
		{
			// Redirects are not followed, so the login's redirect status can be asserted.
			var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
			var login = await client.LogIn("admin", "admin");
			Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);

			var bytes = await client.GetByteArrayAsync("/Admin/UsersCsv");
			Assert.Equal(Encoding.UTF8.GetPreamble(), bytes.Take(3)); //Excel reads it as UTF-8
			// Decoding starts after the 3-byte BOM, and rows are split on CRLF.
			var lines = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Split("\r\n");
			Assert.Equal("sep=,", lines[0]);
			Assert.StartsWith("UserID,Username,Email,FirstName,LastName,CompanyName,Phone,Location,Disabled,Administrator,", lines[1]);
			// Fields are read by position after the header: 2 email, 3 first name, 8 Disabled, 9
			// Administrator.
			var admin = lines.Single(l => l.Contains(",admin,")).Split(',');
			Assert.Equal(("admin@localhost", "Admin", "False", "True"), (admin[2], admin[3], admin[8], admin[9])); //bit columns mapped to bool
		}

		[Fact]
		public async Task TicketExportNamesThePriority()
		{
			var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
			await client.LogIn("admin", "admin");
			var subject = "Export " + Guid.NewGuid().ToString("N");
			var ticketId = await TestApp.NewTicket(subject);
			// Priority is set to 1 straight in SQL, and the export must show it as High.
			TestApp.Sql<int>("UPDATE hdIssues SET Priority=1 WHERE IssueID=@ticketId", new { ticketId });

			var lines = Encoding.UTF8.GetString(await client.GetByteArrayAsync("/Admin/Export?exportMode=all")).Split("\r\n");
			// The column is found by its header name in the second line, not by a fixed position.
			var priority = Array.IndexOf(lines[1].Split(','), "Priority");
			Assert.Equal("High", lines.Single(l => l.StartsWith(subject + ",")).Split(',')[priority]);
		}
	}
}
