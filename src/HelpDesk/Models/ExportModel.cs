/*
 * Builds CSV exports as byte arrays for one instance. GetCSV assembles a ticket query from field,
 * join and filter fragments, optionally adds custom-field columns through a SQL Server PIVOT, runs
 * it with Dapper and writes one CSV row per result. GetKbCSV does the same for knowledge-base
 * articles with a fixed query. Each method reads all rows on its own connection, disposes it, and
 * only then fills the CSV.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Csv;
using Dapper;
using HelpDesk.BusinessLayer;
using HelpDesk.Controllers;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using static HelpDesk.BusinessLayer.CustomFields;
using System.Threading;

namespace HelpDesk.Models
{
	public class ExportModel
	{
		/// <summary>
		/// An exportMode of "range" adds an IssueDate filter; any other value exports every ticket
		/// of the instance whose StatusID is above -1.
		/// </summary>
		public static async Task<byte[]> GetCSV(string exportMode, DateTime? exportDateFrom, DateTime? exportDateTo, bool includeCustomFields, int instanceId, CancellationToken cancellationToken = default)
		{
			var csvExport = new CsvExport(",", true, true);

			List<dynamic> rows = null;

			// TagString joins each tag name after a '|' through FOR XML PATH, so tags "a" and "b"
			// give "|a|b" with the leading pipe kept, and NULL when the ticket has no tags.
			var sqlFields = @"select hdIssues.IssueID, Subject, Body, hdUsers.UserName, hdUsers.Email, ISNULL(hdSections.Name + ' / ','') + hdCategories.Name as CategoryName,
				hdStatus.Name as StatusName, IssueDate, StartDate, TimeSpentInSeconds, ResolvedDate,
				hdCompanies.Name as CompanyName, Assignee.UserName as Assignee, Priority, Departments.Name as DepartmentName, hdIssues.DueDate,

				(SELECT '|' + Name
				FROM hdTags
				INNER JOIN hdIssueTags on hdIssueTags.TagID = hdTags.TagID
				WHERE IssueID = hdIssues.IssueID
				FOR XML PATH('')) as TagString
";

			var sqlFrom = @"from hdIssues WITH (NOLOCK)
inner join hdCategories WITH (NOLOCK) on hdCategories.CategoryID = hdIssues.CategoryID
left join hdSections WITH (NOLOCK) on hdSections.SectionID = hdCategories.SectionID 
inner join hdUsers WITH (NOLOCK) on hdUsers.UserID = hdIssues.UserID 
left join hdUsers as Assignee  WITH (NOLOCK) on hdIssues.AssignedToUserID = Assignee.UserID
left join hdCompanies WITH (NOLOCK) on hdUsers.CompanyID = hdCompanies.CompanyID
left join Departments WITH (NOLOCK) on hdUsers.DepartmentID = Departments.DepartmentID
inner join hdStatus WITH (NOLOCK) on hdStatus.StatusID = hdIssues.StatusID ";

			var sqlWhere = " where hdIssues.InstanceID = @instanceId AND hdIssues.StatusID>-1 ";

			var pivotColumnValue = "";
			var fields = new List<CustomFieldInfo>();
			if (includeCustomFields)
			{
				// Only the fields returned here become columns; if the list is empty, no join or
				// pivot is added and the per-row loop writes no custom columns.
				fields = CustomFields.GetCustomFields(instanceId, AccessType.ForAdminsOnly, false, 0, CustomFieldUsageType.Ticket);
				if (fields.Count > 0)
				{
					sqlFields += ", hdCustomFieldValues.FieldID, hdCustomFieldValues.Value as CFValue ";
					// The join yields one row per ticket and matching field value, which the PIVOT
					// below folds back into one row per ticket.
					sqlFrom += " LEFT JOIN hdCustomFieldValues WITH(NOLOCK) on hdCustomFieldValues.IssueID=hdIssues.IssueID AND FieldID IN (" + fields.Select(f => f.FieldID).ToStr() + ") ";
				}

				var delimiter = "";
				foreach (var field in fields)
				{
					// The bracketed IDs become the pivot column names, so fields 4 and 9 give
					// "[4],[9]".
					pivotColumnValue += delimiter + "[" + field.FieldID + "]";
					delimiter = ",";
				}
			}

			if (exportMode == "range")
			{
				sqlWhere += " AND (hdIssues.IssueDate BETWEEN @dateFrom AND @dateTo)";
			}

			var sql = sqlFields + sqlFrom + sqlWhere;

			if (pivotColumnValue != "")
			{
				// max(CFValue) picks a single value when a ticket has several for the same field;
				// tickets with no value get NULL in that column.
				sql = "select * from (" + sql + ") src PIVOT (max(CFValue) for FieldID in (" + pivotColumnValue + ") ) piv";
			}

			using (SqlConnection cn = DBUtils.GetNewOpenReportsConnection())
			{
				// dateTo is moved to 23:59 on the To day so that BETWEEN covers that day; a To
				// time of 15:30 becomes 23:59 on the same day. Without a To date, the current day
				// is used. Both dates are bound even outside range mode, where the SQL does not
				// reference them.
				rows = (await cn.QueryAsync(new CommandDefinition(sql, new { instanceId, dateFrom = exportDateFrom, dateTo = (exportDateTo ?? DateTime.Now).Date.AddHours(23).AddMinutes(59) }, commandTimeout: 200, cancellationToken: cancellationToken))).AsList();
			}

			foreach (var row in rows)
			{
				csvExport.AddRow();

				csvExport["Subject"] = row.Subject;
				csvExport["Body"] = row.Body;
				csvExport["Email"] = row.Email;
				csvExport["Category Name"] = row.CategoryName;
				csvExport["Company Name"] = row.CompanyName;
				csvExport["Assignee"] = row.Assignee;
				csvExport["Ticket Date"] = (DateTime)row.IssueDate;
				csvExport["TicketID"] = row.IssueID;
				csvExport["Username"] = row.UserName;
				csvExport["StatusName"] = row.StatusName;
				csvExport["Start Date"] = row.StartDate as DateTime?;
				csvExport["Time spent in seconds"] = row.TimeSpentInSeconds;
				csvExport["Closed Date"] = row.ResolvedDate as DateTime?;
				// Priority is stored as a number and is turned into its description for this
				// instance.
				csvExport["Priority"] = TicketPriority.GetPriorityDescription((int)row.Priority, instanceId);
				csvExport["Department Name"] = row.DepartmentName;
				csvExport["Due date"] = row.DueDate;
				csvExport["Tags"] = row.TagString;

				foreach (var field in fields)
				{
					// The header includes the field ID, so two fields with the same name still get
					// separate columns.
					csvExport[field.FieldName + " (field " + field.FieldID + ")"] = TicketGridModel.GetCustomFieldValue((dynamic)row, field);
				}
			}

			return csvExport.ExportToBytes();
		}

		public static byte[] GetKbCSV(int instanceId)
		{
			IEnumerable<dynamic> rows = Enumerable.Empty<dynamic>();

			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			{
				// The substring from position 3 drops the leading ", ", so tags come out as "x,
				// y", capped at 1000 characters. The LEFT JOIN keeps articles whose creator has no
				// user row, leaving CreatedBy NULL.
				rows = cn.Query(@"SELECT ArticleID, Subject, Body, hdCategories.Name as CategoryName
					,
					substring((SELECT ', ' + Name
						FROM hdTags
						INNER JOIN KBArticleTags on KBArticleTags.TagID = hdTags.TagID
						WHERE ArticleID = KBArticles.ArticleID
						FOR XML PATH('')), 3, 1000) as TagString
					, hdUsers.UserName, KBArticles.DateCreated

					FROM KBArticles
					INNER JOIN hdCategories ON KBArticles.CategoryID = hdCategories.CategoryID
					LEFT JOIN hdUsers ON hdUsers.UserID=KBArticles.CreatedByUserID
					WHERE KBArticles.InstanceID=@InstanceID", new { InstanceID = instanceId });
			}

			var csvExport = new CsvExport(",", true, true);

			foreach (var row in rows)
			{
				csvExport.AddRow();

				csvExport["ArticleID"] = row.ArticleID;
				csvExport["Subject"] = row.Subject;
				csvExport["Body"] = row.Body;
				csvExport["CategoryName"] = row.CategoryName;
				csvExport["Tags"] = row.TagString;
				csvExport["CreatedBy"] = row.UserName;
				csvExport["Date"] = row.DateCreated;
			}

			return csvExport.ExportToBytes();
		}
	}
}
