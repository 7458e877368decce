/*
 * Drives the assets module over HTTP with a signed-in client from the shared factory, creating
 * assets through the edit form and checking results in the rendered pages and straight in the
 * hdAssets table. Every name carries a fresh GUID token, so rows left by other tests never match
 * an assertion. NewAsset posts the form and then finds the new row by model name, so later steps
 * work on ids; Disabled reads the flag with SQL. A custom field made by a test is deleted at its
 * end, and the admins-only setting is reset in a finally block.
 */
using System.Net;
using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using static HelpDesk.Tests.TestApp;

namespace HelpDesk.Tests
{
	/// <summary>
	/// The assets module through its controller, signed in as the seeded administrator unless a test says otherwise.
	/// </summary>
	public class AssetsTests : IClassFixture<WebApplicationFactory<Program>>
	{
		/// <summary>
		/// xUnit's class fixture hands the same factory, and so one host, to every test of this
		/// class.
		/// </summary>
		private readonly WebApplicationFactory<Program> _factory;

		public AssetsTests(WebApplicationFactory<Program> factory) => _factory = factory;

		// Saves a new asset through the edit form; returns its id.
		private static async Task<int> NewAsset(HttpClient client, string name, params (string, string)[] more)
		{
			// Route id 0 makes a new asset. Maker and serial are built from the name, so "Router
			// X" gives "Maker Router X" and "SN-Router X", which later checks look for. Extra
			// pairs such as Location or a custom field are appended through the spread.
			var post = await client.PostAsync("/Assets/Edit/0", Form([("ModelName", name), ("Type", "Laptop"), ("Manufacturer", "Maker " + name), ("Supplier", "none"), ("Quantity", "1"), ("SerialNumber", "SN-" + name), .. more]));
			// A successful save answers with a redirect; any other status fails here, before the
			// lookup.
			Assert.Equal(HttpStatusCode.Redirect, post.StatusCode);
			// Looked up by model name in instance 0. The GUID in the name makes the match unique,
			// and a result of 0 means no asset was found.
			return Assets.GetAssetIDbyModelName(name, 0);
		}

		/// <summary>
		/// Reads the column directly rather than through a page, so the bulk actions are checked in
		/// the database itself.
		/// </summary>
		private static bool Disabled(int id) => Sql<bool>("SELECT Disabled FROM hdAssets WHERE ItemID=@id", new { id });

		[Fact]
		public async Task AssetIsSavedEditedWithItsGridFieldAndAssigned()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			// The field is made for assets and admins only. Its sixth argument is true here and
			// false in BothCsvsCarryAFieldTheGridDoesNotShow; here its value is expected on the
			// /Assets list.
			var fieldId = CustomFields.AddField("Warranty " + token, CustomFieldType.Text, 0, AccessType.ForAdminsOnly, false, true, CustomFieldUsageType.Asset);
			// A custom field's value is posted under the key "cf" followed by the field id.
			var id = await NewAsset(client, "Laptop " + token, ("cf" + fieldId, "two years " + token));
			Assert.NotEqual(0, id);

			var list = await client.GetStringAsync("/Assets");
			Assert.Contains("Maker Laptop " + token, list);
			Assert.Contains("two years " + token, list);

			// This second save posts TypeID rather than Type and adds a location, and the edit
			// page then shows a history line for the location change.
			await client.PostAsync("/Assets/Edit/" + id, Form(("ModelName", "Laptop " + token), ("TypeID", "1"), ("Quantity", "1"), ("Location", "Room " + token)));
			var page = await client.GetStringAsync("/Assets/Edit/" + id);
			Assert.Contains("location changed to 'Room " + token, page);

			// A plain user for the asset to be assigned to.
			var user = UserUtils.AddNewUserGetInfo("a" + token, "secret1", token + "@example.com", "Ann", "Asset", "", "", "", 0, sendWelcome: false);
			// Assignment is a GET carrying the user id in the query, and the page it returns links
			// to that user.
			var assigned = await client.GetStringAsync($"/Assets/AssignToUser/{id}?userId={user.UserID}");
			Assert.Contains("/User/View/" + user.UserID, assigned);
			Assert.Contains("Laptop " + token, await client.GetStringAsync("/Assets?assignedToUserId=" + user.UserID));
			// Unassigning is a POST; afterwards the edit page no longer links the user.
			await client.PostAsync("/Assets/UnassignToUser", Form(("id", id.ToString()), ("userId", user.UserID.ToString())));
			Assert.DoesNotContain("/User/View/" + user.UserID, await client.GetStringAsync("/Assets/Edit/" + id));
			CustomFields.DeleteField(fieldId);
		}

		[Fact]
		public async Task SearchFindsTheAssetAndAnswersCsv()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			// Only the scanner gets a location, so a query on that location separates the two
			// assets.
			var scanner = await NewAsset(client, "Scanner " + token, ("Location", "Hall " + token));
			var printer = await NewAsset(client, "Printer " + token);

			// The closing quote in the expected href keeps, for example, id 12 from matching
			// inside /Assets/Edit/123.
			var html = await (await client.PostAsync("/Assets/Search", Form(("Query", "Hall " + token)))).Content.ReadAsStringAsync();
			Assert.Contains($"/Assets/Edit/{scanner}\"", html);
			Assert.DoesNotContain($"/Assets/Edit/{printer}\"", html);

			// ResultsInCsv turns the same search into a CSV answer. A ModelName of the bare token
			// matches both assets.
			var csv = await client.PostAsync("/Assets/Search", Form(("ModelName", token), ("ResultsInCsv", "true")));
			Assert.Equal("text/csv", csv.Content.Headers.ContentType!.MediaType);
			var text = await csv.Content.ReadAsStringAsync();
			Assert.Contains("Scanner " + token, text);
			Assert.Contains("Printer " + token, text);
		}

		[Fact]
		public async Task BothCsvsCarryAFieldTheGridDoesNotShow()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			// Sixth argument false, where AssetIsSavedEditedWithItsGridFieldAndAssigned passes
			// true.
			var fieldId = CustomFields.AddField("Slot " + token, CustomFieldType.Text, 0, AccessType.ForAdminsOnly, false, false, CustomFieldUsageType.Asset);
			await NewAsset(client, "Switch " + token, ("cf" + fieldId, "R9 " + token));

			var export = await client.GetStringAsync("/Assets/ExportCsv");
			var search = await (await client.PostAsync("/Assets/Search", Form(("ModelName", token), ("ResultsInCsv", "true")))).Content.ReadAsStringAsync();
			// In the full export and in the search CSV alike, exactly one CRLF-separated row
			// starts with the model name, and the field's value must follow a comma in that row.
			foreach (var csv in new[] { export, search })
				Assert.Contains(",R9 " + token, csv.Split("\r\n").Single(l => l.StartsWith("Switch " + token)));
			CustomFields.DeleteField(fieldId);
		}

		[Fact]
		public async Task BulkActionsCloneDisableEnableAndDelete()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			var a = await NewAsset(client, "Phone " + token);
			var b = await NewAsset(client, "Tablet " + token);
			// One "ids" entry per id, so the controller receives the key repeated.
			FormUrlEncodedContent Ids(params int[] ids) => Form(ids.Select(i => ("ids", (object)i)).ToArray());

			// Each clone is named after its original plus " (copy)", which is how the clones are
			// found below.
			await client.PostAsync("/Assets/CloneAssets", Ids(a, b));
			var copy = Assets.GetAssetIDbyModelName("Phone " + token + " (copy)", 0);
			Assert.NotEqual(0, copy);
			Assert.NotEqual(0, Assets.GetAssetIDbyModelName("Tablet " + token + " (copy)", 0));

			// Disables an original and a copy but not b, so the check covers a mixed selection.
			await client.PostAsync("/Assets/DisableAssets", Ids(a, copy));
			Assert.True(Disabled(a) && Disabled(copy) && !Disabled(b));
			// Disabled assets drop out of the default list and come back with showDisabled=true.
			Assert.DoesNotContain($"/Assets/Edit/{a}\"", await client.GetStringAsync("/Assets"));
			Assert.Contains($"/Assets/Edit/{a}\"", await client.GetStringAsync("/Assets?showDisabled=true"));

			await client.PostAsync("/Assets/EnableAssets", Ids(a));
			Assert.False(Disabled(a));

			// Both rows are deleted, so both lookups return 0, while b stays found under its own
			// id.
			await client.PostAsync("/Assets/DeleteAssets", Ids(a, copy));
			Assert.Equal((0, 0), (Assets.GetAssetIDbyModelName("Phone " + token, 0), Assets.GetAssetIDbyModelName("Phone " + token + " (copy)", 0)));
			Assert.Equal(b, Assets.GetAssetIDbyModelName("Tablet " + token, 0));
		}

		[Fact]
		public async Task ExportedCsvImportsBackWithoutItsHeader()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			var id = await NewAsset(client, "Router " + token, ("Location", "Rack " + token));
			var lines = (await client.GetStringAsync("/Assets/ExportCsv")).Split("\r\n");
			// The export's first two lines are kept ahead of the router's row only, which makes a
			// one-asset file in the export's own format.
			var file = string.Join("\r\n", lines.Take(2).Append(lines.Single(l => l.Contains("Router " + token))));
			// The original is deleted first, so the import is the only row with that name.
			await client.PostAsync("/Assets/DeleteAssets", Form(("ids", id.ToString())));

			// Counts every asset of instance 0; a good import adds exactly one.
			int Count() => Sql<int>("SELECT COUNT(*) FROM hdAssets WHERE InstanceID=0");
			var before = Count();
			var import = await client.PostAsync("/Assets/ImportCsv", new MultipartFormDataContent { { new StringContent(file), "file", "assets.csv" } });
			// The import answers with a redirect whose address ends in the importError flag.
			Assert.EndsWith("importError=False", import.Headers.Location!.OriginalString);
			Assert.Equal(before + 1, Count());
			// The reimported row keeps both the location and the serial number.
			var page = await client.GetStringAsync("/Assets/Edit/" + Assets.GetAssetIDbyModelName("Router " + token, 0));
			Assert.Contains("Rack " + token, page);
			Assert.Contains("SN-Router " + token, page);

			// A single bare row without the export's leading lines must be refused.
			var bad = await client.PostAsync("/Assets/ImportCsv", new MultipartFormDataContent { { new StringContent("Switch " + token + ",1,SN\r\n"), "file", "bad.csv" } });
			Assert.EndsWith("importError=True", bad.Headers.Location!.OriginalString);
		}

		[Fact]
		public async Task RestrictAssetsToAdminsEmptiesThePagesForTechnicians()
		{
			var token = Guid.NewGuid().ToString("N");
			// Only the category is needed. Permission on it is what turns the new user into a
			// technician here.
			var (_, categoryId) = TestApp.AdminAndCategory();
			var tech = UserUtils.AddNewUserGetInfo("t" + token, "secret1", token + "@example.com", "Tom", "Tech", "", "", "", 0, sendWelcome: false);
			TicketCategories.AddCategoryPermission(tech.UserID, categoryId);
			var client = await _factory.SignedInClient(tech.Username, "secret1");
			var admin = await _factory.AdminClient();

			// Before the change, the technician gets the assets page with its search form.
			Assert.Contains("/Assets/Search", await client.GetStringAsync("/Assets"));
			// The settings object is changed in place with no save call, and the next requests are
			// expected to see it. That is why the finally block must reset it for the tests that
			// follow.
			var settings = Settings.Get(0);
			settings.RestrictAssetsToAdmins = true;
			try
			{
				// A restricted technician gets an empty body, while the admin still gets the full
				// page.
				Assert.Equal("", await client.GetStringAsync("/Assets"));
				Assert.Contains("/Assets/Search", await admin.GetStringAsync("/Assets"));
			}
			finally
			{
				settings.RestrictAssetsToAdmins = false;
				// The technician's category permission is removed again in instance 0.
				TicketCategories.DelCategoryPermission(tech.UserID, categoryId, 0);
			}
		}
	}
}
