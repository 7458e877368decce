/*
 * Tests the admin user list and the company and department pages over HTTP as the administrator.
 * Users are imported from a CSV upload and then polled by email until both exist, before bulk
 * actions move them to a company, disable them and delete them. Every bulk post carries the
 * antiforgery token read from the users page. The company and department checks filter the
 * business-layer lists by a GUID token, so records from other tests are ignored.
 */
using System.Net;
using System.Text;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using static HelpDesk.Tests.TestApp;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Admin user list (CSV import, bulk actions, CSV export), companies and departments, signed in as the seeded administrator.
	/// </summary>
	public class AdminUsersCompaniesTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public AdminUsersCompaniesTests(WebApplicationFactory<Program> factory) => _factory = factory;

		[Fact]
		public async Task UsersImportedFromCsvAreMovedDisabledExportedAndDeletedButNotTheAdmin()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N")[..12];
			var csv = $"a{token},Secret123!x,a{token}@example.com,Ann,One\nb{token},Secret123!x,b{token}@example.com,Bob,Two\n";
			var upload = await client.PostAsync("/Admin/UsersUploadCsv", new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(csv)), "csvFile", "users.csv" } });
			Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
			int a = 0, b = 0;
			for (var i = 0; i < 50 && (a == 0 || b == 0); i++, await Task.Delay(200))
				(a, b) = (UserUtils.GetUserIDByEmail($"a{token}@example.com", 0), UserUtils.GetUserIDByEmail($"b{token}@example.com", 0));
			var companyId = UserUtils.GetOrCreateCompanyByName(0, "Co " + token)!.Value;
			var (adminId, _) = TestApp.AdminAndCategory();
			try
			{
				// The antiforgery token is read once from the users page and reused for every bulk
				// post below.
				var antiforgery = await client.FormToken("/Admin/Users");
				// Always ticks both imported users and appends any extra fields, such as the
				// target company or the admin's checkbox.
				Task Bulk(string action, params (string, object)[] more) => client.PostAsync("/Admin/BulkActionUsers",
					Form(new (string, object)[] { ("__RequestVerificationToken", antiforgery), ("bulkaction", action), ("cbDel" + a, "1"), ("cbDel" + b, "1") }.Concat(more).ToArray()));
				await Bulk("moveToCompany", ("selCompanyId", companyId.ToString()));
				await Bulk("disable");

				var export = await client.GetStringAsync("/Admin/UsersCsv");
				// The expected row is the id, username, email, names, company, two empty fields,
				// and True from the earlier "disable" action.
				Assert.Contains($"{a},a{token},a{token}@example.com,Ann,One,Co {token},,,True,", export);
				Assert.Contains($"{b},b{token},b{token}@example.com,Bob,Two,Co {token},,,True,", export);

				// The admin's checkbox is ticked along with the two users. The test expects the
				// users to be gone while the admin can still be read and is not disabled.
				await Bulk("delete", ("cbDel" + adminId, "1"));
				Assert.Equal((0, 0), (UserUtils.GetUserIDByEmail($"a{token}@example.com", 0), UserUtils.GetUserIDByEmail($"b{token}@example.com", 0)));
				Assert.False(UserUtils.GetUserInfoById(adminId).Disabled);
			}
			finally
			{
				UserUtils.DeleteCompany(companyId, 0);
			}
		}

		[Fact]
		public async Task CompaniesAndDepartmentsAreCreatedEditedDeletedAndCleaned()
		{
			var client = await _factory.AdminClient();
			var token = Guid.NewGuid().ToString("N");
			// Queries again on each call, so every assertion sees the current state.
			var companies = () => AdminCompaniesModel.GetCompanies(0).Where(c => c.Name.Contains(token)).ToList();

			// An empty name creates nothing and redirects back to the company list.
			Assert.EndsWith("/Admin/Companies", (await client.GetAsync("/Admin/CreateCompany?name=")).Headers.Location!.OriginalString);
			var created = await client.GetAsync("/Admin/CreateCompany?name=" + Uri.EscapeDataString("Co " + token));
			var id = int.Parse(created.Headers.Location!.OriginalString.Split('/').Last());
			Assert.Contains("/User/Trial", await client.GetStringAsync("/Admin/EditCompany/" + id));

			// An empty Name fails validation, and the form comes back showing the error summary.
			var invalid = await client.PostAsync("/Admin/EditCompany/" + id, Form(("Id", id.ToString()), ("Name", ""), ("Notes", "")));
			Assert.Contains("validation-summary-errors", await invalid.Content.ReadAsStringAsync());
			// The test expects the domains to be stored trimmed, with the "@" removed and in lower
			// case ("one.test;two.test"). The CSV export shows them joined by "; " and quoted.
			await client.PostAsync("/Admin/EditCompany/" + id, Form(("Id", id.ToString()), ("Name", "Renamed " + token), ("EmailDomain", "one.test; @Two.test"), ("Notes", "n")));
			var edited = AdminCompanyEditModel.Create(id, 0);
			Assert.Equal(("Renamed " + token, "one.test;two.test"), (edited.Name, edited.EmailDomain));
			Assert.Contains($"{id},Renamed {token},\"one.test; two.test\"", await client.GetStringAsync("/Admin/Companies?csv=true"));

			await client.GetAsync("/Admin/CreateCompany?name=" + Uri.EscapeDataString("Other " + token));
			var other = companies().Single(c => c.Name.StartsWith("Other")).CompanyID;
			// Only the "Other" company is ticked, so the renamed company should be the only one
			// left.
			await client.PostAsync("/Admin/BulkDeleteCompanies", Form(("cbDel" + other, "1")));
			Assert.Equal(new[] { id }, companies().Select(c => c.CompanyID));
			// The remaining company has no users, so the test expects the clean-up to remove it as
			// well.
			await client.GetAsync("/Admin/CleanEmptyCompanies");
			Assert.Empty(companies());

			var departments = () => UserUtils.GetAllDepartments(0).Where(d => d.Name.Contains(token)).ToList();
			await client.GetAsync("/Admin/CreateDepartment?name=" + Uri.EscapeDataString("Dep " + token));
			await client.GetAsync("/Admin/CreateDepartment?name=" + Uri.EscapeDataString("Dep2 " + token));
			var dep = departments().Single(d => d.Name == "Dep " + token).DepartmentID;
			await client.PostAsync("/Admin/SaveDepartment", Form(("departmentId", dep.ToString()), ("name", "Support " + token)));
			Assert.Contains("\"Support " + token + "\"", await client.GetStringAsync("/Admin/Departments?json=true"));
			await client.GetAsync("/Admin/DeleteDepartment/" + dep);
			Assert.Equal(new[] { "Dep2 " + token }, departments().Select(d => d.Name));
			// The clean-up is expected to remove "Dep2", the department left after the deletion,
			// which has no users.
			await client.GetAsync("/Admin/CleanEmptyDepartments");
			Assert.Empty(departments());
		}
	}
}
