/*
 * Requests the reporting pages, CSV exports, calendar feed and dashboard JSON as the signed-in
 * administrator, and checks the figures shown for tickets each test creates. Each test builds its
 * own data, often in a new category or company named with a GUID. Rows are adjusted with SQL where
 * a count depends on dates or on time spent. The assertions match exact table rows or CSV lines,
 * so each report's column order is part of what is checked. The year-in-review tests move tickets
 * into 2020 and clear YearInReviewReport before requesting the page.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using static HelpDesk.Tests.TestApp;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Report pages, signed in as the seeded administrator.
	/// </summary>
	public class ReportsTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public ReportsTests(WebApplicationFactory<Program> factory) => _factory = factory;

		// A category of the test's own, so that a report filtered by it counts only the test's tickets.
		private static int NewCategory() => TicketCategories.CreateCategory("Reports " + Guid.NewGuid().ToString("N"), 0);

		// A user of a new company, named Ann Lee.
		private static (int CompanyId, int UserId) NewCompanyUser(string token)
		{
			var companyId = UserUtils.CreateCompany(0, "Co " + token);
			// The user is created without a welcome mail and attached to the new company, so
			// company reports count this user's tickets.
			return (companyId, UserUtils.AddNewUser("u" + token, "secret1", token + "@example.com", "Ann", "Lee", "", "", "", 0, sendWelcome: false, companyId: companyId));
		}

		[Fact]
		public async Task HomeListsTheReportsAndThePermissionsForm()
		{
			var page = await (await _factory.AdminClient()).GetAsync("/Reporting");
			Assert.Equal(HttpStatusCode.OK, page.StatusCode);
			var html = await page.Content.ReadAsStringAsync();
			Assert.Contains("href=\"/Reporting/TechnicianStat\"", html);
			Assert.Contains("action=\"/Reporting/SavePermissions\"", html);
			Assert.Contains("<select name=\"Summary\">", html);
		}

		[Fact]
		public async Task TechnicianStatsCountTheAssigneesTickets()
		{
			var client = await _factory.AdminClient();
			var (userId, _) = TestApp.AdminAndCategory();
			// The ticket is assigned to the admin, so the admin's row must show at least one
			// active ticket.
			await NewTicket("Mouse " + Guid.NewGuid(), assigneeUserId: userId);

			var page = await client.GetAsync("/Reporting/TechnicianStat");
			Assert.Equal(HttpStatusCode.OK, page.StatusCode);
			var html = await page.Content.ReadAsStringAsync();
			Assert.Contains("name=\"periodType\"", html);
			// The full name goes into the pattern unescaped. The third cell must be a number of 1
			// or more with no leading zero.
			Assert.Matches("<tr><td>" + UserUtils.GetUserFullName(userId) + @"</td><td>\d+</td><td>[1-9]\d*</td>\s+<td>", html); //active tickets > 0
		}

		[Fact]
		public async Task DynamicsCountsTodaysCreatedAndClosedTicketsOfTheCategory()
		{
			var client = await _factory.AdminClient();
			var (userId, _) = TestApp.AdminAndCategory();
			var categoryId = NewCategory();
			await NewTicket("Fan is noisy", userId, categoryId);
			// One ticket stays open and one is closed right away, both today and in a category no
			// other test uses.
			await TicketUtils.ChangeStatus(await NewTicket("Cable is loose", userId, categoryId), TicketStatus.Closed, userId);

			// With btnExcel=CSV the answer is a zip holding one CSV per chart.
			using var zip = new ZipArchive(await client.GetStreamAsync($"/Reporting/Dynamics?catSelect={categoryId}&btnExcel=CSV"));
			// Reads an entry, drops the trailing newline and takes the last line, which is the
			// most recent period.
			string LastRow(string entry) => new StreamReader(zip.GetEntry(entry)!.Open()).ReadToEnd().TrimEnd().Split('\n')[^1];
			// Today's row should show 2 created and 1 closed, and the active count should be 1.
			Assert.EndsWith(",2,1", LastRow("TicketsPerPeriod.csv"));
			Assert.EndsWith(",1", LastRow("ActiveTicketsPerPeriod.csv"));
		}

		[Fact]
		public async Task DeletedTicketIsInTheRecycleBin()
		{
			var client = await _factory.AdminClient();
			var (userId, categoryId) = TestApp.AdminAndCategory();
			var subject = "Spam " + Guid.NewGuid();
			await TicketUtils.DeleteTicketAsync(await NewTicket(subject, userId, categoryId));

			Assert.Contains(subject, await client.GetStringAsync("/Reporting/Deleted"));
		}

		[Fact]
		public async Task CompanyStatsCsvCountsTheCompanysTickets()
		{
			var client = await _factory.AdminClient();
			var (adminId, categoryId) = TestApp.AdminAndCategory();
			var token = Guid.NewGuid().ToString("N");
			var (_, userId) = NewCompanyUser(token);
			// Only Mouse is given time spent, 600 s. The expected 0h 5m 0s is 300 s, which is 600
			// s spread over the two tickets.
			Sql<int>("UPDATE hdIssues SET TimeSpentInSeconds=600 WHERE IssueID=@id", new { id = await NewTicket("Mouse", userId, categoryId) });
			await TicketUtils.ChangeStatus(await NewTicket("Screen", userId, categoryId), TicketStatus.Closed, adminId);

			var csv = await client.GetStringAsync("/Reporting/CompanyStat?btnExcel=CSV");
			// The leading \n makes the company name the first field of a line.
			Assert.Contains($"\nCo {token},2,1,1,0h 5m 0s,", csv); //submitted, closed, active, average time spent
		}

		[Fact]
		public async Task CompanyDepartmentBreakdownCountsTodaysTickets()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			var companyId = UserUtils.CreateCompany(0, "Co " + token);
			// The department is created or looked up by a name unique to this test, so its row
			// counts only this ticket.
			var userId = UserUtils.AddNewUser("d" + token, "secret1", token + "@example.com", "Dan", "Lee", "", "", "", 0, sendWelcome: false, companyId: companyId, departmentID: UserUtils.GetOrCreateDepartmentByName(0, "Dept " + token));
			await NewTicket("Keyboard", userId);

			//no dates: the last month up to today
			Assert.Contains($"<tr><td>Dept {token}</td><td>1</td><td>1</td></tr>", await client.GetStringAsync("/Reporting/CompanyStatDepartment?companyId=" + companyId));
		}

		[Fact]
		public async Task YearInReviewCountsTheRepliesOf2020()
		{
			var client = await _factory.AdminClient();
			var ticketId = await NewTicket("Old ticket");
			await client.PostAsync("/Ticket/AddComment", TestApp.Form(("ticketId", ticketId), ("tbNewComment", "Fixed")));
			// Moves the ticket and its comment to 2020-05-04 in one batch, and deletes the
			// YearInReviewReport rows of instance 0 before the page is requested.
			Sql<int>("UPDATE hdIssues SET IssueDate='2020-05-04' WHERE IssueID=@ticketId; UPDATE hdComments SET CommentDate='2020-05-04' WHERE IssueID=@ticketId; DELETE FROM YearInReviewReport WHERE InstanceID=0", new { ticketId });

			Assert.Matches(@"id=""totalReplies"">[1-9]\d*<", await client.GetStringAsync("/Reporting/2020"));
		}

		[Fact]
		public async Task YearInReviewCountsATicketUnderItsMonth()
		{
			var client = await _factory.AdminClient();
			Sql<int>("UPDATE hdIssues SET IssueDate='2020-11-10' WHERE IssueID=@ticketId; DELETE FROM YearInReviewReport WHERE InstanceID=0", new { ticketId = await NewTicket("November ticket") });

			// Ten numbers, each followed by a comma, cover January to October. The next number
			// must be 1 or more, and December follows it.
			Assert.Matches(@"id=""ticketsPerMonth"">(\d+, ){10}[1-9]\d*, \d+<", await client.GetStringAsync("/Reporting/2020")); //November is the 11th of 12
		}

		[Fact]
		public async Task SatisfactionCsvGivesTheCompanysRatedAndUnratedTickets()
		{
			var client = await _factory.AdminClient();
			var (_, categoryId) = TestApp.AdminAndCategory();
			var (companyId, userId) = NewCompanyUser(Guid.NewGuid().ToString("N"));
			var rated = await NewTicket("Rated", userId, categoryId);
			// One ticket is rated Good and one is left unrated. The CSV gives the requester as Ann
			// Lee and the rating in lowercase.
			await TicketUtils.RateTicket(rated, TicketRating.Good, 0);
			var unrated = await NewTicket("Unrated", userId, categoryId);

			var csv = await client.GetStringAsync($"/Reporting/Satisfaction?fromCompanyId={companyId}&btnExcel=CSV");
			Assert.Contains($"\n{rated},Rated,Ann Lee,good", csv);
			Assert.Contains($"\n{unrated},Unrated,Ann Lee,unrated", csv);
		}

		[Fact]
		public async Task TechnicianStatsCsvSumsTheTimeSpent()
		{
			var client = await _factory.AdminClient();
			var (userId, _) = TestApp.AdminAndCategory();
			var categoryId = NewCategory();
			// Two open tickets assigned to the admin get 1800 s and 1200 s. The sum of 3000 s is
			// printed as 00:50:00.
			foreach (var seconds in new[] { 1800, 1200 })
				Sql<int>("UPDATE hdIssues SET TimeSpentInSeconds=@seconds WHERE IssueID=@id", new { seconds, id = await NewTicket("Disk full", userId, categoryId, assigneeUserId: userId) });

			var csv = await client.GetStringAsync($"/Reporting/TechnicianStat?catSelect={categoryId}&btnExcel=CSV");
			Assert.Matches("\n" + UserUtils.GetUserFullName(userId) + ",0,2,0,[^,]*,[^,]*,[^,]*,00:50:00,", csv); //closed, active, overdue, ..., time spent
		}

		[Fact]
		public async Task AssetReportCountsTheTypesAssetsQuantityAndTickets()
		{
			var client = await _factory.AdminClient();
			var (userId, categoryId) = TestApp.AdminAndCategory();
			var type = "Scanner " + Guid.NewGuid().ToString("N");
			var typeId = Assets.AddType(type, 0);
			// S1 with 2 and S2 with 3 give a quantity of 5 over two assets. Only S2 is linked to a
			// ticket.
			Assets.AddAssetItem("S1", 0, typeId, 0, 2, "", "", "", 0, null);
			Assets.AddAssetToTicket(Assets.AddAssetItem("S2", 0, typeId, 0, 3, "", "", "", 0, null), null, await NewTicket("Scanner jams", userId, categoryId), 0);

			var html = await client.GetStringAsync("/Reporting/Assets?GroupByValue=0&btnBuild=1");
			Assert.Contains($"<tr><td>{type}</td><td>2</td><td>5</td><td>1</td></tr>", html); //assets, quantity, tickets
		}

		[Fact]
		public async Task DueCalendarFeedByItsSharedLinkListsTheDueTicket()
		{
			var client = await _factory.AdminClient();
			var (userId, _) = TestApp.AdminAndCategory();
			var categoryId = NewCategory();
			// Due three days from today at 10:00. Only the date part of DTSTART is asserted.
			var due = DateTime.Today.AddDays(3).AddHours(10);
			await NewTicket("Renew the certificate", userId, categoryId, dueDate: due);

			// getSharedLink=1 returns the feed URL as text. A client that is not signed in then
			// fetches that URL.
			var link = await client.GetStringAsync($"/Reporting/DueCalendar?getSharedLink=1&CategoryId={categoryId}");
			var anonymous = _factory.CreateClient();
			var ics = await anonymous.GetStringAsync(link);
			Assert.Contains("SUMMARY:Renew the certificate", ics);
			Assert.Contains($"DTSTART:{due:yyyyMMdd}T", ics);
			// Putting a 0 in front of the h value changes it, and the feed then answers 401.
			Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(link.Replace("&h=", "&h=0"))).StatusCode);
		}

		[Fact]
		public async Task DashboardJsonGivesTheTicketsResponseTime()
		{
			var client = await _factory.AdminClient();
			var (userId, _) = TestApp.AdminAndCategory();
			var categoryId = NewCategory();
			var ticketId = await NewTicket("Phone is dead", userId, categoryId);
			// Rounds now down to the whole hour and goes back 2 hours. A StartDate 75 minutes
			// later must come back as a ResponseTime of 75.
			var issued = DateTime.Now.Date.AddHours(DateTime.Now.Hour).AddHours(-2);
			Sql<int>("UPDATE hdIssues SET IssueDate=@issued, StartDate=@started WHERE IssueID=@ticketId", new { issued, started = issued.AddMinutes(75), ticketId });

			using var json = JsonDocument.Parse(await client.GetStringAsync($"/Reporting/DashboardJson?categoryId={categoryId}"));
			// The category is new, so issuesData must hold exactly this one ticket.
			var ticket = json.RootElement.GetProperty("issuesData").EnumerateArray().Single();
			Assert.Equal((ticketId, 75), (ticket.GetProperty("TicketID").GetInt32(), ticket.GetProperty("ResponseTime").GetInt32()));
		}

		[Fact]
		public async Task PermissionsResetGivesBackTheDefaultLevels()
		{
			var client = await _factory.AdminClient();
			// Posting only Summary=0 sets that report's level to 0. Posting reset=1 then brings
			// back the default level.
			await client.PostAsync("/Reporting/SavePermissions", new FormUrlEncodedContent(new Dictionary<string, string> { ["Summary"] = "0" }));
			Assert.Equal(0, Settings.Get(0).ReportPermissions["Summary"]);

			await client.PostAsync("/Reporting/SavePermissions", new FormUrlEncodedContent(new Dictionary<string, string> { ["reset"] = "1" }));
			Assert.Equal(2, Settings.Get(0).ReportPermissions["Summary"]); //technicians and managers
		}
	}
}
