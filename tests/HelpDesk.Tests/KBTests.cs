/*
 * Exercises the knowledge base over HTTP as the signed-in administrator, and checks the results in
 * the returned HTML and through KBArticleModel and KBUtils. Articles are created either by posting
 * the forms or directly with KBUtils.CreateKBArticleAsync. They are then read back through the
 * list, category, tag, search and view pages. A new GUID token in subjects, bodies and tags makes
 * each article easy to find among those left by other tests. Tests that change Settings.Get(0)
 * restore the flags in finally blocks.
 */
using System.Net;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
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

		[Fact]
		public async Task ArticleWrittenThroughTheFormIsListedOnTheKBHomeItsCategoryAndItsTag()
		{
			var client = await _factory.AdminClient();
			var (_, categoryId) = TestApp.AdminAndCategory();
			var token = Guid.NewGuid().ToString("N");
			// The categoryId query value must preselect that category in the form's dropdown.
			var form = await client.GetStringAsync("/KB/New?categoryId=" + categoryId);
			Assert.Contains("name=\"Subject\"", form);
			Assert.Contains($"<option value='{categoryId}' selected='selected'", form);

			var post = await client.PostAsync("/KB/New", new FormUrlEncodedContent(new Dictionary<string, string>
			{
				["CategoryID"] = categoryId.ToString(), ["Subject"] = "Reset VPN " + token, ["Body"] = "Restart the client", ["Tags"] = "t" + token, ["ForTechsOnly"] = "false"
			}));
			// A successful save answers with a redirect rather than a page, and Location points at
			// the new article's view.
			Assert.Equal(HttpStatusCode.Redirect, post.StatusCode);
			Assert.Contains("/KB/View/", post.Headers.Location!.OriginalString);

			Assert.Contains("Reset VPN " + token, await client.GetStringAsync("/KB"));
			// The category URL is the id followed by a dash.
			Assert.Contains("Reset VPN " + token, await client.GetStringAsync("/KB/Category/" + categoryId + "-"));
			Assert.Contains("Reset VPN " + token, await client.GetStringAsync("/KB/Tag/t" + token));
		}

		[Fact]
		public async Task ArticleWrittenWithAFileAndNoBodyKeepsTheFile()
		{
			var client = await _factory.AdminClient();
			var (_, categoryId) = TestApp.AdminAndCategory();
			var key = Guid.NewGuid().ToString("N");
			// The upload is filed under a new GUID key. Posting the same value as uploadKey
			// attaches the stored file to the article.
			await client.PostAsync("/File/FileUpload?key=" + key, new MultipartFormDataContent { { new StringContent("port 9100"), "file0", "driver.txt" } });

			var post = await client.PostAsync("/KB/New", TestApp.Form(("CategoryID", categoryId), ("Subject", "Printer driver"), ("Body", ""), ("uploadKey", key)));
			// Reads the new id from the redirect. For /KB/View/42- the last path segment is 42-,
			// and the part before the dash gives 42.
			var id = int.Parse(post.Headers.Location!.OriginalString.Split('/').Last().Split('-')[0]);
			// The body is empty, yet exactly one attachment is expected, and its content must come
			// back unchanged.
			var file = Assert.Single(KBArticleModel.CreateModel(id, 0).Attachments);
			Assert.Equal("port 9100", await client.GetStringAsync("/File/Get/" + file.FileID));
		}

		[Fact]
		public async Task SearchFindsAnArticleByAWordOfItsBody()
		{
			var client = await _factory.AdminClient();
			var (userId, categoryId) = TestApp.AdminAndCategory();
			var token = Guid.NewGuid().ToString("N");
			await KBUtils.CreateKBArticleAsync(0, userId, categoryId, "Mail quota", "Raise the quota " + token);

			Assert.Contains("name=\"Query\"", await client.GetStringAsync("/KB/Search"));
			// The token appears only in the article body, so a hit shows the search looks at
			// bodies. CatId=-1 is passed along with the query.
			Assert.Contains("Mail quota", await client.GetStringAsync("/KB/Search?Query=" + token + "&CatId=-1"));
		}

		[Fact]
		public async Task ArticleEditedThroughTheFormKeepsItsCategoryTagsAndFreesTheEditLock()
		{
			var client = await _factory.AdminClient();
			var (userId, categoryId) = TestApp.AdminAndCategory();
			var token = Guid.NewGuid().ToString("N");
			var id = await KBUtils.CreateKBArticleAsync(0, userId, categoryId, "Old subject", "Old body");

			// Sets the edit lock first, so the update can be shown to clear it.
			await client.PostAsync("/KB/SetEditingFlag?articleId=" + id, null);
			Assert.Equal("true", await client.GetStringAsync("/KB/HasEditingFlag?articleId=" + id));

			// CatId 0: the article stays in its own category
			var post = await client.PostAsync("/KB/UpdateArticle?articleid=" + id, new FormUrlEncodedContent(new Dictionary<string, string>
			{
				["subject"] = "Edited " + token, ["Body"] = "<p>New body " + token + "</p>", ["techsOnly"] = "false", ["tbTags"] = "e" + token, ["CatId"] = "0"
			}));
			// The save redirects back to the article's own view.
			Assert.EndsWith("/KB/View/" + id + "-", post.Headers.Location!.OriginalString);
			Assert.Equal("false", await client.GetStringAsync("/KB/HasEditingFlag?articleId=" + id));

			var article = KBArticleModel.CreateModel(id, 0);
			Assert.Equal(("Edited " + token, categoryId), (article.Subject, article.CategoryID));
			Assert.Contains("New body " + token, article.Body);
			// The tags are replaced by exactly the one posted in tbTags.
			Assert.Equal(["e" + token], article.Tags.Select(t => t.Name));
			Assert.Contains("Edited " + token, await client.GetStringAsync("/KB/View/" + id + "-"));
		}

		[Fact]
		public async Task SubscribersOfTheCategoryAndOfTheArticleAreItsMailRecipients()
		{
			var client = await _factory.AdminClient();
			var (userId, categoryId) = TestApp.AdminAndCategory();
			var id = await KBUtils.CreateKBArticleAsync(0, userId, categoryId, "Subscribed", "Body");
			// A local function that is true when the admin is among the article's mail recipients,
			// which take both the category and the article into account.
			bool Receives() => KBUtils.GetKBSubscribers(0, categoryId, id).Any(u => u.UserID == userId);

			await client.PostAsync("/KB/SubscribeToArticle?articleId=" + id, null);
			Assert.True(Receives());
			await client.PostAsync("/KB/UnsubscribeFromArticle?articleId=" + id, null);
			Assert.False(Receives());

			await client.PostAsync("/KB/SubscribeToCategory?categoryId=" + categoryId, null);
			// Subscribing twice must not list the admin twice; Assert.Single requires one matching
			// subscriber.
			await client.PostAsync("/KB/SubscribeToCategory?categoryId=" + categoryId, null);
			Assert.Single(KBUtils.GetKBSubscribers(0, categoryId), u => u.UserID == userId);
			await client.PostAsync("/KB/UnsubscribeFromCategory?categoryId=" + categoryId, null);
			// After leaving both the article and the category, the admin receives nothing.
			Assert.False(Receives());
		}

		[Fact]
		public async Task AnonymousReadersNeedThePublicKBAndNobodyGetsADisabledOne()
		{
			var client = await _factory.AdminClient();
			var (userId, categoryId) = TestApp.AdminAndCategory();
			var id = await KBUtils.CreateKBArticleAsync(0, userId, categoryId, "Public", "Body");
			// This client is not signed in and does not follow redirects, so the redirect to the
			// login page can be inspected.
			var anonymous = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
			// The object from Settings.Get(0) is changed in place, and the following requests see
			// the change. The earlier AllowAnonymousKBAccess value is kept for the finally block.
			var settings = Settings.Get(0);
			var wasPublic = settings.AllowAnonymousKBAccess;
			try
			{
				settings.AllowAnonymousKBAccess = false;
				Assert.Contains("/User/Login", (await anonymous.GetAsync("/KB/View/" + id + "-")).Headers.Location!.OriginalString);
				settings.AllowAnonymousKBAccess = true;
				Assert.Contains("Public", await anonymous.GetStringAsync("/KB/View/" + id + "-"));
				// With the KB disabled, even the signed-in admin gets 404.
				settings.DisableKB = true;
				Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/KB/View/" + id + "-")).StatusCode);
			}
			finally
			{
				// The flags are restored whether or not an assertion failed.
				settings.AllowAnonymousKBAccess = wasPublic;
				settings.DisableKB = false;
			}
		}
	}
}
