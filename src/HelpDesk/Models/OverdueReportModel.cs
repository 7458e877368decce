/*
 * Lists tickets created in a period that are late, or that have been logged as late, along with
 * how many times each went overdue.
 */
using static HelpDesk.BusinessLayer.CustomFields;
using HelpDesk.BusinessLayer;
using static HelpDesk.BusinessLayer.AuditLog;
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
	public class OverdueReportModel : ReportByPeriod
	{
		public IEnumerable<dynamic> Tickets { get; private set; }

		public void GetData(int instanceId)
		{
			using (var con = DBUtils.GetNewOpenReportsConnection())
			{
				// A ticket qualifies when its due date falls before its resolved date, or before
				// the current instance time if it is unresolved, or when it has an OverdueLog row.
				// Tickets with no log row show TimesOverDue as 1.
				const string sql = @"select hdIssues.IssueID, Subject, DueDate, IssueDate, ISNULL(OverdueLog.TimesOverDue, 1) AS TimesOverDue
					FROM hdIssues
					LEFT JOIN OverdueLog ON OverdueLog.IssueID = hdIssues.IssueID
					WHERE InstanceID=@InstanceID AND StatusID<>-1 AND hdIssues.IssueDate BETWEEN @dateFrom AND @dateTo
						AND (DueDate<ISNULL(ResolvedDate, @curDate) OR OverdueLog.TimesOverDue IS NOT NULL)";

				// Only the start date is cut to midnight. DateTo is passed unchanged, so unlike
				// the department report the end is not stretched to the end of its day.
				Tickets = con.Query(sql, new
				{
					instanceId,
					curDate = DateTimeUtils.GetCurrTime(instanceId),
					dateFrom = DateFrom!.Value.Date,
					dateTo = DateTo
				}, commandTimeout: 200);
			}
		}
	}
}
