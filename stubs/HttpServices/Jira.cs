// Stand-in for a Jira server's REST API v2 (Admin - Integrations - Jira: JiraUrl, e.g. http://127.0.0.1:14380/jira).
// The help desk reads the projects with their issue types (GET rest/api/2/issue/createmeta, the Jira Server form), creates an
// issue (POST rest/api/2/issue with fields.summary, description, project.id and issuetype.id) and reads one back by its key
// (GET rest/api/2/issue/{key}) for the ticket page. Projects and issue types are put in as on Jira, with POST rest/api/2/project
// (JSON key and name) and POST rest/api/2/issuetype (JSON name and type "standard" or "subtask"); every project offers every
// issue type, as Jira's default scheme does. Issues are numbered per project (KEY-1, KEY-2...) and kept in memory.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace HttpServices;

static class Jira
{
	record Project(string Id, string Key, string Name);
	record IssueType(string Id, string Name, bool Subtask);

	private static readonly ConcurrentDictionary<string, Project> _projects = new();
	private static readonly ConcurrentDictionary<string, IssueType> _issueTypes = new();
	private static readonly ConcurrentDictionary<string, JsonObject> _issues = new(StringComparer.OrdinalIgnoreCase);
	private static int _lastId = 10000;

	public static void Map(WebApplication app)
	{
		app.MapPost("/jira/rest/api/2/project", async (HttpRequest request) =>
		{
			var json = await ReadJson(request);
			string key = json?["key"]?.ToString(), name = json?["name"]?.ToString();
			if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(name))
				return Error(400, "key", "Project key and name are required.");
			if (_projects.Values.Any(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
				return Error(400, "projectKey", $"Project '{key}' uses this project key.");
			var project = new Project(NextId(), key.ToUpperInvariant(), name);
			_projects[project.Id] = project;
			return Results.Json(new { id = project.Id, key = project.Key, self = Self(request, "project/" + project.Id) }, statusCode: 201);
		});

		app.MapPost("/jira/rest/api/2/issuetype", async (HttpRequest request) =>
		{
			var json = await ReadJson(request);
			string name = json?["name"]?.ToString();
			if (string.IsNullOrWhiteSpace(name))
				return Error(400, "name", "The issue type name must not be empty.");
			var type = new IssueType(NextId(), name, json["type"]?.ToString() == "subtask");
			_issueTypes[type.Id] = type;
			return Results.Json(new { id = type.Id, name = type.Name, subtask = type.Subtask }, statusCode: 201);
		});

		app.MapGet("/jira/rest/api/2/issue/createmeta", (HttpRequest request) => Results.Json(new
		{
			projects = _projects.Values.OrderBy(p => p.Key).Select(p => new
			{
				id = p.Id,
				key = p.Key,
				name = p.Name,
				issuetypes = _issueTypes.Values.OrderBy(t => t.Id).Select(t => new { id = t.Id, name = t.Name, subtask = t.Subtask })
			})
		}));

		app.MapPost("/jira/rest/api/2/issue", async (HttpRequest request) =>
		{
			var fields = (await ReadJson(request))?["fields"];
			string summary = fields?["summary"]?.ToString();
			if (string.IsNullOrWhiteSpace(summary))
				return Error(400, "summary", "You must specify a summary of the issue.");
			if (!_projects.TryGetValue(fields["project"]?["id"]?.ToString() ?? "", out var project))
				return Error(400, "project", "valid project is required");
			if (!_issueTypes.TryGetValue(fields["issuetype"]?["id"]?.ToString() ?? "", out var type))
				return Error(400, "issuetype", "valid issue type is required");

			var id = NextId();
			string key;
			lock (_issues)
			{
				key = project.Key + "-" + (_issues.Values.Count(i => (string)i["fields"]["project"]["id"] == project.Id) + 1);
				_issues[key] = new JsonObject
				{
					["id"] = id,
					["key"] = key,
					["self"] = Self(request, "issue/" + id),
					["fields"] = new JsonObject
					{
						["summary"] = summary,
						["description"] = fields["description"]?.ToString(),
						["issuetype"] = new JsonObject { ["id"] = type.Id, ["name"] = type.Name, ["subtask"] = type.Subtask },
						["project"] = new JsonObject { ["id"] = project.Id, ["key"] = project.Key, ["name"] = project.Name },
						["created"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff+0000")
					}
				};
			}
			return Results.Json(new { id, key, self = Self(request, "issue/" + id) }, statusCode: 201);
		});

		app.MapGet("/jira/rest/api/2/issue/{key}", (string key) => _issues.TryGetValue(key, out var issue)
			? Results.Text(issue.ToJsonString(), "application/json")
			: Results.Json(new { errorMessages = new[] { "Issue does not exist or you do not have permission to see it." }, errors = new { } }, statusCode: 404));
	}

	private static string NextId() => Interlocked.Increment(ref _lastId).ToString();

	private static string Self(HttpRequest request, string path) => $"{request.Scheme}://{request.Host}/jira/rest/api/2/{path}";

	private static IResult Error(int status, string field, string message) =>
		Results.Json(new { errorMessages = Array.Empty<string>(), errors = new Dictionary<string, string> { [field] = message } }, statusCode: status);

	private static async Task<JsonNode> ReadJson(HttpRequest request)
	{
		try { return await JsonNode.ParseAsync(request.Body); }
		catch (System.Text.Json.JsonException) { return null; }
	}
}
