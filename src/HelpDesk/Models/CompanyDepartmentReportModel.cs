/*
 * Builds a per-department ticket summary for one company over a date range. The constructor does
 * all the work: it settles the dates, runs one reporting query that groups the company users'
 * tickets by department, and then looks up the company name.
 */
using static HelpDesk.BusinessLayer.CustomFields;
using HelpDesk.BusinessLayer;
using static HelpDesk.BusinessLayer.AuditLog;
using System;
using System.Collections.Generic;
using System.Web;
using BLL = HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;
using Dapper;
using Microsoft.Data.SqlClient;
using Jitbit.Utils;

namespace HelpDesk.Models
{
	public class CompanyDepartmentReportModel
	{
		public int CompanyID { get; private set; }
		public string CompanyName { get; private set; }
		public IEnumerable<dynamic> Departments { get; private set; }

		public DateTime DateFrom { get; set; }
		public DateTime DateTo { get; set; }

		public CompanyDepartmentReportModel(int instanceId, DateTime? dateFrom, DateTime? dateTo, int companyId)
		{
			// With no start date, the start is one month before today in the instance's time, at
			// midnight. For example, a current time of 15 March 10:00 gives 15 February 00:00.
			DateFrom = dateFrom ?? DateTimeUtils.GetCurrTime(instanceId).Date.AddMonths(-1);
			// With no end date, the end is today at midnight. The query later stretches it to
			// 23:59:59.
			DateTo = dateTo ?? DateTimeUtils.GetCurrTime(instanceId).Date;
			CompanyID = companyId;

			using (var con = DBUtils.GetNewOpenReportsConnection())
			{
				// Users with no department are grouped under 'n/a'. IssuesSubmitted counts tickets
				// in the period whose StatusID is above -1. ActiveIssues counts those users'
				// tickets whose StatusID is not 3, with no date limit. The WHERE filter on
				// hdIssues columns drops rows with no ticket, so departments with no submissions
				// in the period are left out. DISTINCT is needed because the two ticket joins
				// multiply each other's rows.
				const string sql = @"SELECT ISNULL(Departments.Name, 'n/a') AS Department,
					COUNT (distinct hdIssues.IssueID) as IssuesSubmitted,
					COUNT (distinct IssuesActive.IssueID) as ActiveIssues
					FROM hdUsers
					LEFT OUTER JOIN hdIssues WITH(NOLOCK) ON hdIssues.UserID=hdUsers.UserID
					LEFT OUTER JOIN hdIssues IssuesActive WITH(NOLOCK) ON IssuesActive.InstanceID=@InstanceID AND IssuesActive.UserID=hdUsers.UserID AND IssuesActive.StatusID<>3
					LEFT OUTER JOIN Departments ON hdUsers.DepartmentID = Departments.DepartmentID
					WHERE hdIssues.InstanceID=@InstanceID AND hdIssues.StatusID>-1 AND hdUsers.InstanceID=@InstanceID AND hdUsers.CompanyID=@CompanyID AND hdIssues.IssueDate BETWEEN @dateFrom AND @dateTo
					GROUP BY ISNULL(Departments.Name, 'n/a')
					ORDER BY IssuesSubmitted DESC";

				// The end date runs to the last second of its day, so BETWEEN counts the whole of
				// DateTo, as the company report does.
				Departments = con.Query(sql, new { InstanceID = instanceId, CompanyID, dateFrom = DateFrom.Date, dateTo = DateTo.Date.AddDays(1).AddSeconds(-1) }, commandTimeout: 200);
			}

			// The company name is fetched after the report connection has been disposed.
			CompanyName = UserUtils.GetCompanyNameById(companyId,instanceId);
		}
	}
}
