// Stand-in for the customer's own user look-up service (Admin - Integrations - User lookup: UserLookupURL, optional basic
// authentication). The help desk asks GET <url>?email=<address> and shows the HTML it gets back to its techs.
// Here the customer records are put in with POST /userlookup (form fields: email and any others) and kept in memory; the GET
// answers the record of that address as an HTML table, or nothing when there is none. With the environment USERLOOKUP_USER
// and USERLOOKUP_PASSWORD set, both calls need those credentials (HTTP basic) and answer 401 without them.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace HttpServices;

static class UserLookup
{
	private static readonly ConcurrentDictionary<string, Dictionary<string, string>> _records = new(StringComparer.OrdinalIgnoreCase);

	public static void Map(WebApplication app)
	{
		app.MapPost("/userlookup", (HttpRequest request) =>
		{
			if (!Authorized(request))
				return Results.Unauthorized();
			var form = request.Form;
			string email = form["email"];
			if (string.IsNullOrWhiteSpace(email))
				return Results.BadRequest("email is required");
			_records[email.Trim()] = form.Keys.Where(k => k != "email").ToDictionary(k => k, k => form[k].ToString());
			return Results.Ok();
		});

		app.MapGet("/userlookup", (HttpRequest request) =>
		{
			if (!Authorized(request))
				return Results.Unauthorized();
			if (!_records.TryGetValue(request.Query["email"].ToString().Trim(), out var record))
				return Results.Content("", "text/html");

			var html = new StringBuilder("<table>");
			foreach (var (name, value) in record)
				html.Append("<tr><td>").Append(WebUtility.HtmlEncode(name)).Append("</td><td>").Append(WebUtility.HtmlEncode(value)).Append("</td></tr>");
			return Results.Content(html.Append("</table>").ToString(), "text/html");
		});
	}

	private static bool Authorized(HttpRequest request)
	{
		var user = Environment.GetEnvironmentVariable("USERLOOKUP_USER");
		if (string.IsNullOrEmpty(user))
			return true;
		var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + Environment.GetEnvironmentVariable("USERLOOKUP_PASSWORD")));
		return request.Headers.Authorization.ToString() == expected;
	}
}
