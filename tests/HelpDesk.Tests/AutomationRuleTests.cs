/*
 * Tests automation rules and custom ticket statuses against the app's database, partly through
 * business-layer calls and partly through the admin pages an admin client posts to. Rules are
 * built either in code, from condition and action JSON, or from the form the rule editor posts
 * (RuleForm). They are found again by their GUID name and deleted in finally so later tickets
 * aren't touched by them. Some tests run a rule directly on a ticket snapshot with
 * ProcessRuleAsync, which returns whether the conditions held. Others let ticket creation, a
 * comment, the editor's test run or the overdue job fire it.
 */
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using Jitbit.Utils;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Automation rules and ticket statuses as the app stores and reads them (the host is started for the database
	/// stand-in that .ci/run starts).
	/// </summary>
	public class AutomationRuleTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		/// <summary>
		/// The client is made only to start the host before any business-layer call; it is not
		/// kept.
		/// </summary>
		public AutomationRuleTests(WebApplicationFactory<Program> factory) => (_factory = factory).CreateClient();

		//what the rule editor posts to SaveRule: each setting as the string its input holds
		private static FormUrlEncodedContent RuleForm(string name, TriggerType trigger, string conditions, string actions, params (string, string)[] more) =>
			new(new Dictionary<string, string>
			{
				["id"] = "0", ["name"] = name, ["TriggerType"] = ((int)trigger).ToString(), ["NestedTriggerType"] = "-1", ["MatchType"] = "0",
				["hdnConditions"] = conditions, ["hdnActions"] = actions, ["hdnElseActions"] = "[]"
			}.Concat(more.Select(m => KeyValuePair.Create(m.Item1, m.Item2))));

		/// <summary>
		/// Single: the GUID name must match exactly one rule of instance 0, so a leftover rule with
		/// the same name fails the lookup.
		/// </summary>
		private static AutomationRule RuleNamed(string name) => AutomationRule.GetRulesByInstanceId(0).Single(r => r.RuleName == name);

		[Fact]
		public async Task RuleRunsItsActionsWhenConditionsMatchAllOrAnyElseItsElseActions()
		{
			var token = Guid.NewGuid().ToString("N");
			// One condition looks for the token in the subject and one in the body. Every ticket
			// here has it in the subject, so the body decides under All.
			var conditions = $$"""[{"Type":"SubjectContainsCondition","Text":"{{token}}"},{"Type":"BodyContainsCondition","Text":"{{token}}"}]""";
			var rule = new AutomationRule { RuleName = token, Type = TriggerType.TicketCreated, MatchType = ConditionsMatchType.All };
			rule.UpdateActionsAndContidionsFromJson(conditions, """[{"Type":"SetPriorityAction","Priority":2}]""", null);
			rule.SaveToDb();
			var (userId, categoryId) = TestApp.AdminAndCategory();
			// Each ticket gets the token in its subject and the given body; KB suggestions are
			// skipped.
			Task<int> NewTicket(string body) => TicketUtils.AddNewTicketAsync(userId, categoryId, "Printer " + token, body, 0, 0, skipGettingKBSuggestions: true);
			int ticketId;
			try
			{
				Assert.Equal(2, TicketUtils.GetTicketBasicInfo(await NewTicket("It says " + token)).Priority); //all conditions hold
				ticketId = await NewTicket("no code");
				Assert.Equal(0, TicketUtils.GetTicketBasicInfo(ticketId).Priority); //one fails

				// Reloaded from the database and saved again, so the stored rule is the one
				// switched to Any.
				rule = AutomationRule.GetRuleById(0, rule.RuleID);
				rule.MatchType = ConditionsMatchType.Any;
				rule.SaveToDb();
				Assert.Equal(2, TicketUtils.GetTicketBasicInfo(await NewTicket("no code")).Priority); //one holds
			}
			finally
			{
				// Deleted before the else check below, which runs the in-memory rule directly on
				// the ticket whose body lacks the token.
				AutomationRule.DeleteRuleById(rule.RuleID, 0);
			}

			// Back to All with no actions and an else-action of priority 1. The rule reports false
			// for the unmatched ticket, yet the else-action still sets its priority.
			rule.MatchType = ConditionsMatchType.All;
			rule.UpdateActionsAndContidionsFromJson(conditions, null, """[{"Type":"SetPriorityAction","Priority":1}]""");
			Assert.False(await rule.ProcessRuleAsync(AutomationTicketInfo.Create(TicketUtils.GetTicketBasicInfo(ticketId))));
			Assert.Equal(1, TicketUtils.GetTicketBasicInfo(ticketId).Priority); //else-actions
		}

		[Fact]
		public async Task CustomStatusIsOfferedOnlyInItsCategories()
		{
			var token = Guid.NewGuid().ToString("N");
			var otherCategoryId = TicketCategories.CreateCategory(token, 0);
			// Any existing category other than the new one; the status is bound to that category
			// only.
			var categoryId = TicketCategories.GetCategories(0).First(c => c.CategoryID != otherCategoryId).CategoryID;
			var status = new EditCustomStatusModel { Name = token, ButtonCaption = token, Categories = { categoryId } };
			status.SaveToDb(0);
			try
			{
				Assert.Equal(token, TicketStatuses.GetStatus(status.StatusID, 0).Name);
				Assert.Contains(TicketStatuses.GetStatuses(0, categoryId), s => s.StatusID == status.StatusID);
				Assert.DoesNotContain(TicketStatuses.GetStatuses(0, otherCategoryId), s => s.StatusID == status.StatusID);
				Assert.False(TicketStatuses.IsStatusAllowed(status.StatusID, otherCategoryId, 0));
				// Closed is allowed in the new category all the same.
				Assert.True(TicketStatuses.IsStatusAllowed(TicketStatus.Closed, otherCategoryId, 0));
			}
			finally
			{
				// The status is removed before its category is deleted.
				TicketStatuses.DeleteCustomStatus(status.StatusID, 0);
				await TicketCategories.DeleteCategory(otherCategoryId);
			}
		}

		[Fact]
		public async Task RuleSavedFromTheEditorRunsWhenATicketIsUpdated()
		{
			var token = Guid.NewGuid().ToString("N");
			var client = await _factory.AdminClient();
			// Priority is posted as the string "2", the way the editor's inputs hold it.
			await client.PostAsync("/Admin/SaveRule", RuleForm(token, TriggerType.TicketUpdated,
				$$"""[{"Type":"LatestCommentContainsCondition","NOT":false,"Text":"{{token}}","SubmitterRepliesOnly":false}]""",
				$$"""[{"Type":"SetPriorityAction","Priority":"2"},{"Type":"AddTagAction","Tag":"{{token}}","Remove":false}]"""));
			var rule = RuleNamed(token);
			var ticketId = await TestApp.NewTicket("Fan " + token);
			try
			{
				// The editor page shows the saved condition text back as an input value.
				Assert.Contains($"value=\"{token}\"", await client.GetStringAsync("/Admin/EditRule/" + rule.RuleID));
				// A comment without the token leaves priority at 0. One with it sets priority 2
				// and adds the token as a tag.
				await client.PostAsync("/Ticket/AddComment", new FormUrlEncodedContent(new Dictionary<string, string> { ["ticketId"] = ticketId.ToString(), ["tbNewComment"] = "Still loud" }));
				Assert.Equal(0, TicketUtils.GetTicketBasicInfo(ticketId).Priority);
				await client.PostAsync("/Ticket/AddComment", new FormUrlEncodedContent(new Dictionary<string, string> { ["ticketId"] = ticketId.ToString(), ["tbNewComment"] = "Code " + token }));
				Assert.Equal(2, TicketUtils.GetTicketBasicInfo(ticketId).Priority);
				Assert.Contains(token, TagUtils.GetTicketTags(ticketId).Select(t => t.Name));
			}
			finally
			{
				AutomationRule.DeleteRuleById(rule.RuleID, 0);
			}
		}

		[Fact]
		public async Task OverdueRuleFromTheJobActsOnceWithTheActionsAfterItsReply()
		{
			var token = Guid.NewGuid().ToString("N");
			var rule = new AutomationRule { RuleName = token, Type = TriggerType.TicketOverdue };
			// The 1-hour threshold and the token in the subject pick out only this test's tickets:
			// due 2 hours ago matches, due half an hour ago does not.
			rule.UpdateActionsAndContidionsFromJson($$"""[{"Type":"OverdueCondition","OverdueHours":1},{"Type":"SubjectContainsCondition","Text":"{{token}}"}]""",
				$$"""[{"Type":"AddReplyAction","NotificationText":"Any news?"},{"Type":"AddTagAction","Tag":"{{token}}"}]""", null);
			rule.SaveToDb();
			async Task<int> Ticket(double hoursOverdue)
			{
				var ticketId = await TestApp.NewTicket("Heater " + token);
				// The due date is moved that many hours into the past on the instance's clock.
				await TicketUtils.ChangeTicketDueDate(ticketId, 0, DateTimeUtils.GetCurrTime(0).AddHours(-hoursOverdue), 0);
				return ticketId;
			}
			var (late, barelyLate) = (await Ticket(2), await Ticket(0.5));
			int Replies(int ticketId) => TestApp.Sql<int>("SELECT COUNT(*) FROM hdComments WHERE IssueID=@ticketId AND Body LIKE '%Any news?%'", new { ticketId });
			try
			{
				// The job runs twice, yet the late ticket must still have just one reply, so an
				// overdue ticket is acted on once; the barely late one gets none.
				await AutomationJob.ProcessIssuesAsync(TriggerType.TicketOverdue, CancellationToken.None);
				await AutomationJob.ProcessIssuesAsync(TriggerType.TicketOverdue, CancellationToken.None);
				Assert.Equal((1, 0), (Replies(late), Replies(barelyLate)));
				Assert.Contains(token, TagUtils.GetTicketTags(late).Select(t => t.Name)); //the actions after the reply ran too
			}
			finally
			{
				AutomationRule.DeleteRuleById(rule.RuleID, 0);
			}
		}

		[Fact]
		public async Task WorkingHoursOverdueRuleCountsTheWholeDays()
		{
			var token = Guid.NewGuid().ToString("N");
			var rule = new AutomationRule { RuleName = token, Type = TriggerType.TicketOverdue };
			rule.UpdateActionsAndContidionsFromJson($$"""[{"Type":"OverdueCondition","OverdueHours":1,"ConsiderWorkingHours":true},{"Type":"SubjectContainsCondition","Text":"{{token}}"}]""",
				$$"""[{"Type":"AddTagAction","Tag":"{{token}}"}]""", null);
			rule.SaveToDb();
			var ticketId = await TestApp.NewTicket("Boiler " + token);
			// Due 24.5 hours ago with working hours counted: the tag must still be added at the
			// 1-hour threshold.
			await TicketUtils.ChangeTicketDueDate(ticketId, 0, DateTimeUtils.GetCurrTime(0).AddHours(-24.5), 0);
			try
			{
				await AutomationJob.ProcessIssuesAsync(TriggerType.TicketOverdue, CancellationToken.None);
				Assert.Contains(token, TagUtils.GetTicketTags(ticketId).Select(t => t.Name));
			}
			finally
			{
				AutomationRule.DeleteRuleById(rule.RuleID, 0);
			}
		}

		[Fact]
		public async Task GptReplyWithoutAnApiKeyAddsNoReplyAndTheNextActionsRun()
		{
			var token = Guid.NewGuid().ToString("N");
			var ticketId = await TestApp.NewTicket("Fan " + token, assigneeUserId: TestApp.AdminAndCategory().UserId);
			var rule = new AutomationRule { RuleName = token, Type = TriggerType.TicketCreated };
			rule.UpdateActionsAndContidionsFromJson($$"""[{"Type":"SubjectContainsCondition","Text":"{{token}}"}]""",
				$$"""[{"Type":"AddReplyAction","GenerateWithGPT":true,"IncludeAssigneeSignature":true},{"Type":"AddTagAction","Tag":"{{token}}"}]""", null);
			// Run directly, never saved. A GPT reply with no API key must add no non-system
			// comment, while the tag action after it still runs and the rule reports true.
			Assert.True(await rule.ProcessRuleAsync(AutomationTicketInfo.Create(TicketUtils.GetTicketBasicInfo(ticketId))));
			Assert.Equal(0, TestApp.Sql<int>("SELECT COUNT(*) FROM hdComments WHERE IssueID=@ticketId AND IsSystem=0", new { ticketId }));
			Assert.Contains(token, TagUtils.GetTicketTags(ticketId).Select(t => t.Name));
		}

		[Fact]
		public async Task TicketMarkedUpdatedForTechsIsNotAnsweredForTheNextRule()
		{
			var token = Guid.NewGuid().ToString("N");
			var ticketId = await TestApp.NewTicket("Monitor " + token);
			// One snapshot, taken before either rule runs, is passed to both rules.
			var ticket = AutomationTicketInfo.Create(TicketUtils.GetTicketBasicInfo(ticketId));
			var mark = new AutomationRule { RuleName = token, Type = TriggerType.TicketUpdated };
			mark.UpdateActionsAndContidionsFromJson("[]", """[{"Type":"MarkUpdForTech"}]""", null);
			var answered = new AutomationRule { RuleName = token, Type = TriggerType.TicketUpdated };
			answered.UpdateActionsAndContidionsFromJson("""[{"Type":"TicketUpdByTechCondition"}]""", null, null);
			Assert.True(await mark.ProcessRuleAsync(ticket));
			// After MarkUpdForTech the stored UpdatedByPerformer flag is false.
			Assert.False(TicketUtils.GetTicketBasicInfo(ticketId).UpdatedByPerformer);
			Assert.False(await answered.ProcessRuleAsync(ticket)); //the next rule of the run sees the ticket as stored
		}

		[Fact]
		public async Task TicketMarkedAnsweredIsNoLongerUpdatedForTechsForTheNextRule()
		{
			var token = Guid.NewGuid().ToString("N");
			var ticketId = await TestApp.NewTicket("Dock " + token);
			// The badge is set first, so the stored ticket and the snapshot both start updated for
			// techs.
			TicketUtils.SetUpdatedForTechsViewBadge(ticketId);
			var ticket = AutomationTicketInfo.Create(TicketUtils.GetTicketBasicInfo(ticketId));
			var mark = new AutomationRule { RuleName = token, Type = TriggerType.TicketUpdated };
			mark.UpdateActionsAndContidionsFromJson("[]", """[{"Type":"MarkAnswered"}]""", null);
			var forTechs = new AutomationRule { RuleName = token, Type = TriggerType.TicketUpdated };
			forTechs.UpdateActionsAndContidionsFromJson("""[{"Type":"TicketUpdForTechCondition"}]""", null, null);
			Assert.True(await mark.ProcessRuleAsync(ticket));
			// After MarkAnswered the stored UpdatedForTechView flag is false.
			Assert.False(TicketUtils.GetTicketBasicInfo(ticketId).UpdatedForTechView);
			Assert.False(await forTechs.ProcessRuleAsync(ticket)); //the next rule of the run sees the ticket as stored
		}

		[Fact]
		public async Task AnsweredTicketMarkedUnansweredIsNotAnsweredInTheDatabaseEither()
		{
			var token = Guid.NewGuid().ToString("N");
			var ticketId = await TestApp.NewTicket("Mouse " + token);
			// The ticket is first marked as answered by a tech, before the snapshot is taken.
			TicketUtils.SetUpdatedByTechBadge(ticketId);
			var ticket = AutomationTicketInfo.Create(TicketUtils.GetTicketBasicInfo(ticketId));
			var mark = new AutomationRule { RuleName = token, Type = TriggerType.TicketUpdated };
			mark.UpdateActionsAndContidionsFromJson("[]", """[{"Type":"MarkUnanswered"}]""", null);
			Assert.True(await mark.ProcessRuleAsync(ticket));
			var stored = TicketUtils.GetTicketBasicInfo(ticketId);
			// After MarkUnanswered the in-memory ticket and the stored row must agree on both
			// flags.
			Assert.Equal((ticket.UpdatedByUser, ticket.UpdatedByPerformer), (stored.UpdatedByUser, stored.UpdatedByPerformer));
		}

		[Fact]
		public async Task TestRunOfAManualRuleActsOnTheTicketAndOpensIt()
		{
			var token = Guid.NewGuid().ToString("N");
			var client = await _factory.AdminClient();
			var ticketId = await TestApp.NewTicket("Door " + token);
			// testTicketId together with the "test" button value makes SaveRule run the rule on
			// that ticket and redirect to the ticket page.
			var test = await client.PostAsync("/Admin/SaveRule", RuleForm(token, TriggerType.TriggerManually, "[]", """[{"Type":"SetPriorityAction","Priority":"-1"}]""",
				("testTicketId", ticketId.ToString()), ("test", "Test")));
			// Deleted at once, since the post has already acted on the ticket; the Location header
			// is then compared as sent.
			AutomationRule.DeleteRuleById(RuleNamed(token).RuleID, 0);
			Assert.Equal("/Ticket/" + ticketId, test.Headers.Location!.OriginalString);
			Assert.Equal(-1, TicketUtils.GetTicketBasicInfo(ticketId).Priority);
		}

		[Fact]
		public async Task RulesAreClonedDisabledOrderedExportedAndDeleted()
		{
			var token = Guid.NewGuid().ToString("N");
			var client = await _factory.AdminClient();
			await client.PostAsync("/Admin/SaveRule", RuleForm(token, TriggerType.TicketCreated, $$"""[{"Type":"SubjectContainsCondition","Text":"{{token}}"}]""", """[{"Type":"SetPriorityAction","Priority":"1"}]"""));
			var original = RuleNamed(token).RuleID;
			// The clone keeps the name, so it is the one rule with this name and a different id.
			await client.GetAsync("/Admin/CloneRule/" + original);
			var clone = AutomationRule.GetRulesByInstanceId(0).Single(r => r.RuleName == token && r.RuleID != original).RuleID;
			try
			{
				// One call on each rule leaves both disabled, so a matching ticket keeps priority
				// 0.
				await client.GetAsync("/Admin/DisableSwitchRule/" + original);
				await client.GetAsync("/Admin/DisableSwitchRule/" + clone);
				var ticketId = await TestApp.NewTicket("Sink " + token);
				Assert.Equal(0, TicketUtils.GetTicketBasicInfo(ticketId).Priority); //both disabled

				// The new order goes as one comma-joined value under "rules[]"; filtered to these
				// two ids, the rule list must then put the clone first.
				await client.PostAsync("/Admin/ChangeRulesOrder", new FormUrlEncodedContent(new Dictionary<string, string> { ["rules[]"] = $"{clone},{original}" }));
				Assert.Equal([clone, original], AutomationRule.GetRulesByInstanceId(0).Select(r => r.RuleID).Where(id => id == clone || id == original));
				// The XML export has one element per rule, and both rules with this name must be
				// in it.
				var xml = await client.GetStringAsync("/Admin/Rules?xml=true");
				Assert.Equal(2, System.Xml.Linq.XDocument.Parse(xml).Root!.Elements().Count(r => r.Element("RuleName")!.Value == token));
			}
			finally
			{
				// Deleted through the admin pages; the check after finally confirms neither rule
				// is left.
				await client.GetAsync("/Admin/DeleteRule/" + original);
				await client.GetAsync("/Admin/DeleteRule/" + clone);
			}
			Assert.DoesNotContain(AutomationRule.GetRulesByInstanceId(0), r => r.RuleName == token);
		}
	}
}
