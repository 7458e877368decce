using Dapper;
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
		public AutomationRuleTests(WebApplicationFactory<Program> factory) => factory.CreateClient();

		[Fact]
		public async Task RuleRunsItsActionsWhenConditionsMatchAllOrAnyElseItsElseActions()
		{
			var token = Guid.NewGuid().ToString("N");
			var rule = new AutomationRule { RuleName = token, Type = TriggerType.TicketCreated, MatchType = ConditionsMatchType.All };
			rule.UpdateActionsAndContidionsFromJson(
				$$"""[{"Type":"SubjectContainsCondition","Text":"{{token}}"},{"Type":"PriorityCondition","Priority":2}]""",
				"""[{"Type":"SetPriorityAction","Priority":-1}]""",
				"""[{"Type":"SetPriorityAction","Priority":1}]""");
			rule.SaveToDb();
			try
			{
				int userId, categoryId;
				using (var cn = DBUtils.GetNewOpenConnection())
				{
					userId = cn.ExecuteScalar<int>("SELECT TOP 1 UserID FROM hdUsers WHERE InstanceID=0 AND IsAdministrator=1");
					categoryId = cn.ExecuteScalar<int>("SELECT TOP 1 CategoryID FROM hdCategories WHERE InstanceID=0");
				}
				async Task<int> NewTicketPriority(int priority) => TicketUtils.GetTicketBasicInfo(
					await TicketUtils.AddNewTicketAsync(userId, categoryId, "Printer " + token, "body", priority, 0, skipGettingKBSuggestions: true)).Priority;

				Assert.Equal(-1, await NewTicketPriority(2)); //all conditions hold
				Assert.Equal(1, await NewTicketPriority(0)); //one fails: else-actions

				rule = AutomationRule.GetRuleById(0, rule.RuleID);
				rule.MatchType = ConditionsMatchType.Any;
				rule.SaveToDb();
				Assert.Equal(-1, await NewTicketPriority(0)); //one condition holds
			}
			finally
			{
				AutomationRule.DeleteRuleById(rule.RuleID, 0);
			}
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
