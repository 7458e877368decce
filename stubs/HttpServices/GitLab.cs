// Stand-in for a self-managed GitLab's REST API v4 (Admin - Integrations - GitLab: GitLabBaseUrl, e.g.
// http://127.0.0.1:14380/gitlab). The help desk lists the projects its token is a member of (GET api/v4/projects?membership=true),
// creates an issue (POST api/v4/projects/{id}/issues, form title and description) and reads one back by the project's
// URL-encoded path and the issue's number (GET api/v4/projects/{path}/issues/{iid}). Every call needs a private_token (query or
// form), else 401. Projects are put in with POST api/v4/projects (form name and namespace); the token that creates a project is
// its member. Issues are numbered per project and kept in memory; web_url is http://<host>/<namespace>/<path>/-/issues/<iid>, as
// a GitLab at the root of its host makes it (the help desk takes the project's path from that address).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace HttpServices;

static class GitLab
{
	record Project(int Id, string Name, string PathWithNamespace, string MemberToken);

	private static readonly ConcurrentDictionary<int, Project> _projects = new();
	private static readonly ConcurrentBag<JsonObject> _issues = new();
	private static int _lastProjectId, _lastIssueId;

	public static void Map(WebApplication app)
	{
		app.MapPost("/gitlab/api/v4/projects", async (HttpRequest request) =>
		{
			var form = await request.ReadFormAsync();
			string token = Token(request, form), name = form["name"], ns = form["namespace"];
			if (token == null)
				return Unauthorized();
			if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(ns))
				return Results.Json(new { message = "name and namespace are required" }, statusCode: 400);
			var path = ns.Trim() + "/" + string.Join('-', name.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
			if (_projects.Values.Any(p => p.PathWithNamespace == path))
				return Results.Json(new { message = new { path = new[] { "has already been taken" } } }, statusCode: 400);
			var project = new Project(Interlocked.Increment(ref _lastProjectId), name.Trim(), path, token);
			_projects[project.Id] = project;
			return Results.Json(ProjectJson(project), statusCode: 201);
		});

		app.MapGet("/gitlab/api/v4/projects", (HttpRequest request) =>
		{
			var token = Token(request, null);
			if (token == null)
				return Unauthorized();
			var perPage = int.TryParse(request.Query["per_page"], out var n) ? n : 20;
			return Results.Json(_projects.Values
				.Where(p => request.Query["membership"] != "true" || p.MemberToken == token)
				.OrderBy(p => p.Id).Take(perPage).Select(ProjectJson));
		});

		app.MapPost("/gitlab/api/v4/projects/{id}/issues", async (HttpRequest request, string id) =>
		{
			var form = await request.ReadFormAsync();
			if (Token(request, form) == null)
				return Unauthorized();
			var project = Find(id);
			if (project == null)
				return NotFound("Project");
			if (string.IsNullOrWhiteSpace(form["title"]))
				return Results.Json(new { message = new { title = new[] { "can't be blank" } } }, statusCode: 400);

			JsonObject issue;
			lock (_issues)
			{
				var iid = _issues.Count(i => (int)i["project_id"] == project.Id) + 1;
				issue = new JsonObject
				{
					["id"] = Interlocked.Increment(ref _lastIssueId),
					["iid"] = iid,
					["project_id"] = project.Id,
					["title"] = form["title"].ToString(),
					["description"] = form["description"].ToString(),
					["state"] = "opened",
					["created_at"] = DateTime.UtcNow.ToString("o"),
					["web_url"] = $"{request.Scheme}://{request.Host}/{project.PathWithNamespace}/-/issues/{iid}"
				};
				_issues.Add(issue);
			}
			return Results.Text(issue.ToJsonString(), "application/json", statusCode: 201);
		});

		app.MapGet("/gitlab/api/v4/projects/{id}/issues/{iid:int}", (HttpRequest request, string id, int iid) =>
		{
			if (Token(request, null) == null)
				return Unauthorized();
			var project = Find(id);
			var issue = project == null ? null : _issues.FirstOrDefault(i => (int)i["project_id"] == project.Id && (int)i["iid"] == iid);
			return issue == null ? NotFound("Issue") : Results.Text(issue.ToJsonString(), "application/json");
		});
	}

	// a project by its id or by its URL-encoded path with namespace (routing leaves %2F encoded)
	private static Project Find(string id)
	{
		id = Uri.UnescapeDataString(id);
		return _projects.Values.FirstOrDefault(p => p.Id.ToString() == id || p.PathWithNamespace.Equals(id, StringComparison.OrdinalIgnoreCase));
	}

	private static object ProjectJson(Project p) => new { id = p.Id, name = p.Name, path_with_namespace = p.PathWithNamespace };

	private static string Token(HttpRequest request, IFormCollection form)
	{
		string token = request.Query["private_token"];
		if (string.IsNullOrEmpty(token) && form != null)
			token = form["private_token"];
		return string.IsNullOrEmpty(token) ? null : token;
	}

	private static IResult Unauthorized() => Results.Json(new { message = "401 Unauthorized" }, statusCode: 401);

	private static IResult NotFound(string what) => Results.Json(new { message = $"404 {what} Not Found" }, statusCode: 404);
}
