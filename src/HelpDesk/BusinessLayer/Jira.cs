/*
 * Creates a Jira issue for a helpdesk ticket by posting a JSON body with summary, description,
 * issue type and project to the instance's Jira REST endpoint. The key from the response is turned
 * into a browse URL, which is stored on the ticket through UpdateTicketIntegrationsData and then
 * returned.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer
{
    public static partial class Integrations
    {
        public static partial class Jira
        {
            public static async Task<string> CreateJiraIssue(int projectId, string issueSubj, string body, TicketBasicInfo ticket, int issueTypeId)
            {
                var instanceId = ticket.InstanceID;

                var settings = Settings.Get(instanceId).Integration;

                var url = string.Format(settings.JiraUrl + "/rest/api/2/issue");

                dynamic issue = new JObject();

                issue.fields = new JObject();
                issue.fields.summary = issueSubj;
                // The ticket's own link is appended after the body so the Jira issue points back
                // to the helpdesk ticket.
                issue.fields.description = body + "\n\r" + TicketUtils.GetIssueUrl(ticket.TicketID, instanceId);

                //https://developer.atlassian.com/cloud/jira/platform/rest/v2/api-group-issue-link-types/#api-rest-api-2-issuelinktype-get
                //https://developer.atlassian.com/cloud/jira/platform/rest/v2/api-group-issues/#api-group-issues
                issue.fields.issuetype = new JObject();
                // Issue type and project are sent as numeric IDs inside nested objects, not as
                // names or keys.
                issue.fields.issuetype.id = issueTypeId;
                issue.fields.project = new JObject();
                issue.fields.project.id = projectId;

                HttpMessage msg = new()
                {
                    BasicAuthorization = (settings.JiraUsername, settings.JiraPassword),
                    RequestUri = new Uri(url),
                    Method = System.Net.Http.HttpMethod.Post,
                    Content = new System.Net.Http.StringContent(issue.ToString(), System.Text.Encoding.UTF8, "application/json"),
                };

                dynamic result = JsonConvert.DeserializeObject(await Jitbit.Utils.JitbitHttpClient.SendAsync(msg, 10000));
                string key = result.key;

                // For a returned key such as HD-7, the URL becomes the Jira base URL followed by
                // /browse/HD-7.
                string fullUrl = settings.JiraUrl + "/browse/" + key;

                // The URL is saved on the ticket before returning, so the link is kept even if the
                // caller ignores the result.
                UpdateTicketIntegrationsData(ticket.TicketID, IntegrationDataType.Jira, fullUrl);

                return fullUrl;
            }
        }
    }
}
