using static HelpDesk.BusinessLayer.CustomFields;
using HelpDesk.BusinessLayer;
using static HelpDesk.BusinessLayer.AuditLog;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using BLL = HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;
using Dapper;
using Microsoft.Data.SqlClient;
using Jitbit.Utils;

namespace HelpDesk.Models
{
	public class UserReportModel : ReportByPeriod
	{
		public IEnumerable<dynamic> Users { get; private set; }

		public void GetData(int instanceId)
		{
			using (var con = DBUtils.GetNewOpenReportsConnection())
			{
				// The inner query counts tickets submitted in the period. The outer join then
				// counts every non-closed, non-deleted ticket of those users, whatever its date. Doing it in
				// two steps keeps the second join from multiplying the submitted count and the
				// time sum.
				const string sql = @"select Submitted.UserID, Submitted.UserName, Submitted.FirstName, Submitted.LastName, Submitted.IssuesSubmitted, Submitted.TotalTimeSpent,
					count(hdIssues.IssueID) as ActiveIssues
					from
						(SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName, COUNT (hdIssues.IssueID) as IssuesSubmitted, SUM(hdIssues.TimeSpentInSeconds) AS TotalTimeSpent
						FROM	hdUsers WITH(NOLOCK) LEFT JOIN hdIssues WITH(NOLOCK) ON hdIssues.UserID=hdUsers.UserID
						WHERE hdUsers.InstanceID=@instanceId and hdIssues.InstanceID=@instanceId AND hdIssues.StatusID>-1 AND hdIssues.IssueDate BETWEEN @dateFrom AND @dateTo
						GROUP BY hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName) as Submitted
					left join hdIssues WITH(NOLOCK) on Submitted.UserID = hdIssues.UserID and hdIssues.StatusID<>3 and hdIssues.StatusID>-1 and hdIssues.InstanceID=@instanceId
					GROUP BY Submitted.UserID, Submitted.UserName, Submitted.FirstName, Submitted.LastName, Submitted.IssuesSubmitted, Submitted.TotalTimeSpent
					ORDER BY IssuesSubmitted DESC";

				// DateTo is passed with its time part, unlike DateFrom.
				Users = con.Query(sql, new { instanceId, dateFrom = DateFrom!.Value.Date, dateTo = DateTo }, commandTimeout: 200);
			}
		}
	}
}
