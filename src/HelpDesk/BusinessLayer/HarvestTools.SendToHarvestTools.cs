/*
 * Posts a ticket's latest time track to Harvest as a duration-based time entry. The instance's
 * settings supply the project, task, credentials and a client ID that must be set before anything
 * is sent. If no task ID is configured and category matching is on, the code walks the project's
 * task assignments. It fetches each task by ID until one's name equals the track category's name.
 * Every early exit writes a log line and sends nothing, and the POST happens only once a non-zero
 * task ID is known.
 */
namespace HelpDesk.BusinessLayer
{
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Jitbit.Utils;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public static partial class Integrations
    {
        public static partial class HarvestTools
        {
            // API clients will almost certainly take this approach, though there are some limits. But if you find yourself with a rate limit problem, let us know.
            // https://help.getharvest.com/api-v2/#creating-an-api-client
            public static async Task SendToHarvestTools(Ticket ticket)
            {
                var instanceId = ticket.InstanceID;

                const string HARVEST_API_ENDPOINT = "https://api.harvestapp.com/v2/time_entries";

                var integrationSettings = Settings.Get(instanceId).Integration;

                var clientId = integrationSettings.HarvestClientId;
                // A null or zero client ID counts as not configured, so the method logs and stops
                // before making any request.
                if (clientId is null || clientId == 0)
                {
                    FileLogger.Log($"Harvest ID not specified, instanceId: {instanceId}");
                    return;
                }

                // Only the track returned for this ticket and the current session user is sent; if
                // there is none, nothing is posted.
                var track = UI.AjaxCalls.timetracks.TracksGetLast(ticket.TicketID, sessionHelper.GetCurrentUser());
                if (track is null)
                {
                    FileLogger.Log($"Timetrack not found, ticketId: {ticket.TicketID}");
                    return;
                }

                // Casting to float before dividing keeps the fraction: 5400 seconds gives 1.5,
                // formatted below as "1.50", where integer division would give 1.
                var hours = (float)track.DurationSeconds / 3600;

                var entry = new JObject();
                entry["project_id"] = integrationSettings.HarvestProjectId;
                entry["hours"] = $"{hours:F2}";
                entry["notes"] = track.Description.CollapseEmptyLines();

                var taskId = integrationSettings.HarvestTaskId;

                // The category search runs only when no fixed task ID is set and the flag is
                // exactly true, so a configured task ID always wins.
                if (taskId == 0 && integrationSettings.UseTimetrackCategoryToSearchHarvestTask == true)
                {
                    try
                    {
                        // A missing category skips the search and leaves the task ID at zero.
                        var category = DB.TimetrackCategories.Category(track.CategoryID);
                        if (category != null)
                        {
                            var body = await Jitbit.Utils.JitbitHttpClient.SendAsync(new HttpMessage()
                            {
                                BasicAuthorization = (integrationSettings.HarvestUserEmail, integrationSettings.HarvestUserPassword),
                                RequestUri = new Uri($"https://api.harvestapp.com/v2/task_assignments?project_id={integrationSettings.HarvestProjectId}"),
                                Headers = { { "user-agent", "Jitbit Helpdesk (https://helpdesk.example/support/)" } }
                            }, 10000);

                            if (body.HasText())
                            {
                                dynamic projectDatail = JsonConvert.DeserializeObject(body);
                                if (projectDatail.task_assignments is not null)
                                {
                                    // If task_assignments is not a JSON array, the cast yields
                                    // null and no task is checked.
                                    var issueAsJArray = projectDatail.task_assignments as JArray;
                                    if (issueAsJArray is not null)
                                    {
                                        foreach (var task in issueAsJArray.Cast<dynamic>())
                                        {
                                            // Each assignment costs one more request for the
                                            // task's details, so the search makes the first call
                                            // plus up to one call per assigned task.
                                            var taskId2 = (int)task.task_id;

                                            body = await Jitbit.Utils.JitbitHttpClient.SendAsync(new HttpMessage()
                                            {
                                                BasicAuthorization = (integrationSettings.HarvestUserEmail, integrationSettings.HarvestUserPassword),
                                                RequestUri = new Uri($"https://api.harvestapp.com/v2/tasks/{taskId2}"),
                                                Headers = { { "user-agent", "Jitbit Helpdesk (https://helpdesk.example/support/)" } }
                                            }, 10000);

                                            if (body.HasText())
                                            {
                                                dynamic taskDetail = JsonConvert.DeserializeObject(body);
                                                // Names must match exactly, case included, and the
                                                // first match ends the loop, so later tasks with the
                                                // same name are never used.
                                                if ((string)taskDetail.name == category.Name)
                                                {
                                                    taskId = taskId2;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A request or cast failure is only logged; no match was recorded, so the
                        // task ID stays zero and the check below ends the method.
                        FileLogger.Log($"Error when trying to find HarvestTools task with the same name as the category, projectId: {integrationSettings.HarvestProjectId}, categoryId: {track.CategoryID}\r\n" + ex);
                    }
                }

                // Zero here means either nothing was configured or the category search found no
                // match or failed.
                if (taskId == 0)
                {
                    FileLogger.Log($"TastId not specified, instanceId: {instanceId}");
                    return;
                }

                // task_id is added only after it is resolved, so the entry is complete just before
                // the POST.
                entry["task_id"] = taskId;

                // https://help.getharvest.com/api-v2/time-tracking-api/time-tracking/#create-a-time-entry-via-duration
                await Jitbit.Utils.JitbitHttpClient.SendAsync(new HttpMessage()
                {
                    BasicAuthorization = (integrationSettings.HarvestUserEmail, integrationSettings.HarvestUserPassword),
                    Headers = { { "user-agent", "Jitbit Helpdesk (https://helpdesk.example/support/)" } },
                    RequestUri = new Uri(HARVEST_API_ENDPOINT),
                    Method = HttpMethod.Post,
                    Content = new StringContent(JsonConvert.SerializeObject(entry), System.Text.Encoding.UTF8, "application/json")
                }, 10000);
            }
        }
    }
}
