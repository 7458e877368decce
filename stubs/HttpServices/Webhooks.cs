// Stand-in for the webhook receivers the help desk posts to: the MS Teams and Slack incoming-webhook URLs (Admin - Integrations),
// the Zapier hooks subscribed through api/ZapierSubscribe, and the automation rules' "Send HTTP request" action. Point any of
// them at http://127.0.0.1:14380/webhook/<any path>: every request there, whatever its method, is answered 200 and recorded
// (time, method, path, query, content type, authorization and body) in memory. GET /webhooks answers what was recorded, oldest
// first, as JSON; ?path=/webhook/<path> keeps the requests of that path only.
using System.Collections.Concurrent;

namespace HttpServices;

static class Webhooks
{
	record Request(DateTime Time, string Method, string Path, string Query, string ContentType, string Authorization, string Body);

	private static readonly ConcurrentQueue<Request> _recorded = new();

	public static void Map(WebApplication app)
	{
		app.Map("/webhook/{**path}", async (HttpRequest request) =>
		{
			using var reader = new StreamReader(request.Body);
			_recorded.Enqueue(new Request(DateTime.UtcNow, request.Method, request.Path, request.QueryString.Value, request.ContentType,
				request.Headers.Authorization.ToString(), await reader.ReadToEndAsync()));
			return Results.Ok();
		});

		app.MapGet("/webhooks", (string path) => Results.Json(_recorded.Where(r => string.IsNullOrEmpty(path) || r.Path == path)));
	}
}
