/*
 * Runs the background jobs directly, one call each, on tickets that the tests create and
 * back-date, then checks the database rows the jobs leave behind. Every subject, rule name and log
 * entry carries the per-instance _token, so rows from other tests and earlier runs don't match the
 * queries or the automation rule. The jobs read the object returned by Settings.Get(0). Each test
 * that changes a threshold on it sets the threshold back to 0 in a finally block. The constructor
 * builds the web host first, so Startup has run before any job method is called.
 */
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using static HelpDesk.Tests.TestApp;

namespace HelpDesk.Tests
{
	/// <summary>
	/// The background jobs Startup runs (PeriodicTask.Run), each called once on tickets of its own, against the database
	/// stand-in and the SMTP stand-in that .ci/run starts.
	/// </summary>
	public class JobsTests : IClassFixture<WebApplicationFactory<Program>>
	{
		/// <summary>
		/// Holds 32 hex digits. xUnit creates a new instance of the class for each test, so every
		/// test gets its own token.
		/// </summary>
		private readonly string _token = Guid.NewGuid().ToString("N");

		public JobsTests(WebApplicationFactory<Program> factory)
		{
			// The returned client is not used. Creating it starts the host, which runs Startup.
			factory.CreateClient();
			TestApp.UseMailStandIns();
		}

		/// <summary>
		/// The value -2 is this helper's own marker for a ticket row that no longer exists. The
		/// purge test uses it to see that a ticket has been wiped.
		/// </summary>
		private static int Status(int ticketId) => Sql<int?>("SELECT StatusID FROM hdIssues WHERE IssueID=@ticketId", new { ticketId }) ?? -2;

		//a ticket last updated that many days ago
		private async Task<int> Ticket(string subject, int statusId, double daysAgo)
		{
			var ticketId = await NewTicket(subject + " " + _token);
			// LastUpdated is moved back in whole minutes, so fractions of a day work: 5 days gives
			// -7200, 0.5 gives -720 (12 hours) and 0.05 gives -72. The Updated* flags mark the
			// ticket as last touched by the performer, not by the user.
			Sql<int>("UPDATE hdIssues SET StatusID=@statusId, UpdatedByPerformer=1, UpdatedByUser=0, UpdatedForTechView=0, LastUpdated=DATEADD(minute, @minutes, GETDATE()) WHERE IssueID=@ticketId",
				new { ticketId, statusId, minutes = (int)(-daysAgo * 24 * 60) });
			return ticketId;
		}

		[Fact]
		public async Task AutoCloserClosesAnsweredTicketsIdleLongerThanTheSetting()
		{
			var idle = await Ticket("Idle", 2, 5);
			var recent = await Ticket("Recent", 2, 1);
			// The idle ticket was updated 5 days ago and the recent one 1 day ago, so a 3-day
			// limit falls between them.
			Settings.Get(0).DaysToCloseAfter = 3;
			try
			{
				await TicketAutoCloser.FindAndCloseTickets(CancellationToken.None);
			}
			finally
			{
				Settings.Get(0).DaysToCloseAfter = 0;
			}
			// The idle ticket is expected to move from status 2 to 3, while the recent one keeps
			// 2.
			Assert.Equal((3, 2), (Status(idle), Status(recent)));
		}

		[Fact]
		public async Task OldClosedTicketsGoToTheRecycleBinAndAreWipedFromItAfterTwoWeeks()
		{
			var old = await Ticket("Old", 3, 30);
			var recent = await Ticket("Recent", 3, 2);
			// A 10-day limit falls between the closed ticket from 30 days ago and the one from 2
			// days ago.
			Settings.Get(0).DaysToDeleteAfter = 10;
			try
			{
				await TicketAutoCloser.DeleteClosedTickets(CancellationToken.None);
			}
			finally
			{
				Settings.Get(0).DaysToDeleteAfter = 0;
			}
			Assert.Equal((-1, 3), (Status(old), Status(recent)));

			// This ticket is already in the bin with status -1 and was last updated 20 days ago.
			// After the purge its row is gone (-2). The ticket old, moved to the bin just above,
			// is still there.
			var deletedLongAgo = await Ticket("Deleted", -1, 20);
			await PurgeDeletedTicketsJob.PurgeDeletedTickets(CancellationToken.None);
			Assert.Equal((-2, -1), (Status(deletedLongAgo), Status(old)));
		}

		[Fact]
		public async Task NotUpdatedRuleActsOnceOnEachStaleTicket()
		{
			var rule = new AutomationRule { RuleName = _token, Type = TriggerType.TicketNotUpdated, MatchType = ConditionsMatchType.All };
			// In a $$ raw string, single braces are literal JSON and {{_token}} is the
			// interpolation, so the subject condition only matches this test's tickets. With
			// MatchType All, a ticket needs both: no update for over 2 hours and the token in its
			// subject.
			rule.UpdateActionsAndContidionsFromJson($$"""[{"Type":"NotUpdatedCondition","NotUpdatedHours":2},{"Type":"SubjectContainsCondition","Text":"{{_token}}"}]""",
				"""[{"Type":"SetPriorityAction","Priority":2}]""", null);
			rule.SaveToDb();
			try
			{
				var stale = await Ticket("Stale", 1, 0.5);
				// The stale ticket was updated 12 hours ago and the fresh one 72 minutes ago, one
				// on each side of the 2-hour condition.
				var fresh = await Ticket("Fresh", 1, 0.05);
				await AutomationJob.Run(CancellationToken.None);
				Assert.Equal((2, 0), (TicketUtils.GetTicketBasicInfo(stale).Priority, TicketUtils.GetTicketBasicInfo(fresh).Priority));

				// The priority is put back to 0 by hand. If the second run leaves it at 0, the
				// rule did not act on the same ticket again.
				Sql<int>("UPDATE hdIssues SET Priority=0 WHERE IssueID=@stale", new { stale });
				await AutomationJob.Run(CancellationToken.None);
				Assert.Equal(0, TicketUtils.GetTicketBasicInfo(stale).Priority);
			}
			finally
			{
				// The rule is deleted even when an assertion fails, so the saved rule doesn't
				// outlive the test.
				AutomationRule.DeleteRuleById(rule.RuleID, 0);
			}
		}

		[Fact]
		public async Task SchedulerCreatesTheWeeklyTicketLinkedToItsOriginal()
		{
			var original = await Ticket("Weekly backup check", 1, 0);
			//schedules are saved by the recurring-ticket form, which the trial version refuses
			Sql<int>("INSERT INTO hdIssueSchedule (IssueID, FreqType, FirstRecurrenceDate, PrevRepeatsCount, ReopenOriginal) VALUES (@original, 7, DATEADD(day, -7, GETDATE()), 0, 0)", new { original });
			try
			{
				await TicketScheduler.CreateScheduledTicketsAsync(CancellationToken.None);
				var created = 0;
				// Polls up to 50 times at 200 ms, about 10 seconds, because the hdScheduledIssues
				// row may appear after the job call returns. The loop stops at the first nonzero
				// id, and the delay runs in the increment step.
				for (var i = 0; i < 50 && created == 0; i++, await Task.Delay(200))
					created = Sql<int>("SELECT ScheduledIssueID FROM hdScheduledIssues WHERE OriginalIssueID=@original", new { original });

				Assert.Equal("Weekly backup check " + _token, TicketUtils.GetTicketBasicInfo(created).Subject);
				Assert.Equal(1, Sql<int>("SELECT PrevRepeatsCount FROM hdIssueSchedule WHERE IssueID=@original", new { original }));
			}
			finally
			{
				TicketScheduler.DeleteScheduleById(original);
			}
		}

		[Fact]
		public async Task SchedulerWaitsForTheFirstDayOfADailySchedule()
		{
			var original = await Ticket("Daily standup", 1, 0);
			// The first date is 3 days ahead, so the schedule is not due yet.
			Sql<int>("INSERT INTO hdIssueSchedule (IssueID, FreqType, FirstRecurrenceDate, PrevRepeatsCount, ReopenOriginal) VALUES (@original, 1, DATEADD(day, 3, GETDATE()), 0, 0)", new { original });
			try
			{
				await TicketScheduler.CreateScheduledTicketsAsync(CancellationToken.None);
				// Waits 2 seconds before counting, so that a row created late would still be
				// counted.
				await Task.Delay(2000);
				Assert.Equal(0, Sql<int>("SELECT COUNT(*) FROM hdScheduledIssues WHERE OriginalIssueID=@original", new { original }));
			}
			finally
			{
				TicketScheduler.DeleteScheduleById(original);
			}
		}

		[Fact]
		public async Task ScheduledSummaryIsMailedToTheAdminsOnceAMonth()
		{
			var (adminId, _) = TestApp.AdminAndCategory();
			// Starts one second earlier, which leaves a margin when the mail's Date is compared
			// with start.
			var start = DateTimeOffset.Now.AddSeconds(-1);
			ReportScheduler.SaveReportSchedule(new SummaryReportModel(0, adminId) { PeriodType = ReportPeriod.Last30Days }.ToXml(), 0);
			try
			{
				// The job is called twice, and Assert.Single below expects one mail from both
				// calls together: a monthly report must not go out again on the second run.
				await ReportScheduler.SendReports();
				await ReportScheduler.SendReports();
				var mail = Assert.Single(await TestApp.SentMail(m => m.Subject == "Your monthly helpdesk report" && m.Date >= start));
				Assert.Equal(UserUtils.GetUserInfoById(adminId).Email, mail.Headers["X-RcptTo"]);
				Assert.Contains(mail.Attachments, a => a.ContentDisposition.FileName == "report.html");
			}
			finally
			{
				ReportScheduler.DeleteReportSchedule(0);
			}
		}

		[Fact]
		public async Task PurgesRemoveOldLogEntriesAndUnusedTagsOnly()
		{
			// Adds one entry 200 days old and one 10 days old; PurgeLog is expected to keep only
			// the recent one. The LIKE pattern ends with the token, so the query only sees these
			// two entries.
			Sql<int>("INSERT INTO AuditLog (InstanceID, Description, Date) VALUES (0, @old, DATEADD(day, -200, GETDATE())), (0, @recent, DATEADD(day, -10, GETDATE()))",
				new { old = "old " + _token, recent = "recent " + _token });
			AuditLog.PurgeLog();
			Assert.Equal("recent " + _token, Sql<string>("SELECT Description FROM AuditLog WHERE Description LIKE @like", new { like = "%" + _token }));

			var ticketId = await Ticket("Tagged", 1, 0);
			await TagUtils.TagTicket(0, "used" + _token, ticketId, 0);
			// TagTicket returns the tag id that UnTagTicket takes. The unused tag therefore exists
			// but is on no ticket when DeleteUnusedTags runs.
			TagUtils.UnTagTicket(ticketId, await TagUtils.TagTicket(0, "unused" + _token, ticketId, 0));
			await TagUtils.DeleteUnusedTags();
			Assert.Equal("used" + _token, Sql<string>("SELECT Name FROM hdTags WHERE Name LIKE @like", new { like = "%" + _token }));
		}
	}
}
