/*
 * Builds a per-company ticket report for one instance and period. One SQL query joins companies to
 * their users' tickets, each row gets a response time in minutes, and the rows are grouped by
 * company into counts and averages. GetData fills Companies and reads DateFrom and DateTo through
 * .Value, so both must be set before it runs.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;

#endregion

namespace HelpDesk.Models;

public class CompanyReportModel : ReportByPeriod
{
	public IEnumerable<dynamic> Companies { get; private set; }
	
	public void GetData(int instanceId)
	{
	    using var connection = Jitbit.Utils.DBUtils.GetNewOpenReportsConnection();
	    // Rows whose StatusID is not 3 pass whatever their dates. Other rows pass only if they
	    // were created or resolved within the period.
	    var sql = @"SELECT hdCompanies.Name, hdCompanies.CompanyID,
						StatusID, hdIssues.IssueID, IssueDate, ResolvedDate, TimeSpentInSeconds, StartDate					
					FROM hdCompanies
					LEFT JOIN hdUsers WITH(NOLOCK) ON hdCompanies.CompanyID=hdUsers.CompanyID
					LEFT OUTER JOIN hdIssues WITH(NOLOCK) ON hdIssues.UserID=hdUsers.UserID AND hdIssues.InstanceID=@InstanceID 
					WHERE hdCompanies.InstanceID=@InstanceID AND hdIssues.StatusID>-1 AND (hdIssues.StatusID<>3 OR hdIssues.IssueDate BETWEEN @dateFrom AND @dateTo OR hdIssues.ResolvedDate BETWEEN @dateFrom AND @dateTo) ";

	    // For non-admins, the allowed category list is spliced into the SQL text, which limits the
	    // rows to those categories.
	    if (!UserUtils.IsCurrentUserAdmin())
	    {
	        var allowedCategoriesString = TicketCategories.GetAllowedCategoriesStringForCurrentTech();
	        sql += $" AND hdIssues.CategoryID IN ({allowedCategoriesString}) ";
	    }

        // dateFrom is cut to midnight, while dateTo is used with its time of day.
        var issues = connection.Query(sql, new {InstanceID = instanceId, dateFrom = DateFrom.Value.Date, dateTo = DateTo.Value }, commandTimeout: 200);

        foreach (var item in issues)
	    {
	        // This adds a ResponseTime member to each buffered dynamic row, so the grouping below
	        // sees it. The value is measured from IssueDate to StartDate using the instance
	        // settings.
	        if (item.StartDate != null)
                item.ResponseTime = (int)DateTimeUtils.TimeDiff(Settings.Get(instanceId), (DateTime)item.IssueDate, (DateTime)item.StartDate, int.MaxValue).TotalMinutes;
	        else
                item.ResponseTime = null;
	    }

	    // Companies is a deferred query that runs again on each enumeration. Its date counts use
	    // strict < and >, unlike the inclusive BETWEEN in the SQL.
	    Companies =
			from t in issues
				group t by new {t.Name, t.CompanyID}
				into g
				select new
				       	{
				       		// AverageResponseTime averages ResponseTime minutes only over tickets that have
				       		// a StartDate. When there are none, DefaultIfEmpty makes the result 0.
				       		g.Key.CompanyID,
				       		g.Key.Name,

				       		ActiveIssues = g.Count(x => x.StatusID != TicketStatus.Closed),

				       		IssuesSubmitted = g.Count(x => (x.IssueDate > (DateTime)DateFrom.Value.Date) && (x.IssueDate < DateTo.Value)),

				       		IssuesClosed = g.Count(x => (x.StatusID == TicketStatus.Closed) && (x.ResolvedDate > DateFrom.Value.Date) && (x.ResolvedDate < DateTo.Value)),

							AverageTimeSpent = g.DefaultIfEmpty().Average(x => (int)x.TimeSpentInSeconds),

							AverageResponseTime = g.Where(x => x.ResponseTime != null).DefaultIfEmpty().Average(x => (int)(x?.ResponseTime ?? 0))
						};
    }
}
