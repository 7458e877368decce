using System.Net;
using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Knowledge base pages, signed in as the seeded administrator.
	/// </summary>
	public class KBTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public KBTests(WebApplicationFactory<Program> factory) => _factory = factory;

		private async Task<(HttpClient, int, int)> SignIn()
		{
			var (userId, categoryId) = TestApp.AdminAndCategory();
			return (await _factory.AdminClient(), categoryId, userId);
		}

		[Fact]
		public async Task ArticleWrittenThroughTheFormIsListedOnTheKBHomeItsCategoryAndItsTag()
		{
			var (client, categoryId, _) = await SignIn();
			var token = Guid.NewGuid().ToString("N");
			var form = await client.GetStringAsync("/KB/New?categoryId=" + categoryId);
			Assert.Contains("name=\"Subject\"", form);
			Assert.Contains($"<option value='{categoryId}' selected='selected'", form);

			var post = await client.PostAsync("/KB/New", new FormUrlEncodedContent(new Dictionary<string, string>
			{
				["CategoryID"] = categoryId.ToString(), ["Subject"] = "Reset VPN " + token, ["Body"] = "Restart the client", ["Tags"] = "t" + token, ["ForTechsOnly"] = "false"
			}));
			Assert.Equal(HttpStatusCode.Redirect, post.StatusCode);
			Assert.Contains("/KB/View/", post.Headers.Location!.OriginalString);

			Assert.Contains("Reset VPN " + token, await client.GetStringAsync("/KB"));
			Assert.Contains("Reset VPN " + token, await client.GetStringAsync("/KB/Category/" + categoryId + "-"));
			Assert.Contains("Reset VPN " + token, await client.GetStringAsync("/KB/Tag/t" + token));
		}

		[Fact]
		public async Task SearchFindsAnArticleByAWordOfItsBody()
		{
			var (client, categoryId, userId) = await SignIn();
			var token = Guid.NewGuid().ToString("N");
			await KBUtils.CreateKBArticleAsync(0, userId, categoryId, "Mail quota", "Raise the quota " + token);

			Assert.Contains("name=\"Query\"", await client.GetStringAsync("/KB/Search"));
			Assert.Contains("Mail quota", await client.GetStringAsync("/KB/Search?Query=" + token + "&CatId=-1"));
		}
	}
}
