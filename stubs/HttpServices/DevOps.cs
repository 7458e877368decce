// Stand-in for a self-hosted Azure DevOps Server (TFS) collection's REST API (Admin - Integrations - Azure DevOps, self-hosted: the
// server URL, e.g. http://127.0.0.1:14380/devops, and the collection, DefaultCollection when empty). The help desk lists the
// projects (GET {collection}/_apis/projects), a project's work-item types (GET {collection}/{project}/_apis/wit/workItemTypes)
// and its team's iterations (GET {collection}/{project}/_apis/work/teamsettings/iterations), creates a work item from a JSON patch
// document (PATCH {collection}/{project}/_apis/wit/workitems/${type}) and reads one back by its id
// (GET {collection}/_apis/wit/workitems/{id}). Projects are put in with POST {collection}/_apis/projects (form: name, types and
// iterations, each a comma-separated list), as a process template would give them; everything is kept in memory.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace HttpServices;

/// <summary>
/// Serves an in-memory Azure DevOps REST API from static dictionaries shared by every request:
/// projects created by the POST endpoint, keyed case-insensitively by collection and name, are what
/// the listing, type, iteration and PATCH endpoints look up, and PATCH stores each work item under
/// an atomically incremented id for the GET by id.
/// </summary>
static class DevOps
{
	record Project(string Collection, string Name, string[] Types, string[] Iterations);

	private static readonly ConcurrentDictionary<string, Project> _projects = new(StringComparer.OrdinalIgnoreCase);
	private static readonly ConcurrentDictionary<int, JsonObject> _workItems = new();
	private static int _lastId;

	/// <summary>
	/// No endpoint checks credentials, unlike a real Azure DevOps Server, which refuses
	/// unauthenticated calls.
	/// </summary>
	public static void Map(WebApplication app)
	{
		app.MapPost("/devops/{collection}/_apis/projects", async (HttpRequest request, string collection) =>
		{
			var form = await request.ReadFormAsync();
			string name = form["name"];
			if (string.IsNullOrWhiteSpace(name) || _projects.ContainsKey(collection + "/" + name.Trim()))
				return Error(400, $"The project name '{name}' is empty or taken.");
			string[] List(string field) => form[field].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			var project = new Project(collection, name.Trim(), List("types"), List("iterations"));
			_projects[collection + "/" + project.Name] = project;
			return Results.Json(new { id = project.Name, name = project.Name }, statusCode: 201);
		});

		app.MapGet("/devops/{collection}/_apis/projects", (string collection) =>
		{
			var projects = _projects.Values.Where(p => p.Collection.Equals(collection, StringComparison.OrdinalIgnoreCase)).ToList();
			return Results.Json(new { count = projects.Count, value = projects.Select(p => new { id = p.Name, name = p.Name }) });
		});

		app.MapGet("/devops/{collection}/{project}/_apis/wit/workItemTypes", (string collection, string project) =>
			_projects.TryGetValue(collection + "/" + project, out var p)
				? Results.Json(new { count = p.Types.Length, value = p.Types.Select(t => new { name = t }) })
				: ProjectNotFound(project));

		app.MapGet("/devops/{collection}/{project}/_apis/work/teamsettings/iterations", (string collection, string project) =>
			_projects.TryGetValue(collection + "/" + project, out var p)
				? Results.Json(new { count = p.Iterations.Length, value = p.Iterations.Select(i => new { name = i, path = p.Name + "\\" + i }) })
				: ProjectNotFound(project));

		app.MapMethods("/devops/{collection}/{project}/_apis/wit/workitems/{type}", new[] { "PATCH" }, async (HttpRequest request, string collection, string project, string type) =>
		{
			if (!_projects.TryGetValue(collection + "/" + project, out var p))
				return ProjectNotFound(project);
			type = type.TrimStart('$');
			if (!p.Types.Contains(type, StringComparer.OrdinalIgnoreCase))
				return Error(404, $"VS402323: Work item type {type} does not exist.");

			var fields = new JsonObject { ["System.TeamProject"] = p.Name, ["System.WorkItemType"] = type, ["System.IterationPath"] = p.Name };
			// Operations other than "add" on a field are skipped without error, whereas the real
			// service also applies ones such as "replace".
			foreach (var op in (await JsonNode.ParseAsync(request.Body)).AsArray())
				if ((string)op["op"] == "add" && ((string)op["path"]).StartsWith("/fields/"))
					fields[((string)op["path"])[8..]] = op["value"]?.DeepClone();
			if (string.IsNullOrWhiteSpace((string)fields["System.Title"]))
				return Error(400, "TF401320: Rule Error for field Title. Error code: Required, HasValues, LimitedToValues, AllowsOldValue, InvalidEmpty.");
			if (!p.Iterations.Select(i => p.Name + "\\" + i).Append(p.Name).Contains((string)fields["System.IterationPath"]))
				return Error(400, $"TF401347: Invalid tree name given for work item, field 'System.IterationPath'.");

			var id = Interlocked.Increment(ref _lastId);
			var root = $"{request.Scheme}://{request.Host}/devops/{collection}";
			var item = new JsonObject
			{
				["id"] = id,
				["rev"] = 1,
				["fields"] = fields,
				["_links"] = new JsonObject { ["html"] = new JsonObject { ["href"] = $"{root}/{Uri.EscapeDataString(p.Name)}/_workitems/edit/{id}" } },
				["url"] = $"{root}/_apis/wit/workItems/{id}"
			};
			_workItems[id] = item;
			return Results.Text(item.ToJsonString(), "application/json");
		});

		app.MapGet("/devops/{collection}/_apis/wit/workitems/{id:int}", (int id) => _workItems.TryGetValue(id, out var item)
			? Results.Text(item.ToJsonString(), "application/json")
			: Error(404, $"TF401232: Work item {id} does not exist, or you do not have permissions to read it."));
	}

	private static IResult ProjectNotFound(string project) => Error(404, $"TF200016: The following project does not exist: {project}.");

	private static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
}
