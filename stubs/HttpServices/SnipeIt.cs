// Stand-in for a Snipe-IT server's REST API v1 (Admin - Integrations - Snipe-IT: SnipeItUrl, e.g. http://127.0.0.1:14380/snipeit).
// The help desk searches the hardware (GET api/v1/hardware?search=, answering {total, rows}) and reads one asset by its id
// (GET api/v1/hardware/{id}); both need a bearer token, else 401. Assets are put in with POST api/v1/hardware (form name,
// asset_tag and model, the model's name) and kept in memory; the search matches the name, the asset tag or the model's name.
using System.Collections.Concurrent;

namespace HttpServices;

static class SnipeIt
{
	record Asset(int id, string name, string asset_tag, Model model);
	record Model(string name);

	private static readonly ConcurrentDictionary<int, Asset> _assets = new();
	private static int _lastId;

	public static void Map(WebApplication app)
	{
		app.MapPost("/snipeit/api/v1/hardware", async (HttpRequest request) =>
		{
			if (!Authorized(request))
				return Unauthorized();
			var form = await request.ReadFormAsync();
			if (string.IsNullOrWhiteSpace(form["asset_tag"]) || string.IsNullOrWhiteSpace(form["model"]))
				return Results.Json(new { status = "error", messages = "The asset tag and the model are required.", payload = (object)null });
			var asset = new Asset(Interlocked.Increment(ref _lastId), form["name"], form["asset_tag"], new Model(form["model"]));
			_assets[asset.id] = asset;
			return Results.Json(new { status = "success", messages = "Asset created successfully.", payload = asset });
		});

		app.MapGet("/snipeit/api/v1/hardware", (HttpRequest request) =>
		{
			if (!Authorized(request))
				return Unauthorized();
			string q = request.Query["search"];
			var rows = _assets.Values.Where(a => string.IsNullOrEmpty(q) || new[] { a.name, a.asset_tag, a.model.name }
				.Any(s => s?.Contains(q, StringComparison.OrdinalIgnoreCase) == true)).OrderBy(a => a.id).ToList();
			return Results.Json(new { total = rows.Count, rows });
		});

		app.MapGet("/snipeit/api/v1/hardware/{id:int}", (HttpRequest request, int id) =>
		{
			if (!Authorized(request))
				return Unauthorized();
			return _assets.TryGetValue(id, out var asset)
				? Results.Json(asset)
				: Results.Json(new { status = "error", messages = "Asset does not exist.", payload = (object)null });
		});
	}

	private static bool Authorized(HttpRequest request) =>
		request.Headers.Authorization.ToString() is var auth && auth.StartsWith("Bearer ") && auth.Length > 7;

	private static IResult Unauthorized() => Results.Json(new { status = "error", messages = "Unauthorized." }, statusCode: 401);
}
