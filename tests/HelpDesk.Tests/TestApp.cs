using Dapper;
using Jitbit.Utils;
using Microsoft.AspNetCore.Mvc.Testing;

namespace HelpDesk.Tests
{
	/// <summary>
	/// What the tests share: a client signed in as the seeded administrator, and that administrator with the first category.
	/// </summary>
	static class TestApp
	{
		public static async Task<HttpClient> AdminClient(this WebApplicationFactory<Program> factory)
		{
			var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
			await client.PostAsync("/User/Login", new FormUrlEncodedContent(new Dictionary<string, string> { ["Username"] = "admin", ["Password"] = "admin" }));
			return client;
		}

		public static (int UserId, int CategoryId) AdminAndCategory()
		{
			using var cn = DBUtils.GetNewOpenConnection();
			return (cn.ExecuteScalar<int>("SELECT TOP 1 UserID FROM hdUsers WHERE InstanceID=0 AND IsAdministrator=1"),
				cn.ExecuteScalar<int>("SELECT TOP 1 CategoryID FROM hdCategories WHERE InstanceID=0"));
		}
	}
}
