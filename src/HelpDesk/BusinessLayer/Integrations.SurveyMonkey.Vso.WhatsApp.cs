/*
 * Connects a help desk instance to SurveyMonkey, Azure DevOps and WhatsApp, using the integration
 * settings that Settings.Get returns for that instance. The SurveyMonkey methods call the v3 REST
 * API with a bearer token and return the dynamic JSON arrays from the responses. The Vso methods
 * build every request on one root URL, for either a self-hosted server or dev.azure.com. They list
 * projects, work item types and iterations, read a work item, or create one and save its link on a
 * ticket. WhatsApp turns an incoming webhook payload into ticket comments or new tickets, finding
 * each sender by phone number.
 */
using Dapper;
using Jitbit.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using static System.Net.Mime.MediaTypeNames;

namespace HelpDesk.BusinessLayer
{
    public static partial class Integrations
    {
        public class SurveyMonkey
        {
            public static async Task<IEnumerable<dynamic>> GetSurveys(int instanceId)
            {
                var settings = Settings.Get(instanceId).Integration;

                // With no token, no request is sent and an empty sequence comes back, so callers
                // can enumerate the result without a null check.
                if (string.IsNullOrEmpty(settings.SurveyMonkeyToken))
                {
                    return Enumerable.Empty<dynamic>();
                }

                dynamic json = JsonConvert.DeserializeObject(await JitbitHttpClient.SendAsync(new HttpMessage
                {
                    Headers =
                    {
                       {"Authorization","Bearer "+settings.SurveyMonkeyToken}
                    },
                    RequestUri = new Uri($"https://api.surveymonkey.com/v3/surveys?include=response_count,question_count")
                }));
                // Each item in the data array also carries the response and question counts
                // requested through the include parameter.
                return json.data;
            }

            public static async Task<IEnumerable<dynamic>> GetSurveyCollectors(int instanceId, string id)
            {
                var settings = Settings.Get(instanceId).Integration;
                // The survey id goes into the path as given, and include=url asks the API to add
                // each collector's URL to its item.
                dynamic json = JsonConvert.DeserializeObject(await JitbitHttpClient.SendAsync(new HttpMessage
                {
                    Headers =
                    {
                       {"Authorization","Bearer "+settings.SurveyMonkeyToken}
                    },
                    RequestUri = new Uri($"https://api.surveymonkey.com/v3/surveys/{id}/collectors?include=url")
                }));
                return json.data;
            }
        }

        public static class Vso
        {
            private static string GetRootUrl(IntegrationSettings settings)
            {
                // Self-hosted uses the account name as the server base and appends the collection,
                // so account ACME with no collection gives ACME/DefaultCollection. Otherwise the
                // account name is appended to the dev.azure.com base.
                return settings.VSOSelfHosted ? $"{settings.VSOAccountName}/{(string.IsNullOrEmpty(settings.VSOCollectionName) ? "DefaultCollection" : settings.VSOCollectionName)}" : $"https://dev.azure.com/{settings.VSOAccountName}";
            }

            /// <summary>
            /// On success Url holds the work item's web link and Error is empty. An
            /// HttpRequestException sets Error and leaves Url empty.
            /// </summary>
            public static async Task<(string Url, string Error)> CreateVSWorkItem(string projectname, string workItemName, string description, string workItemType, string iterationPath, int instanceId, int ticketId)
            {
                (string Url, string Error) result = (Url: "", Error: "");

                var settings = Settings.Get(instanceId).Integration;
                // The "$" before the type is literal text in the path, so type Bug gives
                // .../_apis/wit/workitems/$Bug?api-version=1.0.
                var uri = $"{GetRootUrl(settings)}/{projectname}/_apis/wit/workitems/${workItemType}?api-version=1.0";

                // A JSON Patch list of "add" operations, one per field. For a Bug the description
                // goes into the repro steps field, and for other types into System.Description.
                var patchDocument = new[]
                {
                    new { op = "add", path = "/fields/System.Title", value = workItemName },
                    new { op = "add", path = workItemType == "Bug" ? "/fields/Microsoft.VSTS.TCM.ReproSteps" : "/fields/System.Description", value = description }
                }.ToList();

                // When no iteration path is given, no IterationPath operation is sent.
                if (!string.IsNullOrEmpty(iterationPath))
                {
                    patchDocument.Add(new { op = "add", path = "/fields/System.IterationPath", value = iterationPath });
                }

                string jsonDoc = Newtonsoft.Json.JsonConvert.SerializeObject(patchDocument);
                string letResult = null;

                try
                {

                    // The patch is sent as PATCH with the json-patch content type, using basic
                    // authentication with the username and token.
                    letResult = await JitbitHttpClient.SendAsync(new HttpMessage
                    {
                        BasicAuthorization = (settings.VSOUsername, settings.VSOToken),
                        Method = HttpMethod.Patch,
                        RequestUri = new Uri(uri),
                        Content = new StringContent(jsonDoc, System.Text.Encoding.UTF8, "application/json-patch+json")
                    });

                }
                catch (HttpRequestException e)
                {
                    // Only HTTP request failures become an error result. Other failures, such as a
                    // response without _links, reach the caller.
                    result.Error = e.Message;
                    return result;
                }

                dynamic json = Newtonsoft.Json.JsonConvert.DeserializeObject(letResult);

                result.Url = json._links.html.href.ToString();

                // The link is saved on the ticket only after a successful create.
                // GetVsoIssueDetails can later take this URL and read the work item back.
                UpdateTicketIntegrationsData(ticketId, IntegrationDataType.Vso, result.Url);

                return result;
            }

            public static async Task<IEnumerable<dynamic>> GetVSOProjects(int instanceId)
            {
                var settings = Settings.Get(instanceId).Integration;
                var uri = $"{GetRootUrl(settings)}/_apis/projects?api-version=1.0";

                dynamic json = JsonConvert.DeserializeObject(await JitbitHttpClient.SendAsync(new HttpMessage
                {
                    BasicAuthorization = (settings.VSOUsername, settings.VSOToken),
                    RequestUri = new Uri(uri)
                }));

                // Projects are returned as dynamic items ordered by name.
                return ((IEnumerable<dynamic>)json.value).OrderBy(p => (string)p.name);
            }

            public static async Task< string[]> GetVsoWorkItemTypes(string projectname, int instanceId)
            {
                var settings = Settings.Get(instanceId).Integration;
                string uri = $"{GetRootUrl(settings)}/{projectname}/_apis/wit/workItemTypes?api-version=1.0";

                dynamic json = JsonConvert.DeserializeObject(await JitbitHttpClient.SendAsync(new HttpMessage
                {
                    BasicAuthorization = (settings.VSOUsername, settings.VSOToken),
                    RequestUri = new Uri(uri)
                }));

                // Only the type names are kept, sorted alphabetically.
                return ((IEnumerable<dynamic>)json.value).Select(x => (string)x.name).OrderBy(p => p).ToArray();
            }

            /// <summary>
            /// The task is returned without awaiting and the body is not parsed, so the caller gets
            /// raw JSON text. This endpoint uses api-version 4.1, unlike the other calls.
            /// </summary>
            public static Task<string> GetIterations(string projectname, int instanceId)
            {
                var settings = Settings.Get(instanceId).Integration;
                var uri = $"{GetRootUrl(settings)}/{projectname}/_apis/work/teamsettings/iterations?api-version=4.1";

                return JitbitHttpClient.SendAsync(new HttpMessage
                {
                    BasicAuthorization = (settings.VSOUsername, settings.VSOToken),
                    RequestUri = new Uri(uri)
                });
            }

            public static async Task<string> GetVsoIssueDetails(int instanceId, string issueUrl)
            {
                var settings = Settings.Get(instanceId).Integration;

                var rootUrl = GetRootUrl(settings);

                // A trailing slash is ensured so "_apis/..." can be appended directly.
                if (!rootUrl.EndsWith('/'))
                    rootUrl += "/";

                issueUrl = issueUrl.TrimEnd('/');
                // The work item id is taken as the last path segment, so ".../edit/42/" gives "42"
                // after the trim. A URL with no slash is used whole as the id.
                var id = issueUrl.Substring(issueUrl.LastIndexOf('/') + 1);

                var uri = $"{rootUrl}_apis/wit/workitems/{id}?api-version=1.0";

                try
                {
                    // The response string is assigned to dynamic without parsing, so the caller
                    // receives raw JSON text.
                    dynamic json = await JitbitHttpClient.SendAsync(new HttpMessage
                    {
                        BasicAuthorization = (settings.VSOUsername, settings.VSOToken),
                        RequestUri = new Uri(uri)
                    });

                    return json;
                }
                catch
                {
                    // Any failure, including a malformed URI, gives null instead of an exception.
                    return null;
                }
            }
        }

        public static partial class WhatsApp
        {
            /// <summary>
            /// Walks entry, then changes, then messages, and handles only text messages in WhatsApp
            /// changes. Every exception is caught and reported, so the webhook caller never sees
            /// one.
            /// </summary>
            public static async Task ProcessIncomingMessage(string json, int instanceId)
            {
                try
                {
                    var payload = System.Text.Json.JsonSerializer.Deserialize<WaPayload>(json);
                    if (payload.entry == null) return;

                    foreach (var entry in payload.entry)
                    {
                        if (entry.changes == null) continue;

                        foreach (var change in entry.changes)
                        {
                            if (change.value == null || change.value.messaging_product != "whatsapp" ||
                                change.value.messages == null)
                                continue;

                            foreach (var message in change.value.messages)
                            {
                                if (message.type != "text") continue;

                                // The sender is prefixed with "+" before lookup, so a from of
                                // 12345 is matched against Phone "+12345".
                                var from = "+" + message.from;
                                var msgText = message.text.body;

                                // Each message opens its own connection for the user and ticket
                                // lookups.
                                using (var cn = DBUtils.GetNewOpenConnection())
                                {
                                    var userId = cn.ExecuteScalar<int>("SELECT TOP 1 UserID FROM hdUsers WHERE InstanceID=@instanceId AND Phone=@phoneNumber",
                                        new { instanceId, phoneNumber = from });
                                    // ExecuteScalar<int> yields 0 when no user has this phone, so
                                    // 0 means an unknown sender. The sender is registered with a
                                    // random password and then disabled.
                                    if (userId == 0)
                                    {
                                        // The new account's email is the phone number with an
                                        // @whatsapp suffix.
                                        userId = UserUtils.AddNewUser($"{from}@whatsapp", CryptoUtils.GenerateRandomCode(), "", "", "", from, null, null, instanceId,
                                            false);
                                        UserUtils.UpdateUser(userId, disabled: true);
                                    }

                                    // Finds the highest IssueID among this user's tickets in the
                                    // instance with Origin 9 and a StatusID other than 3. A result
                                    // of 0 means none matched.
                                    var ticketId = cn.ExecuteScalar<int>("SELECT TOP 1 IssueID FROM hdIssues WHERE InstanceID=@instanceId AND StatusID<>3 AND UserID=@userId AND Origin=9 ORDER BY IssueID DESC",
                                        new { instanceId, userId });

                                    if (ticketId != 0)
                                    {
                                        // Later messages are added as comments, so one
                                        // conversation stays on one ticket until that ticket
                                        // reaches status 3.
                                        await TicketComments.AddCommentToTicketAsync(ticketId, userId, msgText, false, false, null, false);
                                    }
                                    else
                                    {
                                        // With no matching ticket, a new one is opened with a
                                        // subject built from the sender's number and the message
                                        // as its body.
                                        await TicketUtils.AddNewTicketAsync(userId, 0, "WhatsApp ticket from " + from, msgText, 0, instanceId, null, null, null, null, null,
                                            origin: TicketOrigin.WhatsApp);
                                    }
                                }
                            }
                        }

                    }

                }
                catch (Exception ex)
                {
                    // The full payload is included in the report. Because the exception leaves all
                    // loops, any messages after the failing one in that payload are not processed.
                    ExceptionHandler.SendErrorReport("WhatsApp hook error, json: " + json, ex);
                }
            }
        }
    }
}
