/*
 * Changes what the help desk offers through admin HTTP endpoints: custom fields and their options,
 * custom statuses and priorities, tags, and category permissions. It then checks the effect
 * through business-layer calls or through the HTML of other pages, such as the new-ticket form.
 * Names carry a GUID token, so tests that share the database match only their own records. Where a
 * test creates fields or a category, a `finally` block removes them even when an assertion fails.
 */
using System.Net;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using static HelpDesk.Tests.TestApp;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Admin settings that change what the help desk offers: custom fields with options, statuses and priorities, tags,
	/// category permissions (signed in as the seeded administrator, database stand-in of .ci/run).
	/// </summary>
	public class AdminCustomizationTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public AdminCustomizationTests(WebApplicationFactory<Program> factory) => _factory = factory;

		[Fact]
		public async Task ComboFieldOptionsAreOfferedOnTheNewTicketFormInTheirOrder()
		{
			var token = Guid.NewGuid().ToString("N");
			var client = await _factory.AdminClient();
			// The new field's id is read after the last '=' of the redirect Location.
			var created = await client.PostAsync("/Admin/EditCustomField/0", Form(("FieldName", "Model " + token), ("Type", "3"), ("AccessType", "0"), ("UsageType", "1"), ("btnEditOptions", "1")));
			var fieldId = int.Parse(created.Headers.Location!.OriginalString.Split('=').Last());
			var parentId = CustomFields.AddField("Brand " + token, CustomFieldType.SelectionCombo, 0, AccessType.ForEveryone, false, false);
			try
			{
				await client.PostAsync("/Admin/AddCustomFieldOption", Form(("fieldId", fieldId.ToString()), ("optionValue", "Beta" + token)));
				// The options come from two places: "Beta" from a form post, and two CSV lines
				// from the upload. The assertion at 110 expects the comma inside "Gam,ma" to be
				// dropped, giving "Gamma".
				var csv = new MultipartFormDataContent { { new StringContent(fieldId.ToString()), "fieldId" }, { new ByteArrayContent("Alpha\nGam,ma\n"u8.ToArray()), "csvFile", "options.csv" } };
				await client.PostAsync("/Admin/UploadCustomFieldOptions", csv);
				// Removing the token makes the keys comparable with fixed names. ToDictionary
				// throws if two options end up with the same value.
				var options = CustomFields.GetFieldOptions(fieldId).ToDictionary(o => o.OptionValue.Replace(token, ""), o => o.OptionID);
				Assert.Equal(["Alpha", "Beta", "Gamma"], options.Keys.Order());

				// Beta is deleted, Gamma is renamed to Gamma2 and made the default, the order
				// becomes Gamma then Alpha, and the parent link is set. The form check below
				// depends on all four of these changes.
				await client.PostAsync("/Admin/DeleteCustomFieldOption", Form(("optionId", options["Beta"].ToString())));
				await client.PostAsync("/Admin/EditCustomFieldOption", Form(("fieldId", fieldId.ToString()), ("optionId", options["Gamma"].ToString()), ("optionValue", "Gamma2"), ("isDefault", "true")));
				await client.PostAsync("/Admin/ChangeCustomFieldOptionsOrder?fieldId=" + fieldId, Form(("customFieldValues[]", options["Gamma"].ToString()), ("customFieldValues[]", options["Alpha"].ToString())));
				await client.PostAsync("/Admin/SetParentFieldID", Form(("fieldId", fieldId.ToString()), ("parentFieldID", parentId.ToString())));

				var form = await client.GetStringAsync("/Tickets/New");
				Assert.Contains($"data-parentId='{parentId}'", form);
				Assert.DoesNotContain("Beta" + token, form);
				Assert.Contains($"<option value='{options["Gamma"]}'  selected >Gamma2</option><option value='{options["Alpha"]}' >Alpha</option>", form);
			}
			finally
			{
				CustomFields.DeleteField(fieldId);
				CustomFields.DeleteField(parentId);
			}
		}

		[Fact]
		public async Task TicketTakesTheCustomStatusAndPriorityUntilTheyAreDeleted()
		{
			var token = Guid.NewGuid().ToString("N");
			var client = await _factory.AdminClient();
			var (userId, categoryId) = TestApp.AdminAndCategory();
			await client.PostAsync("/Admin/EditCustomStatus/0", Form(("Name", token), ("ButtonCaption", token), ("AccessType", "0"), ("catSelect", categoryId.ToString())));
			await client.PostAsync("/Admin/AddCustomPriority", Form(("name", token)));
			// Single throws unless exactly one status has this name. The token makes the name
			// unique.
			var statusId = TicketStatuses.GetAvailableStatuses(0).Single(s => s.Name == token).StatusID;
			var priorityId = TicketPriority.GetPriorities(0, true).Single(p => p.Name == token).PriorityID;

			var ticketId = await TicketUtils.AddNewTicketAsync(userId, categoryId, "Lamp " + token, "It flickers", priorityId, 0, skipGettingKBSuggestions: true);
			await client.PostAsync("/Ticket/ChangeStatus", Form(("ticketId", ticketId.ToString()), ("newStatusId", statusId.ToString()), ("returnHtml", "false")));
			Assert.Equal((statusId, priorityId), (TicketUtils.GetTicketBasicInfo(ticketId).StatusID, TicketUtils.GetTicketBasicInfo(ticketId).Priority));

			await client.GetAsync("/Admin/DeleteCustomStatus?statusId=" + statusId);
			await client.GetAsync("/Admin/DeleteCustomPriority?priorityId=" + priorityId);
			// After both are deleted, the test expects the ticket to fall back to InProgress
			// status and Normal priority, not to keep the removed ids.
			Assert.Equal((TicketStatus.InProgress, TicketPriority.Normal), (TicketUtils.GetTicketBasicInfo(ticketId).StatusID, TicketUtils.GetTicketBasicInfo(ticketId).Priority));
			Assert.DoesNotContain(token, await client.GetStringAsync("/Admin/CustomStatuses"));
		}

		[Fact]
		public async Task TagsAreRenamedMergedAndDeleted()
		{
			var token = Guid.NewGuid().ToString("N");
			var client = await _factory.AdminClient();
			var ticketId = await NewTicket("Desk " + token);
			// All three tags go on the same ticket. The tuple's elements are awaited one after
			// another, from left to right.
			var (a, b, c) = (await TagUtils.TagTicket(0, "a" + token, ticketId, 0), await TagUtils.TagTicket(0, "b" + token, ticketId, 0), await TagUtils.TagTicket(0, "c" + token, ticketId, 0));

			await client.PostAsync("/Admin/RenameTag", Form(("tagId", a.ToString()), ("name", "renamed" + token)));
			await client.PostAsync("/Admin/RenameTag", Form(("tagId", c.ToString()), ("name", " ")));
			// A tag is selected for a bulk action by a field named `cbDel` plus its id. Here tag b
			// is merged into a, which was renamed just before.
			await client.PostAsync("/Admin/BulkEditTags", Form(("bulkaction", "merge"), ("cbDel" + b, "1"), ("mergeTagId", a.ToString())));
			await client.PostAsync("/Admin/BulkEditTags", Form(("bulkaction", "delete"), ("cbDel" + c, "1")));

			// Filtering on the token ignores tags left by other tests. Only the renamed tag a
			// should remain, since b was merged into it and c was deleted.
			Assert.Equal(["renamed" + token], TagUtils.GetTicketTags(ticketId).Select(t => t.Name).Where(n => n.EndsWith(token)));
			Assert.Contains("renamed" + token, await client.GetStringAsync("/Admin/Tags"));
		}

		[Fact]
		public async Task CategoryPermissionsDecideWhoWorksAndWhoSubmitsThere()
		{
			var token = Guid.NewGuid().ToString("N");
			var client = await _factory.AdminClient();
			// The seeded category is used later as the target for moving tickets when this test's
			// category is deleted.
			var (_, otherCategoryId) = TestApp.AdminAndCategory();
			var categoryId = TicketCategories.CreateCategory("Perm " + token, 0);
			var companyId = UserUtils.CreateCompany(0, "Co " + token);
			// Only a user given `company` belongs to the test company. Every username and email
			// carries the token.
			UserInfo NewUser(string name, int? company = null) => UserUtils.AddNewUserGetInfo(name + token, "secret1", name + token + "@example.com", name, "", "", "", "", 0, sendWelcome: false, companyId: company);
			var (submitter, colleague, outsider) = (NewUser("s"), NewUser("c", companyId), NewUser("o"));
			// Signs in as the user and checks whether the new-ticket form offers this category as
			// an option.
			async Task<bool> CanSubmit(UserInfo user)
			{
				var userClient = await _factory.SignedInClient(user.Username, "secret1");
				return (await userClient.GetStringAsync("/Tickets/New")).Contains($"<option value='{categoryId}'");
			}
			try
			{
				await client.GetAsync($"/Admin/AddCategoryPermission?id={categoryId}&userId={outsider.UserID}");
				Assert.True(TicketCategories.IsTechInCategory(outsider.UserID, categoryId));
				await client.GetAsync($"/Admin/DelCategoryPermission?id={categoryId}&userId={outsider.UserID}");
				Assert.False(TicketCategories.IsTechInCategory(outsider.UserID, categoryId));

				await client.GetAsync($"/Admin/AddCategorySubmitPermission?id={categoryId}&userId={submitter.UserID}");
				await client.GetAsync($"/Admin/AddCategorySubmitPermissionByCompany?id={categoryId}&companyId={companyId}");
				Assert.True(new EditCategoryModel(categoryId, 0).ForSpecificUsers);
				// The submitter has a personal permission, the colleague gets one through the
				// company, and the outsider has neither, which gives (true, true, false).
				Assert.Equal((true, true, false), (await CanSubmit(submitter), await CanSubmit(colleague), await CanSubmit(outsider)));
				await client.GetAsync($"/Admin/DelCategorySubmitPermissionByCompany?id={categoryId}&companyId={companyId}");
				Assert.False(await CanSubmit(colleague));

				Assert.Equal("false", await client.GetStringAsync("/Admin/IsCategoryWithTickets/" + categoryId));
				var ticketId = await NewTicket("Chair " + token, categoryId: categoryId);
				Assert.Equal("true", await client.GetStringAsync("/Admin/IsCategoryWithTickets/" + categoryId));
				Assert.Equal("error", await (await client.PostAsync("/Admin/DeleteCat", Form(("id", categoryId.ToString())))).Content.ReadAsStringAsync());
				Assert.Equal("ok", await (await client.PostAsync("/Admin/DeleteCat", Form(("id", categoryId.ToString()), ("newCatId", otherCategoryId.ToString())))).Content.ReadAsStringAsync());
				Assert.Equal(otherCategoryId, TicketUtils.GetTicketBasicInfo(ticketId).CategoryID);
			}
			finally
			{
				// When the test passes, the category has already been deleted through DeleteCat,
				// so cleanup runs only if it still exists.
				if (TicketCategories.GetCategories(0).Any(c => c.CategoryID == categoryId))
					await TicketCategories.DeleteCategory(categoryId);
			}
		}
	}
}
