using HelpDesk.BusinessLayer;
using HelpDesk.Models;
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
		public AutomationRuleTests(WebApplicationFactory<Program> factory) => factory.CreateClient();

		[Fact]
		public async Task RuleRunsItsActionsWhenConditionsMatchAllOrAnyElseItsElseActions()
		{
			var token = Guid.NewGuid().ToString("N");
			var conditions = $$"""[{"Type":"SubjectContainsCondition","Text":"{{token}}"},{"Type":"BodyContainsCondition","Text":"{{token}}"}]""";
			var rule = new AutomationRule { RuleName = token, Type = TriggerType.TicketCreated, MatchType = ConditionsMatchType.All };
			rule.UpdateActionsAndContidionsFromJson(conditions, """[{"Type":"SetPriorityAction","Priority":2}]""", null);
			rule.SaveToDb();
			var (userId, categoryId) = TestApp.AdminAndCategory();
			Task<int> NewTicket(string body) => TicketUtils.AddNewTicketAsync(userId, categoryId, "Printer " + token, body, 0, 0, skipGettingKBSuggestions: true);
			int ticketId;
			try
			{
				Assert.Equal(2, TicketUtils.GetTicketBasicInfo(await NewTicket("It says " + token)).Priority); //all conditions hold
				ticketId = await NewTicket("no code");
				Assert.Equal(0, TicketUtils.GetTicketBasicInfo(ticketId).Priority); //one fails

				rule = AutomationRule.GetRuleById(0, rule.RuleID);
				rule.MatchType = ConditionsMatchType.Any;
				rule.SaveToDb();
				Assert.Equal(2, TicketUtils.GetTicketBasicInfo(await NewTicket("no code")).Priority); //one holds
			}
			finally
			{
				AutomationRule.DeleteRuleById(rule.RuleID, 0);
			}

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
			var categoryId = TicketCategories.GetCategories(0).First(c => c.CategoryID != otherCategoryId).CategoryID;
			var status = new EditCustomStatusModel { Name = token, ButtonCaption = token, Categories = { categoryId } };
			status.SaveToDb(0);
			try
			{
				Assert.Equal(token, TicketStatuses.GetStatus(status.StatusID, 0).Name);
				Assert.Contains(TicketStatuses.GetStatuses(0, categoryId), s => s.StatusID == status.StatusID);
				Assert.DoesNotContain(TicketStatuses.GetStatuses(0, otherCategoryId), s => s.StatusID == status.StatusID);
				Assert.False(TicketStatuses.IsStatusAllowed(status.StatusID, otherCategoryId, 0));
				Assert.True(TicketStatuses.IsStatusAllowed(TicketStatus.Closed, otherCategoryId, 0));
			}
			finally
			{
				TicketStatuses.DeleteCustomStatus(status.StatusID, 0);
				await TicketCategories.DeleteCategory(otherCategoryId);
			}
		}
	}
}
