/*
 * Builds the admin company list for one instance: companies come sorted by a select-list position,
 * each gets its email domains from a second query, and sorting by domain is done in memory.
 */
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System.Collections.Generic;
using System.Linq;

namespace HelpDesk.Models;

public class AdminCompaniesModel
{
	public IEnumerable<CompanyInfo> Companies { get; set; }

	public int OrderByCol { get; set; }

	public AdminCompaniesModel(int instanceId, int orderByCol = 3)
	{
		OrderByCol = orderByCol;
		Companies = GetCompanies(instanceId, OrderByCol);

		IEnumerable<dynamic> domains;
		using (var conn = DBUtils.GetNewOpenConnection())
		{
			// Get domains for the given instance
			domains = conn.Query<dynamic>(
				"SELECT CompanyDomains.Domain, hdCompanies.CompanyID FROM CompanyDomains JOIN hdCompanies ON hdCompanies.CompanyID=CompanyDomains.CompanyID WHERE hdCompanies.InstanceID=@InstanceID",
				new { @InstanceID = instanceId });
		}

		// Assign domains to each company
		foreach(var c in Companies)
		{
			// Each company is matched against one instance-wide domain query; a company with no
			// domains gets an empty string.
			c.EmailDomain = string.Join("; ", domains.Where(x => x.CompanyID == c.CompanyID).Select(x => x.Domain.ToString()));
		}

		// Order by email domain if needed
		if(OrderByCol == 1)
		{
			// SQL position 1 is CompanyID, so domain order can only be applied here, after
			// EmailDomain is filled.
			Companies = Companies.OrderBy(c => c.EmailDomain);
		}
	}

	public static IEnumerable<CompanyInfo> GetCompanies(int instanceId, int orderByCol = 3)
	{
		using (var conn = DBUtils.GetNewOpenConnection())
		{
			// ORDER BY uses a select-list position: the default 3 sorts by Name.
			return conn.Query<CompanyInfo>("SELECT CompanyID,InstanceID,Name,Notes FROM hdCompanies WHERE InstanceID=@instanceId ORDER BY " + orderByCol, new { instanceId });
		}
	}
}
