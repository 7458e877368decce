/*
 * Sets up the Jira and MS Teams integrations through their admin pages, runs them from tickets,
 * and checks both the app's pages and what the HTTP service at StandIn records. Each test turns
 * its integration off again in finally, so later tests run without it. The Jira test first creates
 * a project and an issue type directly on the service, then creates, shows, clears and relinks an
 * issue; the Teams test polls the service for the webhook call.
 */
using System.Net;
using System.Text.Json.Nodes;
using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using static HelpDesk.Tests.TestApp;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Integrations set up through their admin pages and run from a ticket against the HTTP services stand-in that .ci/run starts
	/// (stubs/HttpServices on HTTPSERVICES_PORT): a Jira issue and the MS Teams webhook.
	/// </summary>
	public class IntegrationsTests : IClassFixture<WebApplicationFactory<Program>>
	{
		/// <summary>
		/// The port comes from HTTPSERVICES_PORT and falls back to 14380.
		/// </summary>
		private static readonly string StandIn = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("HTTPSERVICES_PORT") ?? "14380");
		private readonly WebApplicationFactory<Program> _factory;

		public IntegrationsTests(WebApplicationFactory<Program> factory) => _factory = factory;

		[Fact]
		public async Task JiraIssueIsCreatedShownClearedAndLinked()
		{
			var client = await _factory.AdminClient();
			// "T" plus up to six letters of a new GUID, upper-cased; letters "abcdef" give the key
			// TABCDEF.
			var key = "T" + string.Concat(Guid.NewGuid().ToString("N").Where(char.IsLetter).Take(6)).ToUpperInvariant();
			using var jira = new HttpClient();
			(await jira.PostAsync(StandIn + "/jira/rest/api/2/project", new StringContent($"{{\"key\":\"{key}\",\"name\":\"Project {key}\"}}", null, "application/json"))).EnsureSuccessStatusCode();
			var type = JsonNode.Parse(await (await jira.PostAsync(StandIn + "/jira/rest/api/2/issuetype", new StringContent("{\"name\":\"Bug\"}", null, "application/json"))).Content.ReadAsStringAsync());
			try
			{
				await client.PostAsync("/Admin/Jira", Form(("enabled", "1"), ("url", StandIn + "/jira/"), ("username", "jira-user"), ("password", "secret")));
				// The trailing slash of the posted URL is not shown on the saved setting.
				Assert.Contains($"value=\"{StandIn}/jira\"", await client.GetStringAsync("/Admin/Jira"));

				var ticketId = await NewTicket("Printer " + key);
				var form = await client.GetStringAsync("/Ticket/JiraIssue/" + ticketId);
				// The project id is read from createmeta by key, so it can be matched against the
				// option value in the app's form.
				var projectId = JsonNode.Parse(await jira.GetStringAsync(StandIn + "/jira/rest/api/2/issue/createmeta"))["projects"].AsArray().Single(p => (string)p["key"] == key)["id"].ToString();
				Assert.Contains($"<option value=\"{projectId}\">Project {key}</option>", form);

				var created = await client.PostAsync("/Ticket/JiraIssue/" + ticketId, Form(("createOrLink", "create"), ("projectId", projectId), ("issueTypeId", (string)type["id"]), ("summary", "Printer " + key), ("body", "It jams")));
				Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
				var url = Integrations.GetIntegrationsData(ticketId, Integrations.IntegrationDataType.Jira);
				// Browse address with key-1, the first issue of the freshly made project.
				Assert.Equal($"{StandIn}/jira/browse/{key}-1", url);
				var details = JsonNode.Parse(await client.GetStringAsync("/Ticket/GetJiraIssueDetails?url=" + Uri.EscapeDataString(url)));
				Assert.Equal("Printer " + key, (string)details["fields"]["summary"]);
				// The description ends with a link back to the ticket.
				Assert.EndsWith("/Ticket/" + ticketId, (string)details["fields"]["description"]);
				Assert.Contains(url, await client.GetStringAsync("/Ticket/" + ticketId));

				// Clearing removes the stored link; linking by URL then stores the same link
				// again.
				await client.GetAsync($"/Ticket/ClearTicketIntegration/{ticketId}?type=Jira");
				Assert.Null(Integrations.GetIntegrationsData(ticketId, Integrations.IntegrationDataType.Jira));
				await client.PostAsync("/Ticket/JiraIssue/" + ticketId, Form(("createOrLink", "link"), ("url", url)));
				Assert.Equal(url, Integrations.GetIntegrationsData(ticketId, Integrations.IntegrationDataType.Jira));
			}
			finally
			{
				await client.PostAsync("/Admin/Jira", Form(("enabled", "0")));
			}
		}

		[Fact]
		public async Task JiraAddressWithoutSchemeIsRefusedAndADeadOneIsReported()
		{
			var client = await _factory.AdminClient();
			try
			{
				// An address without a scheme is refused, and the page says why.
				var refused = await client.PostAsync("/Admin/Jira", Form(("enabled", "1"), ("url", "127.0.0.1/jira")));
				Assert.Contains("URL should start with", await refused.Content.ReadAsStringAsync());

				// An address where the connection fails, so opening the ticket's Jira form reports
				// the error.
				await client.PostAsync("/Admin/Jira", Form(("enabled", "1"), ("url", "http://127.0.0.1:9"), ("username", "u"), ("password", "p")));
				var ticketId = await NewTicket("Scanner " + Guid.NewGuid().ToString("N"));
				Assert.StartsWith("There was an error connecting to JIRA", await client.GetStringAsync("/Ticket/JiraIssue/" + ticketId));
			}
			finally
			{
				await client.PostAsync("/Admin/Jira", Form(("enabled", "0")));
			}
		}

		[Fact]
		public async Task NewTicketIsPostedToTheTeamsWebhook()
		{
			var client = await _factory.AdminClient();
			// A unique path lets the test read back only the calls sent to its own webhook.
			var path = "/webhook/teams-" + Guid.NewGuid().ToString("N");
			try
			{
				await client.PostAsync("/Admin/MsTeams", Form(("enabled", "1"), ("webhookurl", StandIn + path)));
				Assert.Contains($"value=\"{StandIn}{path}\"", await client.GetStringAsync("/Admin/MsTeams"));

				var ticketId = await NewTicket("Monitor " + path);
				using var standIn = new HttpClient();
				JsonArray recorded = null;
				// Polls up to 50 times, 100 ms apart (about five seconds), until a call is
				// recorded, since the webhook may arrive after NewTicket returns.
				for (var i = 0; i < 50 && recorded is not { Count: > 0 }; i++, await Task.Delay(100))
					recorded = JsonNode.Parse(await standIn.GetStringAsync(StandIn + "/webhooks?path=" + path)).AsArray();
				// Exactly one call is expected, and its body is the card JSON as text.
				var card = (string)Assert.Single(recorded)["body"];
				// The title is matched as text, including the space after the colon.
				Assert.Contains("\"title\": \"New ticket: Monitor " + path + "\"", card);
				Assert.Contains("/Ticket/" + ticketId + "\"", card);
			}
			finally
			{
				await client.PostAsync("/Admin/MsTeams", Form(("enabled", "0")));
			}
		}
	}
}
