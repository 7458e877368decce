/*
 * Talks to the Harvest API of the account named in an instance's integration settings, using basic
 * authentication. GetClients maps each client id to its name. AddProject creates an active project
 * for a ticket, stores the new project's URL in the ticket's integration data and returns that
 * URL.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer
{
	public static partial class Integrations
	{
    public static partial class HarvestTools
    {
	    public static async Task<Dictionary<int,string>> GetClients(int instanceId)
	    {
			var harvestSettings = Settings.Get(instanceId).Integration;
			var clients = new Dictionary<int, string>();
			dynamic response = JsonConvert.DeserializeObject(await JitbitHttpClient.SendAsync(new HttpMessage {
				BasicAuthorization = (harvestSettings.HarvestUsername, harvestSettings.HarvestPassword),
				RequestUri = new Uri("https://" + harvestSettings.HarvestAccount + ".harvestapp.com/clients"),
				Headers = { { "Accept", "application/json" } }
			}, 10000, default, true));

			// The response is read as an array whose items each wrap a "client" object; a repeated
			// id would make Add throw.
			foreach (var client in response)
			{
				clients.Add((int)client.client.id, (string)client.client.name);
			}
			return clients;
	    }
	    

	    public static async Task<string> AddProject(string name, string description, int clientId, TicketBasicInfo ticket)
	    {
		    var harvestSettings = Settings.Get(ticket.InstanceID).Integration;
		    var projectURL = "https://" + harvestSettings.HarvestAccount + ".harvestapp.com/projects";
		    // The JSON is built by hand, so double quotes are removed from name and description to
		    // keep them from closing the string early, and the ticket's URL is appended to the
		    // notes.
		    var body = $@"{{
								""project"": {{
									""client_id"": {clientId},
									""name"": ""{name.Replace("\"", "")}"",
									""notes"": ""{description.Replace("\"","")} {TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID)}"",
									""active"": true
								}}
							}}";
		    var response = await JitbitHttpClient.SendAsyncMsg(
			    new HttpMessage()
			    {
				    BasicAuthorization = (harvestSettings.HarvestUsername, harvestSettings.HarvestPassword),
				    RequestUri = new Uri(projectURL),
				    Headers = { { "Accept", "application/json" } },
				    Method = HttpMethod.Post,
				    Content = new StringContent(body,
					    Encoding.UTF8, "application/json")
			    }, 10000, default, HttpCompletionOption.ResponseContentRead);
		    
		    var projectUrlHarvest = $"https://{harvestSettings.HarvestAccount}.harvestapp.com{response.Headers.Location}";

		    // The link is saved on the ticket before returning, so it is kept even if the caller
		    // ignores the result.
		    Integrations.UpdateTicketIntegrationsData(ticket.TicketID, IntegrationDataType.Harvest, projectUrlHarvest);
			
		    return projectUrlHarvest;
	    }
	}
	}
}
