/*
 * Lists Jira projects with their non-subtask issue types, and fetches one issue's REST response,
 * using the instance's Jira URL and basic-auth credentials from Settings.
 * GetJiraProjectsAndIssueTypes first tries one createmeta call for every project. If that request
 * throws, it falls back to listing the projects and then requesting each project's issue types
 * separately. GetJiraIssueDetails turns a browse link into a REST issue URL and returns the
 * response text, or null when the link has no browse segment or the request fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jitbit.Utils;
using Newtonsoft.Json;

namespace HelpDesk.BusinessLayer;

public static partial class Integrations
{
    public static partial class Jira
    {
        public class JiraInfo
        {
            public List<JiraProject> Projects { get; set; }
        }

        public class JiraProject
        {
            public int Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Maps issue type id to name; subtask types are left out by both loading paths.
            /// </summary>
            public Dictionary<int, string> IssueTypes { get; set; }
        }

        public static async Task<JiraInfo> GetJiraProjectsAndIssueTypes(int instanceId)
        {
            var settings = Settings.Get(instanceId).Integration;

            JiraInfo jiraInfo = new()
            {
                Projects = new()
            };

            string response = "";

            // A non-null value sends the method down the per-project fallback, and it is rethrown
            // if that fallback produces no projects.
            Exception firstException = null;

            try
            {
                response = await JitbitHttpClient.SendAsync(new HttpMessage()
                {
                    BasicAuthorization = (settings.JiraUsername, settings.JiraPassword),
                    RequestUri = new Uri($"{settings.JiraUrl}/rest/api/2/issue/createmeta")
                });
            }
            catch (Exception e)
            {
                firstException = e;
            }

            //assume that we're connecting to JIRA Server 7.x
            if (firstException == null)
            {
                // Only the HTTP failure above leads to the fallback; an exception from parsing or
                // casting here goes straight to the caller.
                dynamic json = JsonConvert.DeserializeObject(response);
                foreach (var project in json.projects)
                {
                    JiraProject p = new()
                    {
                        Id = (int)project.id,
                        Name = project.name,
                        IssueTypes = new Dictionary<int, string>()
                    };

                    foreach (var ct in project.issuetypes)
                    {
                        if (!(bool)ct.subtask)
                        {
                            // Dictionary.Add throws if one project lists the same issue type id
                            // twice.
                            p.IssueTypes.Add((int)ct.id, (string)ct.name);
                        }
                    }

                    jiraInfo.Projects.Add(p);
                }

                return jiraInfo;
            }

            //all of this hassle because JIRA Cloud requires more REST API calls than 7.x/6.x. Ugly, but more or less works
            response = await JitbitHttpClient.SendAsync(new HttpMessage()
            {
                BasicAuthorization = (settings.JiraUsername, settings.JiraPassword),
                RequestUri = new Uri($"{settings.JiraUrl}/rest/api/2/project"),
            });

            // Keeps only the most recent per-project failure. A failure of the project-list
            // request above is not caught and goes to the caller.
            Exception lastException = null;

            dynamic jsonResponse = JsonConvert.DeserializeObject(response);
            foreach (var jiraProject in jsonResponse)
            {
                JiraProject project = new()
                {
                    Id = (int)jiraProject.id,
                    Name = jiraProject.name,
                    IssueTypes = new Dictionary<int, string>()
                };

                try
                {
                    // The per-project path uses the project key rather than the id. If the request
                    // fails, the project is skipped entirely instead of being added with no issue
                    // types.
                    response = await JitbitHttpClient.SendAsync(new HttpMessage()
                    {
                        BasicAuthorization = (settings.JiraUsername, settings.JiraPassword),
                        RequestUri = new Uri(settings.JiraUrl + string.Format("/rest/api/2/issue/createmeta/{0}/issuetypes", (object)jiraProject.key))
                    });
                }
                catch (Exception e)
                {
                    lastException = e;
                    continue;
                }

                dynamic json = JsonConvert.DeserializeObject(response);

                foreach (var ct in json.values)
                {
                    if (!(bool)ct.subtask)
                    {
                        project.IssueTypes.Add((int)ct.id, (string)ct.name);
                    }
                }

                jiraInfo.Projects.Add(project);
            }

            // If createmeta failed and every per-project request failed, lastException is thrown.
            // If the project list was empty, lastException is null, so firstException is thrown
            // instead.
            if (!jiraInfo.Projects.Any())
            {
                //throw the "latest" exception - it means that the new implementation has failed as well
                //otherwise throw the first exception - it means that the new implementation is not available, so we fall back to the old one
                throw lastException ?? firstException;
            }
            return jiraInfo;
        }

        public static async Task<string> GetJiraIssueDetails(int instanceId, string issueUrl)
        {
            var settings = Settings.Get(instanceId).Integration;

            int locationOfJiraIssueId = issueUrl.IndexOf("/browse/");
            // The check `<= 0` also rejects a link that begins with "/browse/", not only one that
            // lacks it.
            if (locationOfJiraIssueId <= 0)
            {
                return null;
            }

            //strip the "browse" part
            var jiraIssueId = issueUrl.Substring(locationOfJiraIssueId + 8);
            // Skipping 8 characters removes "/browse/", so ".../browse/ABC-12" yields "ABC-12",
            // and the request goes to {JiraUrl}/rest/api/2/issue/ABC-12.
            var newIssueUrl = string.Format($"{settings.JiraUrl}/rest/api/2/issue/{jiraIssueId}", Array.Empty<object>());

            try
            {
                return await JitbitHttpClient.SendAsync(new HttpMessage()
                {
                    BasicAuthorization = (settings.JiraUsername, settings.JiraPassword),
                    RequestUri = new Uri(newIssueUrl)
                });
            }
            catch
            {
                // Every failure maps to null, including a URI that cannot be parsed, because the
                // Uri is built inside the try block.
                return null;
            }
        }
    }
}
