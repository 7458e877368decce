/*
 * Creates an issue in a Bitbucket repository for a helpdesk ticket, using the credentials from
 * that ticket's instance integration settings. It sends the issue as JSON, builds the issue's web
 * address from the returned id, stores that address on the ticket's integration data and returns
 * it.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Jitbit.Utils;
using Newtonsoft.Json.Linq;
using static Jitbit.Utils.JitbitHttpClient;
using static Newtonsoft.Json.JsonConvert;

namespace HelpDesk.BusinessLayer;

public static partial class Integrations
{
    public static partial class Bitbucket
    {
        public static async Task<string> CreateBitbucketIssue(string repoPath, string issueSubj, string issueBody, string type, TicketBasicInfo ticket)
        {
            var settings = Settings.Get(ticket.InstanceID).Integration;
            string url = string.Format("https://bitbucket.org/api/2.0/repositories/{0}/issues", repoPath);

            dynamic newIssue = new JObject();
            newIssue.title = issueSubj;
            newIssue.content = new JObject();
            // A blank line separates the body from the ticket link that TicketUtils.GetIssueUrl
            // builds.
            newIssue.content.raw = issueBody + "\n\n" + TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID);
            newIssue.kind = type;

            var message = new HttpMessage
            {
                BasicAuthorization = (settings.BitbucketUsername, settings.BitbucketPassword),
                RequestUri = new Uri(url)
            };
            message.Content = new StringContent(newIssue.ToString(), Encoding.UTF8, "application/json");

            dynamic response = DeserializeObject(await SendAsync(message, 10000, default, true));

            // Save the link to the Bitbucket issue to the ticket integration data
            dynamic createdIssue = "https://bitbucket.org/" + repoPath + "/issue/" + response.id;
            Integrations.UpdateTicketIntegrationsData(ticket.TicketID, IntegrationDataType.Bitbucket, createdIssue);
            return createdIssue;
        }
    }
}
