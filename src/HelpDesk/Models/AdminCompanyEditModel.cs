/*
 * Backs the company edit form: Create loads a company scoped to its instance along with its
 * domains and custom field values, and Update writes the name, sanitized notes and domains back
 * through UserUtils.
 */
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace HelpDesk.Models;

public class AdminCompanyEditModel
{
	[Required]
	public string Name { get; set; }

	public string EmailDomain { get; set; }

	public string Notes { get; set; }

	public IEnumerable<TicketCustomField> Fields { get; private set; } = Enumerable.Empty<TicketCustomField>();

	public int Id { get; set; }

	public static AdminCompanyEditModel Create(int companyId, int instanceId)
	{
		using (var conn = DBUtils.GetNewOpenConnection())
		{
			// The lookup is by company ID within the given instance.
			var company = conn.Query<CompanyInfo>("SELECT * FROM hdCompanies WHERE CompanyID=@companyId AND InstanceID=@instanceId", new { companyId, instanceId }).FirstOrDefault();
			// Null also covers a company that exists only in another instance, since the query
			// filters on both IDs.
			if (company == null) return null; //company not found

			return new AdminCompanyEditModel()
			{
				Name = company.Name,
				Notes = company.Notes,
				Id = companyId,
				EmailDomain = string.Join(";", conn.Query<string>("SELECT Domain FROM CompanyDomains WHERE CompanyID=@companyId", new { companyId })),
				Fields = CustomFields.GetFieldValuesForObject(companyId, returnUnsetFields: true, instanceId, CustomFieldUsageType.Company)
			};
		}
	}

	public AdminCompanyEditModel() { }

	public void Update(int instanceId)
	{
		// Notes pass through SanitizeHtml before storing, while Name is stored as given.
		UserUtils.UpdateCompany(Id, Name, Notes.SanitizeHtml(false, false, true));
		UserUtils.UpdateCompanyEmailDomains(Id, EmailDomain, instanceId);
	}
}
