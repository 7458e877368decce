/*
 * Drives the admin category pages over HTTP with a client from `_factory.AdminClient()`, then
 * reads the stored results back through `EditCategoryModel` and `EditSectionModel`. Each test
 * appends a fresh GUID token to its names, so its assertions find only its own rows among data
 * shared with other tests. The create-and-edit test gets the new id from the redirect, and its
 * `finally` block uses that id to delete the category and then its section.
 */
using System.Net;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Admin pages signed in as the seeded administrator (database stand-in of .ci/run).
	/// </summary>
	public class AdminCategoriesTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public AdminCategoriesTests(WebApplicationFactory<Program> factory) => _factory = factory;

		[Fact]
		public async Task AdminHomeAnswers()
		{
			var client = await _factory.AdminClient();
			var home = await client.GetAsync("/Admin/Index");
			Assert.Equal(HttpStatusCode.OK, home.StatusCode);
			Assert.Contains("/Admin/Categories", await home.Content.ReadAsStringAsync());
		}

		[Fact]
		public async Task CategoriesWithoutASectionAreListedFirst()
		{
			var token = Guid.NewGuid().ToString("N");
			var client = await _factory.AdminClient();
			// The first post sends section -1 with a new section name, and the second sends no
			// section name, so only the first category should end up inside a section.
			await client.PostAsync("/Admin/CreateCategory", TestApp.Form(("categoryName", "Boxed " + token), ("sectionSelect", -1), ("newSectionName", "Sect " + token)));
			await client.PostAsync("/Admin/CreateCategory", TestApp.Form(("categoryName", "Plain " + token), ("sectionSelect", -1)));

			var page = await client.GetStringAsync("/Admin/Categories");
			// Only the text before the first `</tbody>` is searched, and `[\s\S]*` spans line
			// breaks, so the match needs "Plain" ahead of "Boxed" within that part.
			Assert.Matches($"Plain {token}[\\s\\S]*Boxed {token}", page[..page.IndexOf("</tbody>")]);
		}

		[Fact]
		public async Task CategoryIsCreatedRenamedAndItsSectionRenamed()
		{
			var token = Guid.NewGuid().ToString("N");
			var client = await _factory.AdminClient();
			Assert.Contains("action=\"/Admin/CreateCategory\"", await client.GetStringAsync("/Admin/Categories"));

			var create = await client.PostAsync("/Admin/CreateCategory", new FormUrlEncodedContent(new Dictionary<string, string>
			{
				["categoryName"] = "Cat " + token, ["sectionSelect"] = "-1", ["newSectionName"] = "Sect " + token
			}));
			// The id is the last '/' segment of the redirect, e.g. a Location ending "/57" gives
			// 57.
			var id = int.Parse(create.Headers.Location!.OriginalString.Split('/').Last());
			try
			{
				// The section id is read here and posted back unchanged, so the edit should keep
				// the category in its section, as the next assertion checks.
				var created = new EditCategoryModel(id, 0);
				Assert.Contains("Cat " + token, await client.GetStringAsync("/Admin/EditCategory/" + id));
				await client.PostAsync("/Admin/EditCategory/" + id, new FormUrlEncodedContent(new Dictionary<string, string>
				{
					["Name"] = "Renamed " + token, ["SectionId"] = created.SectionId.ToString()!, ["CategoryMode"] = "TechsOnly", ["Notes"] = "note"
				}));
				var edited = new EditCategoryModel(id, 0);
				Assert.Equal(("Renamed " + token, true, created.SectionId), (edited.Name, edited.ForTechsOnly, edited.SectionId));

				Assert.Contains("Sect " + token, await client.GetStringAsync("/Admin/EditSection/" + created.SectionId));
				await client.PostAsync("/Admin/EditSection", new FormUrlEncodedContent(new Dictionary<string, string> { ["Id"] = created.SectionId.ToString()!, ["Name"] = "Sect2 " + token }));
				Assert.Equal("Sect2 " + token, new EditSectionModel(created.SectionId!.Value, 0).Name);
			}
			finally
			{
				// The section id is read again here because `created` is declared inside the `try`
				// block and is not visible in `finally`.
				var sectionId = new EditCategoryModel(id, 0).SectionId;
				await TicketCategories.DeleteCategory(id);
				TicketCategories.DeleteSection(sectionId!.Value);
			}
		}
	}
}
