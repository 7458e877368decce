/*
 * Lists users of one instance for the admin screen. Search turns ListMode, company and department
 * into a SQL filter and fetches enough rows to reach the requested page. It counts all matches
 * with the same filter, then trims the result to one page when paging is on.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System.Collections.Generic;
using System.Linq;

namespace HelpDesk.Models;

public class AdminUsersModel
{
	public IEnumerable<UserInfo> Users { get; private set; }

	public UserListMode ListMode { get; set; }

	public int CurrentPageNumber { get; set; }

	public int OrderByColNum { get; set; }

	public bool UsePaging { get; set; }

	public int PageCount { get; private set; }

	public int UsersCount { get; private set; }

	public int PageSize { get; set; }

	public int? DepartmentID { get; set; }

	public int? CompanyID { get; set; }

	/// <summary>
	/// Defaults: non-disabled users, first page (zero-based), sorted by the second selected column,
	/// UserName, 100 per page.
	/// </summary>
	public AdminUsersModel()
	{
		Users = Enumerable.Empty<UserInfo>();
		ListMode = UserListMode.All;
		CurrentPageNumber = 0;
		UsePaging = true;
		OrderByColNum = 2;
		PageSize = 100;
	}

	public void Search(int instanceId, bool returnTechnicianStatus = false)
	{
		// This filter is kept for UserListMode.All and any mode without a case below;
		// AllIncludingDisabled clears it entirely.
		var userFilter = "AND hdUsers.Disabled=0"; //default = show only "normal" users, non-disabled

		switch(ListMode)
		{
			case UserListMode.AdminsOnly:
				userFilter = "AND hdUsers.IsAdministrator=1";
				break;

			case UserListMode.TechsOnly:
				// A tech is an administrator or anyone with at least one hdCategoryPermissions
				// row.
				userFilter = "AND (hdUsers.IsAdministrator=1 OR hdUsers.UserID IN (SELECT UserID FROM hdCategoryPermissions))";
				break;

			case UserListMode.ShowDisabled:
				userFilter = "AND hdUsers.Disabled=1";
				break;

			case UserListMode.Managers:
				userFilter = "AND hdUsers.IsManager=1";
				break;

			case UserListMode.RegularOnly:
				userFilter = "AND hdUsers.IsAdministrator=0 AND hdUsers.UserID NOT IN (SELECT UserID FROM hdCategoryPermissions) AND hdUsers.Disabled=0";
				break;

			case UserListMode.AllIncludingDisabled:
				userFilter = "";
				break;
		}

		if(CompanyID != null)
		{
			userFilter += " AND hdUsers.CompanyID = " + CompanyID.Value.ToString();
		}

		if(DepartmentID != null)
		{
			userFilter += " AND hdUsers.DepartmentID = " + DepartmentID.Value.ToString();
		}

		// TOP covers every row up to the end of the requested page: PageSize 100 at page 2 asks
		// for 300 rows, and GetPage cuts the page out below. returnTechnicianStatus adds a
		// computed IsTech bit using the same tech rule as TechsOnly.
		string sql = "SELECT " + (UsePaging ? $"TOP {PageSize * (CurrentPageNumber + 1)}" : "") + @" hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName,
					hdUsers.CompanyID, hdCompanies.Name as CompanyName, hdUsers.DepartmentID,
					hdUsers.Email, hdUsers.SendEmail, hdUsers.LastSeen, hdUsers.Disabled, hdUsers.Phone, hdUsers.Location, hdUsers.TwoFactorAuthEnabled, hdUsers.IsAdministrator, hdUsers.IsManager, Departments.Name AS DepartmentName "
						+ (returnTechnicianStatus ? @",case when IsAdministrator=1 or exists(SELECT UserID from hdCategoryPermissions where UserID=hdUsers.Userid) then CONVERT(bit, 1) else CONVERT(bit, 0) end as IsTech" : @"")
				+ @"
				FROM hdUsers
				LEFT JOIN hdCompanies ON hdUsers.CompanyID=hdCompanies.CompanyID
				LEFT JOIN Departments ON hdUsers.DepartmentID=Departments.DepartmentID
				WHERE hdUsers.InstanceID=@instanceId " + userFilter + @"
				ORDER BY " + OrderByColNum;

		using (var conn = DBUtils.GetNewOpenConnection())
		{
			Users = conn.Query<UserInfo>(sql, new { instanceId });

			// The count query has no joins, which works because every filter refers only to
			// hdUsers columns or subqueries.
			UsersCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM hdUsers WHERE InstanceID=@instanceId " + userFilter, new { instanceId });
		}

		// Integer division plus one: 250 users at 100 per page gives 3 pages.
		PageCount = UsersCount / PageSize + 1;

		//now, paging additionally
		if(UsePaging)
		{
			Users = Users.GetPage(PageSize, CurrentPageNumber);
		}
	}
}
