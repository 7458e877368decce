using Dapper;
using Jitbit.Utils;
using Microsoft.AspNetCore.Mvc.Testing;

namespace HelpDesk.Tests
{
	/// <summary>
	/// What the tests share: clients signed in as the seeded administrator or another user, a form's antiforgery token, and the
	/// administrator with the first category.
	/// </summary>
	static class TestApp
	{
		public static Task<HttpClient> AdminClient(this WebApplicationFactory<Program> factory) => factory.SignedInClient("admin", "admin");

		public static async Task<HttpClient> SignedInClient(this WebApplicationFactory<Program> factory, string username, string password)
		{
			var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
			await client.PostAsync("/User/Login", new FormUrlEncodedContent(new Dictionary<string, string> { ["Username"] = username, ["Password"] = password }));
			return client;
		}

		/// <summary>
		/// The antiforgery token of the form page at url.
		/// </summary>
		public static async Task<string> FormToken(this HttpClient client, string url) =>
			System.Text.RegularExpressions.Regex.Match(await client.GetStringAsync(url), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

		public static (int UserId, int CategoryId) AdminAndCategory()
		{
			using var cn = DBUtils.GetNewOpenConnection();
			return (cn.ExecuteScalar<int>("SELECT TOP 1 UserID FROM hdUsers WHERE InstanceID=0 AND IsAdministrator=1"),
				cn.ExecuteScalar<int>("SELECT TOP 1 CategoryID FROM hdCategories WHERE InstanceID=0"));
		}
	}
}
