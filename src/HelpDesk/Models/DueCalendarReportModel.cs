/*
 * Loads the open tickets that have a due date for one instance, for a due-date calendar. The
 * viewer's permissions and optional category, assignee and date-range arguments narrow the
 * results. The constructor appends extra AND conditions to a where-clause string, then runs one
 * Dapper query on a reports connection and stores the rows in Tickets.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.Data.SqlClient;
using HelpDesk.BusinessLayer;

namespace HelpDesk.Models
{
	public class DueCalendarReportModel
	{
		public IEnumerable<TicketBasicInfo> Tickets { get; private set; }
		public int CategoryId { get; set; }
		public int AssignedUserId { get; set; }

		public DueCalendarReportModel(int instanceId, UserInfo viewingUserInfo, int categoryId = 0, int assignedUserId = 0, DateTime? dateStart = null, DateTime? dateEnd = null)
		{
			CategoryId = categoryId;
			AssignedUserId = assignedUserId;
			using (var sqlConnection = Jitbit.Utils.DBUtils.GetNewOpenReportsConnection())
			{
				var whereClause = "";
				// Viewers who are neither administrators nor allowed to see everyone's issues get
				// only tickets in their allowed tech categories, which Dapper expands into an IN
				// list.
				if (!viewingUserInfo.IsAdministrator && !Settings.Get(instanceId).SeeEveryonesIssues)
				{
					whereClause += " AND hdIssues.CategoryID IN @categories";
				}

				// Zero (the default) or a negative id means no category filter; assignedUserId
				// follows the same rule.
				if (categoryId > 0)
				{
					whereClause += " AND hdIssues.CategoryID = @categoryId";
				}

				if (assignedUserId > 0)
				{
					whereClause += " AND hdIssues.AssignedToUserID = @assignedUserId";
				}

				// The range applies only when both ends are given; with one end missing, dates are
				// not filtered.
				if (dateStart != null && dateEnd != null)
				{
					whereClause += " AND hdIssues.DueDate BETWEEN @dateStart AND @dateEnd";
				}

				// All parameters are passed even when the where clause does not use them.
				Tickets = sqlConnection.Query<TicketBasicInfo>(
				@"SELECT hdIssues.IssueID as TicketID, hdIssues.Subject, hdIssues.DueDate, hdIssues.StatusID, hdStatus.Name AS StatusName, hdIssues.InstanceID
					FROM hdIssues WITH(NOLOCK)
					INNER JOIN hdStatus ON hdIssues.StatusID = hdStatus.StatusID
					WHERE hdIssues.InstanceID=@instanceId AND hdIssues.StatusID<>3 AND hdIssues.StatusID>-1 AND hdIssues.DueDate IS NOT NULL" + whereClause, new { instanceId, dateStart, dateEnd, categories = viewingUserInfo.GetAllowedTechCategories(), categoryId, assignedUserId }, commandTimeout: 200);
			}
		}
	}

}
