/*
 * Searches users of one instance by free text and filter flags. Search builds a single SQL query
 * from whichever conditions are set and stores up to 2000 matches in Users, sorted by user name.
 */
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System.Collections.Generic;
using System.Linq;

namespace HelpDesk.Models;

public class UserSearchModel
{
	public IEnumerable<UserInfo> Users { get; private set; }

	public bool IsTech { get; set; }

	public bool IsAdmin { get; set; }

	public bool IsRegularUser { get; set; }

	public bool IsEnabled { get; set; }

	public int? CompanyID { get; set; }

	public int? DepartmentID { get; set; }

	public string Query { get; set; }

	public string TicketsMode { get; set; } = "All";

	public UserSearchModel()
	{
		// Users stays empty when Search returns early without querying.
		Users = Enumerable.Empty<UserInfo>();
	}

	public void Search(int instanceId)
	{
		// A query of under three characters only runs when some other filter is set. IsRegularUser
		// does not count here, so setting only that flag with a short query leaves Users empty.
		if(string.IsNullOrEmpty(Query) || Query.Length < 3)
		{
			if(TicketsMode == "All"
					&& IsAdmin == false
					&& IsTech == false
					&& !CompanyID.HasValue
					&& !DepartmentID.HasValue
					&& !IsEnabled) return;
		}

		using (var conn = DBUtils.GetNewOpenConnection())
		{
			// Each interpolated block adds one AND condition or nothing. Past the early return, a
			// short query is still applied: "ab" becomes LIKE '%ab%' across name, email, phone,
			// company, location, notes and secondary emails. TicketsMode values other than the
			// three named ones add no ticket condition.
			Users = conn.Query<UserInfo>(@$"SELECT TOP 2000 hdUsers.*,
						hdCompanies.Name as CompanyName, Departments.Name AS DepartmentName
					FROM hdUsers
					LEFT JOIN hdCompanies ON hdUsers.CompanyID=hdCompanies.CompanyID
					LEFT JOIN Departments ON hdUsers.DepartmentID=Departments.DepartmentID
					WHERE hdUsers.InstanceID=@InstanceID
					
					{(Query.NotBlank() ? @" AND (hdUsers.UserName like @Query OR hdUsers.Email like @Query OR hdUsers.FirstName like @Query
						OR hdUsers.LastName like @Query OR hdUsers.Phone like @Query
						OR hdCompanies.Name like @Query OR hdUsers.Location like @Query OR hdUsers.Notes like @Query
						OR UserID IN (SELECT UserID FROM SecondaryEmails WHERE Email LIKE @Query)) " : "")}

					{(TicketsMode == "WithTickets" ? " AND UserID IN (SELECT UserID FROM hdIssues WHERE InstanceID=@InstanceID) " : "")}

					{(TicketsMode == "WithNoTickets" ? " AND UserID NOT IN (SELECT UserID FROM hdIssues WHERE InstanceID=@InstanceID) " : "")}

					{(TicketsMode == "WithNoReplies" ? " AND NOT EXISTS (SELECT CommentID FROM hdComments WHERE UserID=hdUsers.UserID)  " : "")}

					{(IsTech ? " AND (IsAdministrator=1 OR UserID IN (SELECT UserID FROM hdCategoryPermissions)) " : "")}
					
					{(IsRegularUser ? " AND (IsAdministrator=0 AND UserID NOT IN (SELECT UserID FROM hdCategoryPermissions)) " : "")}

					{(IsAdmin ? " AND IsAdministrator=1 " : "")}

					{(IsEnabled ? " AND Disabled=0 " : "")}

					{(CompanyID.HasValue ? " AND hdUsers.CompanyID=" + CompanyID.Value.ToString() : "")}

					{(DepartmentID.HasValue ? " AND hdUsers.DepartmentID=" + DepartmentID.Value.ToString() : "")}

					ORDER BY UserName",
					 new { Query = "%" + Query + "%", InstanceID = instanceId });
		}
	}
}
