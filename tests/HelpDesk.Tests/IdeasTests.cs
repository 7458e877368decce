/*
 * Exercises the ideas board over HTTP as the seeded administrator and as a newly made plain user,
 * and reads the results through Ideas and SQL. One test takes an idea from a failed and then a
 * successful submit through its tag page, votes and a status change. The other checks that bulk
 * and single deletes change nothing for a plain user, and that an admin's bulk delete removes
 * exactly the checked ideas.
 */
using System.Net;
using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using static HelpDesk.Tests.TestApp;

namespace HelpDesk.Tests
{
	/// <summary>
	/// The ideas board: submitting, voting, status and the admins' bulk actions.
	/// </summary>
	public class IdeasTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public IdeasTests(WebApplicationFactory<Program> factory) => _factory = factory;

		// A client signed in as a new user, who is no technician.
		private Task<HttpClient> UserClient(string token) => _factory.SignedInClient(
			UserUtils.AddNewUserGetInfo("u" + token, "secret1", token + "@example.com", "Ann", "Lee", "", "", "", 0, sendWelcome: false).Username, "secret1");

		[Fact]
		public async Task IdeaSubmittedThroughTheFormIsVotedOnceAndMovedToAStatus()
		{
			var admin = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			// An empty subject returns the form itself (200) with a validation message instead of
			// a redirect.
			var empty = await admin.PostAsync("/Ideas/New", Form(("Subject", ""), ("Body", "No subject " + token)));
			Assert.Equal(HttpStatusCode.OK, empty.StatusCode);
			Assert.Contains("The Subject field is required", await empty.Content.ReadAsStringAsync());

			var post = await admin.PostAsync("/Ideas/New", Form(("Subject", "Idea " + token), ("Body", "Details"), ("Tags", "i" + token)));
			Assert.Equal(HttpStatusCode.Redirect, post.StatusCode);
			// Found by its subject, which the token makes unique.
			var id = Sql<int>("SELECT IdeaID FROM Ideas WHERE Subject=@subject", new { subject = "Idea " + token });
			// The tag saved with the idea gets its own page that lists it.
			Assert.Contains("Idea " + token, await admin.GetStringAsync("/Ideas/Tag/" + TagUtils.GetTagID("i" + token, 0)));

			// the author's own vote does not count; another user's counts once
			await admin.PostAsync("/Ideas/Upvote?ideaId=" + id, null);
			var visitor = await UserClient(token);
			await visitor.PostAsync("/Ideas/Upvote?ideaId=" + id, null);
			// A second vote by the same user leaves the count at one.
			await visitor.PostAsync("/Ideas/Upvote?ideaId=" + id, null);
			Assert.Equal(1, Ideas.GetIdeaInfo(id).Upvotes);

			// statusId takes the enum's name. Implemented ideas leave the default list and appear
			// under filterBy=Implemented.
			await admin.GetAsync("/Ideas/SetStatus?ideaId=" + id + "&statusId=Implemented");
			Assert.Equal(IdeaStatus.Implemented, Ideas.GetIdeaInfo(id).Status);
			Assert.DoesNotContain("Idea " + token, await admin.GetStringAsync("/Ideas"));
			Assert.Contains("Idea " + token, await admin.GetStringAsync("/Ideas?filterBy=Implemented"));
		}

		[Fact]
		public async Task BulkDeleteRemovesTheCheckedIdeasForAdminsOnly()
		{
			var admin = await _factory.AdminClient();
			var (adminId, _) = TestApp.AdminAndCategory();
			var token = Guid.NewGuid().ToString("N");
			var ids = new List<int>();
			foreach (var n in new[] { "a", "b", "c" })
				ids.Add(await Ideas.AddIdea(0, n + token, "Body", adminId, true));

			var client = await UserClient(token);
			// Each checked idea is posted as "cbDel" plus its id.
			await client.PostAsync("/Ideas/BulkAction", Form(("bulkaction", "delete"), ("currentquery", ""), ("cbDel" + ids[0], "1")));
			await client.PostAsync("/Ideas/Delete?ideaId=" + ids[0], null);
			// Neither the bulk delete nor the single delete worked for the plain user.
			Assert.NotNull(Ideas.GetIdeaInfo(ids[0]));

			// currentquery is carried into the redirect address, as the next line checks.
			var post = await admin.PostAsync("/Ideas/BulkAction", Form(("bulkaction", "delete"), ("currentquery", "?showAll=true"), ("cbDel" + ids[0], "1"), ("cbDel" + ids[1], "1")));
			Assert.EndsWith("/Ideas?showAll=true", post.Headers.Location!.OriginalString);
			Assert.Null(Ideas.GetIdeaInfo(ids[0]));
			Assert.Null(Ideas.GetIdeaInfo(ids[1]));
			Assert.NotNull(Ideas.GetIdeaInfo(ids[2]));
		}
	}
}
