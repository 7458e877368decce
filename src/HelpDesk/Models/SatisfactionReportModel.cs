/*
 * Builds a satisfaction report for one instance over a date period. It filters tickets by
 * category, requester company, assignee and the current viewer's visibility, loads them with
 * Dapper, and counts tickets per rating for a chart. GetData must be called before Tickets or
 * RatingChartData are read, because both stay null until then.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HelpDesk.Models;

public class SatisfactionReportModel : ReportByPeriod
{
	public Dictionary<string, int> RatingChartData { get; private set; }
	public IEnumerable<dynamic> Tickets { get; private set; }
	//1 - by issue date; 2 - resolution date
	public int PeriodMode { get; set; } = 1;
	public List<int> Categories { get; set; }
	public int FromCompanyId { get; set; }
	public int AssignedToUserId { get; set; }

	public SatisfactionReportModel()
	{
		Categories = new List<int>();
	}

	public void GetData(int instanceId)
	{
		string CategorySearchSQL = "";
		// The category IDs are joined into the SQL text, so [3,7] gives "IN (3,7)". An empty list
		// adds no category filter.
		if (Categories.Count > 0) CategorySearchSQL = $" AND (hdIssues.CategoryID IN ({string.Join(",", Categories.ToArray())}))";

		if (FromCompanyId != 0) CategorySearchSQL += @"
 AND hdIssues.UserID IN (SELECT UserID FROM hdUsers WHERE InstanceID=@InstanceID AND CompanyID=@FromCompanyId)	 ";

		if (AssignedToUserId != 0) CategorySearchSQL += $" AND (hdIssues.AssignedToUserID = @AssignedToUserId) ";

		var allowedCategoriesAtt = new List<int>();

		// Managers who have a company see only tickets raised by users of that company. Other
		// restricted users see only the categories allowed for the current tech, which are passed
		// as @categories for Dapper to expand into a list.
		if (!UserUtils.IsCurrentUserAdmin() && !Settings.Get(instanceId).SeeEveryonesIssues) //admin sees all always
		{
			if (UserUtils.CurrentUserInfo.IsManager && UserUtils.CurrentUserInfo.CompanyId != null)
			{
				CategorySearchSQL += $" AND hdIssues.UserID IN (SELECT UserID FROM hdUsers WHERE CompanyID={UserUtils.CurrentUserInfo.CompanyId}) ";
			}
			else
			{
				CategorySearchSQL += $" AND CategoryID IN @categories ";
				allowedCategoriesAtt = TicketCategories.GetAllowedCategoriesForCurrentTech();
			}
		}

		using (var conn = Jitbit.Utils.DBUtils.GetNewOpenConnection())
		{
			// PeriodMode 1 filters on the issue date. Any other value filters on the resolved date
			// and requires StatusID 3. Tickets with negative statuses are excluded.
			Tickets = conn.Query(
			@$"SELECT hdIssues.IssueID, hdIssues.Subject, hdIssues.Rating, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName,
						hdIssues.StatusID, hdStatus.Name AS Status, hdIssues.UpdatedByUser, hdIssues.UpdatedByPerformer, hdIssues.UserID
					FROM hdIssues WITH(NOLOCK)
					INNER JOIN hdStatus ON hdIssues.StatusID = hdStatus.StatusID
					INNER JOIN hdUsers ON hdIssues.UserID = hdUsers.UserID
					WHERE {(PeriodMode == 1 ? "hdIssues.IssueDate" : "hdIssues.StatusID=3 AND hdIssues.ResolvedDate")} BETWEEN @DateFrom and @DateTo AND hdIssues.InstanceID=@InstanceID AND hdIssues.StatusID>-1{CategorySearchSQL}"
			, new { DateFrom, DateTo, instanceId, FromCompanyId, AssignedToUserId, categories = allowedCategoriesAtt }
			);
		}

		// Tickets are grouped by their raw Rating. The group is labelled with the TicketRating
		// name, and a null rating is labelled as value 0.
		RatingChartData = Tickets
			.GroupBy(t => t.Rating)
			.Select(x => new { TicketCount = x.Count(), RatingName = ((TicketRating)(x.First().Rating ?? 0)).ToString() })
			.ToDictionary(x => x.RatingName, x => x.TicketCount);
	}

}
