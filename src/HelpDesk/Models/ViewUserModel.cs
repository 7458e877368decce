/*
 * Gathers what the user profile page shows for one user: assets (for techs or the user themself),
 * up to seven recent tickets, custom field values, recent comments filtered by the viewer's role,
 * and the department name. All loading happens in the constructor, which stops right after the
 * lookup if the user is not found.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System.Collections.Generic;
using System.Linq;

namespace HelpDesk.Models;

public class ViewUserModel
{
	public UserInfo ViewedUser { get; private set; }

	public bool ViewingCurrentUser { get; private set; }

	public IEnumerable<AssetInfo> Assets { get; private set; }

	public bool ShowAssets { get; private set; }

	public IEnumerable<dynamic> Tickets { get; private set; }

	public bool ShowAllTicketsLink { get; set; }

	public IEnumerable<TicketComment> Comments { get; private set; }

	public IEnumerable<TicketCustomField> Fields { get; private set; }

	public string Department { get; private set; }

	public ViewUserModel(int userId, int instanceId)
	{
		ViewingCurrentUser = userId == UserUtils.CurrentUserID;
		ViewedUser = UserUtils.GetUserInfoById(userId, instanceId);
		// For an unknown user every other property is left unset, so Assets, Tickets and Comments
		// stay null.
		if (ViewedUser == null) return;

		// Assets appear only when the instance has not disabled them and the viewer is a tech or
		// is the viewed user.
		ShowAssets = (!Settings.Get(instanceId).DisableAssets) && (UserUtils.IsCurrentUserTech() || ViewingCurrentUser);

		Assets = Enumerable.Empty<AssetInfo>();

		if (ShowAssets)
		{
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				Assets = conn.Query<AssetInfo>(@"SELECT hdAssets.ModelName, hdAssetManufacturers.Name as Manufacturer, hdAssetTypes.Name as Type, hdAssets.SerialNumber, hdAssets.ItemID
						FROM hdAssets
						INNER JOIN hdAssetManufacturers ON hdAssetManufacturers.ManufacturerID=hdAssets.ManufacturerID
						INNER JOIN hdAssetTypes ON hdAssetTypes.TypeID=hdAssets.TypeID
						INNER JOIN hdAssetUsers ON hdAssetUsers.ItemID = hdAssets.ItemID
						WHERE hdAssetUsers.UserID=@UserID", new { ViewedUser.UserID });
			}
		}

		// Load recent tickets
		var tm = new TicketsModel(instanceId, ListMode.ForUser, null, null, null, ViewedUser.UserID, null, null, null, null, null, limit: 8);
		// Eight tickets are requested so that an eighth one signals there are more than the seven
		// shown.
		if (tm.Grid.Tickets.Count > 7)
		{
			Tickets = tm.Grid.Tickets.Take(7);
			ShowAllTicketsLink = true;
		}
		else Tickets = tm.Grid.Tickets;

		Fields = CustomFields.GetFieldValuesForObject(userId, returnUnsetFields: true, instanceId, CustomFieldUsageType.User);

		//load latest comments
		const string commentsQuery = @"
						CREATE TABLE #tmpComments (CommentID int not null PRIMARY KEY)

						INSERT INTO #tmpComments SELECT TOP 50 CommentID FROM hdComments WITH(NOLOCK) WHERE UserID=@UserID ORDER BY CommentID DESC

						SELECT hdComments.CommentID, hdComments.CommentDate, hdComments.Body, hdComments.ForTechsOnly,
						hdIssues.IssueID, hdIssues.Subject as TicketSubject, hdComments.IsSystem
						FROM hdComments WITH(NOLOCK)
						INNER JOIN hdIssues WITH(NOLOCK) on hdComments.IssueID=hdIssues.IssueID
						WHERE hdComments.CommentID IN (SELECT CommentID FROM #tmpComments)";

		// The 50 newest comment IDs are picked before any role filter, so the viewer may see fewer
		// than 50. Extra conditions are appended after the query's last WHERE clause, which is why
		// they start with AND.
		var p = new DynamicParameters();
		p.Add("@UserID", ViewedUser.UserID);

		var fullQuery = commentsQuery;

		// Non-techs see only comments not marked for techs, and only on tickets they own; admins
		// get no extra condition.
		if(!UserUtils.IsCurrentUserTech())
		{
			//not a tech? add some filtering
			fullQuery += " AND ForTechsOnly=0 AND hdIssues.UserID=@CurrentUserID "; //not a tech? show only non-techs-only comments (otherwise user will seecomments from other users)
			p.Add("@CurrentUserID", UserUtils.CurrentUserID); //current user
		}
		else if(UserUtils.IsCurrentUserTech() && !UserUtils.IsCurrentUserAdmin())
		{
			//IS a tech, but NOT an admin? show only for his categories
			var canSee = TicketCategories.GetAllowedCategoriesStringForCurrentTech();
			fullQuery += string.Format(" AND hdIssues.CategoryID IN ({0}) ", canSee);
		}

		fullQuery += " ORDER BY hdComments.CommentID DESC";
		// The temp table is dropped in the same batch, after the ORDER BY that ends the SELECT.
		fullQuery += " DROP TABLE #tmpComments";

		using (var conn = DBUtils.GetNewOpenConnection()) Comments = conn.Query<TicketComment>(fullQuery, p);

		//load departments
		if(ViewedUser.DepartmentID != null)
		{
			Department = UserUtils.GetDepartmentNameById(ViewedUser.DepartmentID.Value);
		}
	}
}
