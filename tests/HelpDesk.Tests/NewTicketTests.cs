/*
 * Posts the new-ticket form as the seeded administrator and checks what gets stored. The first
 * test adds a text custom field, checks that the form renders it as "cf{id}" next to the category
 * options, posts the form, reads the new ticket's id from the redirect, and deletes the field in
 * finally. The second test posts a repeating ticket and checks that the page it redirects to holds
 * that ticket's id in a hidden TicketId input.
 */
using System.Net;
using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Creating a ticket through the new-ticket form, signed in as the seeded administrator (database stand-in of .ci/run).
	/// </summary>
	public class NewTicketTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public NewTicketTests(WebApplicationFactory<Program> factory) => _factory = factory;

		[Fact]
		public async Task FormCreatesTheTicketWithItsCustomFieldValue()
		{
			var token = Guid.NewGuid().ToString("N");
			var client = await _factory.AdminClient();
			var fieldId = CustomFields.AddField(token, CustomFieldType.Text, 0, AccessType.ForEveryone, false, false);
			try
			{
				var form = await client.GetStringAsync("/Tickets/New");
				Assert.Contains($"name='cf{fieldId}'", form);
				var categoryId = TicketCategories.GetCategories(0)[0].CategoryID;
				Assert.Contains($"<option value='{categoryId}'", form);

				var post = await client.PostAsync("/Tickets/New", new FormUrlEncodedContent(new Dictionary<string, string>
				{
					["CategoryID"] = categoryId.ToString(), ["PriorityID"] = "1", ["Subject"] = "Printer " + token, ["Body"] = "It does not print",
					["OnBehalf"] = "false", [$"cf{fieldId}"] = "Room " + token
				}));
				Assert.Equal(HttpStatusCode.Redirect, post.StatusCode);
				// The Location header is, for example, "/Ticket/57"; its last path segment after
				// splitting on '/' is the id 57.
				var ticket = TicketUtils.GetTicketBasicInfo(int.Parse(post.Headers.Location!.OriginalString.Split('/').Last()));
				Assert.Equal(("Printer " + token, categoryId, 1), (ticket.Subject, ticket.CategoryID, ticket.Priority));
				// The check is EndsWith, not Equal, so it only requires the stored value to end
				// with the posted text.
				Assert.EndsWith("Room " + token, (string)CustomFields.GetFieldValues(ticket.TicketID, 0, false, categoryId).Single(f => f.FieldID == fieldId).Value);
			}
			finally
			{
				CustomFields.DeleteField(fieldId);
			}
		}

		[Fact]
		public async Task RepeatedTicketOpensItsOwnSchedule()
		{
			var client = await _factory.AdminClient();
			var post = await client.PostAsync("/Tickets/New", TestApp.Form(("CategoryID", TestApp.AdminAndCategory().CategoryId), ("Subject", "Weekly backup check"),
				("Body", "Check the backup"), ("Repeat", true)));
			// The subject is fixed and is posted again on every run, so MAX picks the newest
			// ticket with it.
			var ticketId = TestApp.Sql<int>("SELECT MAX(IssueID) FROM hdIssues WHERE Subject='Weekly backup check'");
			Assert.Contains($"name=\"TicketId\" type=\"hidden\" value=\"{ticketId}\"", await client.GetStringAsync(post.Headers.Location!.OriginalString));
		}
	}
}
