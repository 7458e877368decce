// Stand-in for a Highrise account's API (Admin - Integrations - Highrise: HighriseUrl, e.g. http://127.0.0.1:14380/highrise, and the
// API token). The help desk looks a ticket's submitter up by e-mail (GET people/search.json?criteria[email]=, HTTP basic with the
// token as the user name) and shows the first person of the answer, a list of {"person": {...}}; without a token it answers 401.
// People are put in with POST people.json (form: email and any other fields, such as first_name, last_name, title and
// company_name) and kept in memory; each gets an id, and its e-mail under contact_data.email_addresses as Highrise lists it.
using System.Collections.Concurrent;
using System.Text;

namespace HttpServices;

static class Highrise
{
	private static readonly ConcurrentDictionary<int, (string Email, Dictionary<string, object> Person)> _people = new();
	private static int _lastId;

	public static void Map(WebApplication app)
	{
		app.MapPost("/highrise/people.json", async (HttpRequest request) =>
		{
			if (Token(request) == null)
				return Results.Unauthorized();
			var form = await request.ReadFormAsync();
			string email = form["email"];
			if (string.IsNullOrWhiteSpace(email))
				return Results.BadRequest("email is required");
			var person = form.Keys.Where(k => k != "email").ToDictionary(k => k, k => (object)form[k].ToString());
			person["id"] = Interlocked.Increment(ref _lastId);
			person["contact_data"] = new { email_addresses = new[] { new { address = email.Trim(), location = "Work" } } };
			_people[(int)person["id"]] = (email.Trim(), person);
			return Results.Json(person, statusCode: 201);
		});

		app.MapGet("/highrise/people/search.json", (HttpRequest request) =>
		{
			if (Token(request) == null)
				return Results.Unauthorized();
			string email = request.Query["criteria[email]"];
			return Results.Json(_people.OrderBy(p => p.Key)
				.Where(p => !string.IsNullOrWhiteSpace(email) && p.Value.Email.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase))
				.Select(p => new { person = p.Value.Person }));
		});
	}

	// the token is the basic-auth user name; the password is not checked
	private static string Token(HttpRequest request)
	{
		var auth = request.Headers.Authorization.ToString();
		if (!auth.StartsWith("Basic "))
			return null;
		var user = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':')[0];
		return user == "" ? null : user;
	}
}
