/*
 * Connects help desk tickets to outside services. On ticket creation or closing it reads the
 * instance's integration flags and passes the ticket to the enabled notifiers. For task trackers
 * it creates items remotely and records the resulting link per ticket. Links and ids live in
 * IntegrationTicketData, one row per ticket and one column per service, and
 * GetIntegraionDbColumnName keeps writers and readers on the same column. Asana and Basecamp calls
 * take their tokens from the instance settings; Asana workspace listing can refresh an expired
 * token and retry, and Basecamp project listing follows Link headers across pages.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Dapper;
using Jitbit.Utils;
using Newtonsoft.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace HelpDesk.BusinessLayer
{
    public static partial class Integrations
    {
        /// <summary>
        /// Returns the Zapier task itself instead of awaiting it, so the caller decides whether to
        /// wait for it. When Zapier is off, it returns an already completed task so callers can
        /// await either way.
        /// </summary>
        public static Task ProcessClosedTicketIntegrations(AutomationTicketInfo ticket)
        {
            var instanceSettings = Settings.Get(ticket.InstanceID);

            if (instanceSettings.Integration.ZapierEnabled)
                //this could be a long-running operation, it's fine to run it async
                return ZapierIntegration.ProcessHooksForEvent(ticket, ZapierIntegration.EventType.TicketClosed);

            return Task.CompletedTask; //make C# compiler happy
        }

        /// <summary>
        /// The notifiers run one after another in a fixed order: Slack, then Teams, then Zapier.
        /// Nothing is caught here, so an exception from one notifier skips the ones after it and
        /// reaches the caller.
        /// </summary>
        public static async Task ProcessNewTicketIntegrations(AutomationTicketInfo ticket)
        {
            var instanceSettings = Settings.Get(ticket.InstanceID);

            if (instanceSettings.Integration.SlackEnabled)
                await Slack.SendSlackNewTicketNotification(ticket, instanceSettings);

            if (instanceSettings.Integration.MsTeamsEnabled)
                await MsTeams.SendNewTicketNotification(ticket, instanceSettings);

            if (instanceSettings.Integration.ZapierEnabled)
                //this could be a long-running operation, it's fine to run it async
                await ZapierIntegration.ProcessHooksForEvent(ticket, ZapierIntegration.EventType.TicketCreated);
        }

        /// <summary>
        /// Works as an upsert: it tries an UPDATE first and falls back to an INSERT when no row
        /// matched. The column name is placed into the SQL text, so it must come from
        /// GetIntegraionDbColumnName and never from caller input. The ticket id is an int, so
        /// interpolating it yields only digits.
        /// </summary>
        public static void UpdateTicketIntegrationsData(int ticketId, IntegrationDataType type, string value)
        {
            var columnName = GetIntegraionDbColumnName(type);
            
            //update existing row in IntegrationTicketData table. 1 row per ticket
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                var rowsUpdated = conn.Execute($"UPDATE IntegrationTicketData SET IssueID = IssueID, {columnName}=@value WHERE IssueID={ticketId}",
                    new Params
                    {
                        ["value"] = value
                    });

                //Row for the ticket doesn't exist
                if (rowsUpdated == 0)
                {
                    // Only IssueID and this one service column are set; the other service columns
                    // in the new row keep whatever defaults the table gives them.
                    conn.Execute( 
                        $"INSERT INTO IntegrationTicketData (IssueID, {columnName}) VALUES (@IssueID, @value)",
                        new
                        {
                            IssueID = ticketId,
                            value
                        });
                }
            }
        }

        /// <summary>
        /// Reads a single column for the ticket. Dapper's ExecuteScalar returns null both when the
        /// ticket has no row and when the column holds NULL, so callers cannot tell those cases
        /// apart.
        /// </summary>
        public static string GetIntegrationsData(int ticketId, IntegrationDataType type)
        {
            var columnName = GetIntegraionDbColumnName(type);
            
            using (var conn = DBUtils.GetNewOpenConnection())
                return conn.ExecuteScalar<string>("SELECT " + columnName + " FROM IntegrationTicketData WHERE IssueID=@ticketId", new Params { ["ticketId"] = ticketId });
        }

        /// <summary>
        /// Lansweeper and SnipeIt map to columns holding ids, while the other services map to
        /// columns holding URLs. An unlisted enum value throws before either caller opens a
        /// database connection.
        /// </summary>
        private static string GetIntegraionDbColumnName(IntegrationDataType type)
        {
            switch (type)
            {
                case IntegrationDataType.Asana:
                {
                    return "AsanaTaskUrl";
                }
                case IntegrationDataType.Basecamp:
                {
                    return "BasecampTodoUrl";
                }
                case IntegrationDataType.Bitbucket:
                {
                    return "BitbucketIssueUrl";
                }
                case IntegrationDataType.ClickUp:
                {
                    return "ClickUpTaskUrl";
                }
                case IntegrationDataType.Github:
                {
                    return "GitHubIssueUrl";
                }
                case IntegrationDataType.GitLab:
                {
                    return "GitLabIssueUrl";
                }
                case IntegrationDataType.Harvest:
                {
                    return "HarvestProjectUrl";
                }
                case IntegrationDataType.Jira:
                {
                    return "JiraIssueUrl";
                }
                case IntegrationDataType.Lansweeper:
                {
                    return "LansweeperIds";
                }
                case IntegrationDataType.SnipeIt:
                {
                    return "SnipeItIds";
                }
                case IntegrationDataType.Trello:
                {
                    return "TrelloCardUrl";
                }
                case IntegrationDataType.Vso:
                {
                    return "VSOWorkItemUrl";
                }
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        public static class Asana
        {
            /// <summary>
            /// Posts a form-encoded task whose name and body are the given text and whose notes
            /// hold the ticket's URL. It then reads data.gid from the reply, builds a browse URL,
            /// saves that URL for the ticket and returns it. HTTP errors propagate to the caller,
            /// because token refresh happens only in GetAsanaWorkspaces.
            /// </summary>
            public static async Task<string> CreateAsanaTask(string task, TicketBasicInfo ticket, long workspaceId)
            {
                var instanceSettings = Settings.Get(ticket.InstanceID);
                var settings = instanceSettings.Integration;

                var json = JsonSerializer.Deserialize<JsonObject>( //content
                    await JitbitHttpClient.SendAsync(
                        new HttpMessage
                        {
                            RequestUri = new Uri("https://app.asana.com/api/1.0/tasks"),
                            Headers =
                            {
                                {
                                    "Authorization", "Bearer " + settings.AsanaAccessToken
                                }
                            },
                            Method = HttpMethod.Post,
                            Content = new FormUrlEncodedContent(
                                new Dictionary<string, string>
                                {
                                    {"notes", TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID)},
                                    {"body", task},
                                    {"name", task},
                                    {"workspace", workspaceId.ToString()}
                                })
                        }, 10000)
                );

                // JsonObject's indexer yields null for a missing key, so a reply without data
                // makes the following gid lookup throw a NullReferenceException.
                string taskId = json["data"]["gid"].ToString();
                string taskUrl = "https://app.asana.com/0/0/" + taskId;

                UpdateTicketIntegrationsData(ticket.TicketID, IntegrationDataType.Asana, taskUrl);

                return taskUrl;
            }

            /// <summary>
            /// Builds a map from workspace gid to workspace name for the configured access token.
            /// </summary>
            public static async Task<Dictionary<long, string>> GetAsanaWorkspaces(int instanceId)
            {
                var instanceSettings = Settings.Get(instanceId);
                var settings = instanceSettings.Integration;

                var workspaces = new Dictionary<long, string>();

                string response;

                try
                {
                    response = await JitbitHttpClient.SendAsync(
                        new HttpMessage
                        {
                            RequestUri = new Uri("https://app.asana.com/api/1.0/workspaces"),
                            Headers =
                            {
                                { "Authorization", "Bearer " + settings.AsanaAccessToken }
                            }
                        }, 10000);
                }
                catch (HttpRequestException ex)
                {
                    //Auth expired. let's try refreshing the token
                    if (ex.StatusCode == HttpStatusCode.Unauthorized && ex.Message.ContainsIgnoreCase("token"))
                    {
                        // Runs only for a 401 whose message mentions "token". It trades the stored
                        // refresh token for a new access token, saves that token to the instance
                        // settings, and then calls this method again so the request is repeated
                        // with the new token. Only the access token is written back.
                        var json = await OAuthUtils.Asana.GetTokenJsonResponse("", settings.AsanaRefreshToken);

                        settings.AsanaAccessToken = json.access_token;

                        settings.UpdateIntegrationSettings();

                        return await GetAsanaWorkspaces(instanceId);
                    }
                    
                    // Any other failure, such as a non-401 status or a 401 without "token" in the
                    // message, is rethrown with its original stack trace.
                    throw; //just re-throw the exception
                }

                foreach (var ws in JsonSerializer.Deserialize<JsonObject>(response)["data"].AsArray())
                {
                    // A gid that is not numeric makes long.Parse throw, and a repeated gid makes
                    // Add throw.
                    workspaces.Add(long.Parse(ws["gid"].ToString()), ws["name"].ToString());
                }

                return workspaces;
            }
        }

        public static partial class Basecamp
        {
            /// <summary>
            /// Collects every project visible to the Basecamp token, fetching one page per loop
            /// pass until the reply carries no Link header.
            /// </summary>
            public static async Task<Dictionary<int, string>> GetProjects(int instanceId)
            {
                var instanceSettings = Settings.Get(instanceId);
                var settings = instanceSettings.Integration;

                var projects = new Dictionary<int, string>();

                string url = $"https://3.basecampapi.com/{settings.BasecampAccID}/projects.json";

                while (url != null)
                {
                    var res = await JitbitHttpClient.SendAsyncMsg(
                        new HttpMessage
                        {
                            Headers =
                            {
                                {"Authorization", "Bearer " + settings.BasecampToken},
                                {
                                    "user-agent", "Jitbit Helpdesk (https://www.jitbit.com/support/)"
                                }
                            },
                            RequestUri = new Uri(url)
                        }, 10000, httpCompletionOption: HttpCompletionOption.ResponseContentRead);
                    //life hack: comletion=content read will be faster to parse >1 MB in one go, rather than "stremam=true"

                    dynamic content = JsonConvert.DeserializeObject(await res.Content.ReadAsStringAsync());

                    // The dynamic content is enumerated as a JSON array of project objects.
                    foreach (var project in content)
                    {
                        // Ids are cast to int. A project id that appears on two pages would make
                        // Add throw.
                        projects.Add((int)project.id, (string)project.name);
                    }

                    // Only the first Link value is used, and it is taken to point at the next
                    // page.
                    if (res.Headers.TryGetValues("Link", out var linkValue) && linkValue.Any())
                    {
                        url = linkValue.First();
                        url = url.Substring(url.IndexOf("<") + 1);
                        url = url.Substring(0, url.IndexOf(">"));
                    }
                    else
                    {
                        // A null url ends the while loop.
                        url = null;
                    }
                }
                
                return projects;
            }

            public static async Task<string> GetTodoLists(int instanceId, int projectId)
            {
                var instanceSettings = Settings.Get(instanceId);
                var settings = instanceSettings.Integration;

                dynamic content = JsonConvert.DeserializeObject(
                    await JitbitHttpClient.SendAsync(
                        new HttpMessage
                        {
                            Headers =
                            {
                                {"Authorization", "Bearer " + settings.BasecampToken},
                                {
                                    "user-agent", "Jitbit Helpdesk (https://www.jitbit.com/support/)"
                                }
                            },
                            RequestUri = new Uri($"https://3.basecampapi.com/{settings.BasecampAccID}/projects/{projectId}.json")
                        }, 10000));

                string id = ((IEnumerable<dynamic>)content.dock).Where(e => e.name == "todoset").First().id.ToString();
                
                return 
                    await JitbitHttpClient.SendAsync(
                        new HttpMessage
                        {
                            Headers =
                            {
                                {"Authorization", "Bearer " + settings.BasecampToken},
                                {
                                    "user-agent", "Jitbit Helpdesk (https://www.jitbit.com/support/)"
                                }
                            },
                            RequestUri = new Uri($"https://3.basecampapi.com/{settings.BasecampAccID}/buckets/{projectId}/todosets/{id}/todolists.json")
                        }, 10000);
            }

            public static async Task<string> CreateTodo(int instanceId, int projectId, long todolistId, string text, TicketBasicInfo ticket)
            {
                var instanceSettings = Settings.Get(instanceId);
                var settings = instanceSettings.Integration;

                dynamic content = JsonConvert.DeserializeObject(
                    await JitbitHttpClient.SendAsync(
                        new HttpMessage
                        {
                            Method = HttpMethod.Post,
                            Headers =
                            {
                                {"Authorization", "Bearer " + settings.BasecampToken},
                                {
                                    "user-agent", "Jitbit Helpdesk (https://www.jitbit.com/support/)"
                                }
                            },
                            Content = new StringContent(
                                JsonConvert.SerializeObject(new
                                {
                                    content = text,
                                    notes = TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID)
                                }),
                                Encoding.UTF8,
                                "application/json"),
                            RequestUri = new Uri(
                                $"https://3.basecampapi.com/{settings.BasecampAccID}/buckets/{projectId}/todolists/{todolistId}/todos.json")
                        }, 10000));
                
                // app_url is read from the parsed reply and converted with ToString before it is
                // stored and returned.
                dynamic link = content.app_url.ToString();

                Integrations.UpdateTicketIntegrationsData(ticket.TicketID, IntegrationDataType.Basecamp, link);

                // The dynamic value is cast to string so the method's Task<string> return type is
                // met.
                return (string)link;
            }
        }
    }
}
