/*
 * Builds an ad-hoc ticket report for one instance by choosing one label to group tickets under and
 * one measure to aggregate. BuildReport picks the grouping expression and joins from GroupBy, then
 * the selected columns and extra filters from AggregateBy, and adds the optional category and
 * submitter filters as parameters. It runs the assembled SELECT through Dapper, then groups and
 * aggregates the raw rows in memory. Results ends up with one entry per distinct label, holding
 * text and integer forms of the average and sum, ordered by the integer sum. GetMonthNumber turns
 * month-name labels back into numbers.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace HelpDesk.Models
{
    /// <summary>
    /// Callers set GroupBy, AggregateBy and the filters, then call BuildReport. Both period bounds
    /// inherited from ReportByPeriod must be set, because BuildReport reads DateFrom.Value and
    /// DateTo.Value.
    /// </summary>
    public class CustomReportModel : ReportByPeriod
    {
        /// <summary>
        /// Each value picks the label column a ticket row is grouped under; the query returns that
        /// label as DataName.
        /// </summary>
        public enum GroupByType
        {
            Category,
            Status,
            Assignee,
            Company,
            Department,
            Month,
            CustomField,
            Priority,
            Tag,
            Submitter,
            Location,
            Section,
            TimeOfDay,
            Origin
        }

        /// <summary>
        /// Each value picks which columns are selected per row and how a group's AVG and SUM are
        /// computed from them.
        /// </summary>
        public enum AggregateByType
        {
            TimeSpent,
            Duration,
            ResponseTime,
            TicketCount,
            ReplyCount
        }

        /// <summary>
        /// Read only when GroupBy is CustomField, and then it must have a value, since its Value is
        /// taken to choose whose field values become group labels.
        /// </summary>
        public int? GroupByCustomFieldId { get; set; }
        public GroupByType GroupBy { get; set; }
        public AggregateByType AggregateBy { get; set; }
        /// <summary>
        /// When set, only tickets whose hdIssues.UserID equals it are counted.
        /// </summary>
        public int? FromUserId { get; set; }

        public IEnumerable<CustomReportResult> Results { get; set; }

        /// <summary>
        /// An empty list applies no category filter.
        /// </summary>
        public List<int> Categories { get; set; } = new List<int>();

        public CustomReportModel()
        {
            Results = Enumerable.Empty<CustomReportResult>();
            GroupBy = GroupByType.Category;
            AggregateBy = AggregateByType.TicketCount;
        }

        public void BuildReport(int instanceId)
        {
            // These fragments are filled by the two switches and spliced into one SELECT; each
            // piece starts with a space so the concatenation stays valid SQL.
            var joins = "";
            var grouping = "";
            var agg = "";

            var filter = "";
            var sql = "";

            switch (GroupBy)
            {
                case GroupByType.Category:
                    grouping += " ISNULL(hdSections.Name + ' / ', '') +  hdCategories.Name ";
                    // The inner join drops tickets without a matching category. The left join
                    // keeps categories with no section, and their label is the category name alone
                    // because NULL + ' / ' is NULL.
                    joins += " INNER JOIN hdCategories ON hdCategories.CategoryID=hdIssues.CategoryID LEFT JOIN hdSections on hdSections.SectionID = hdCategories.SectionID";
                    break;
                case GroupByType.Status:
                    grouping += " hdStatus.Name ";
                    joins += " INNER JOIN hdStatus ON hdStatus.StatusID=hdIssues.StatusID ";
                    break;
                case GroupByType.Assignee:
                    grouping += " hdUsers.UserName ";
                    // Tickets whose AssignedToUserID matches no user, including those where it is
                    // NULL, drop out of this grouping.
                    joins += " INNER JOIN hdUsers ON hdUsers.UserID=hdIssues.AssignedToUserID ";
                    break;
                case GroupByType.Company:
                    grouping += " ISNULL(hdCompanies.Name, 'n/a') ";
                    // The left join keeps submitters without a company, and ISNULL labels them
                    // 'n/a'.
                    joins += " INNER JOIN hdUsers ON hdUsers.UserID=hdIssues.UserID LEFT JOIN hdCompanies ON hdCompanies.CompanyID=hdUsers.CompanyID ";
                    break;
                case GroupByType.Department:
                    grouping += " ISNULL(Departments.Name, 'n/a') ";
                    joins += " INNER JOIN hdUsers ON hdUsers.UserID=hdIssues.UserID LEFT JOIN Departments ON hdUsers.DepartmentID = Departments.DepartmentID";
                    break;
                case GroupByType.Month:
                    // Only the month name is used, so the same month in different years shares one
                    // group.
                    grouping += " DATENAME(month, hdIssues.IssueDate) ";
                    break;
                case GroupByType.Tag:
                    grouping += " hdTags.Name ";
                    // A ticket with several tags yields one row per tag and is counted under each;
                    // untagged tickets drop out.
                    joins += @" INNER JOIN hdIssueTags ON hdIssues.IssueId = hdIssueTags.IssueId 
                                JOIN hdTags ON hdTags.TagID = hdIssueTags.TagID ";
                    break;
                case GroupByType.Priority:
                    grouping += " Priorities.Name ";
                    joins += " INNER JOIN Priorities ON Priorities.PriorityID=hdIssues.Priority ";
                    break;
                case GroupByType.CustomField:
                    // The left join keeps tickets with no value for the chosen field, and ISNULL
                    // below labels them with an empty string.
                    joins += " LEFT JOIN hdCustomFieldValues ON hdIssues.IssueID = hdCustomFieldValues.IssueID AND hdCustomFieldValues.FieldID = " + GroupByCustomFieldId;

                    switch (CustomFields.GetFieldType(GroupByCustomFieldId.Value))
                    {
                        default:
                            grouping += " ISNULL(hdCustomFieldValues.Value, '') ";
                            break;
                    }
                    break;
                case GroupByType.Submitter:
                    grouping += " hdUsers.UserName ";
                    joins += " INNER JOIN hdUsers ON hdUsers.UserID=hdIssues.UserID ";
                    break;
                case GroupByType.Location:
                    grouping += " ISNULL(hdUsers.Location, 'n/a') ";
                    joins += " INNER JOIN hdUsers ON hdUsers.UserID=hdIssues.UserID ";
                    break;

                case GroupByType.Section:
                    grouping += "  ISNULL(hdSections.Name, '(none)') ";
                    joins += " INNER JOIN hdCategories ON hdCategories.CategoryID=hdIssues.CategoryID LEFT JOIN hdSections on hdSections.SectionID = hdCategories.SectionID";
                    break;
                case GroupByType.TimeOfDay:
                    // This is the hour 0 to 23 of IssueDate, so after ToString below the group
                    // keys are "0" to "23".
                    grouping += "  DATEPART(HOUR, hdIssues.IssueDate) ";
                    joins += " INNER JOIN hdCategories ON hdCategories.CategoryID=hdIssues.CategoryID LEFT JOIN hdSections on hdSections.SectionID = hdCategories.SectionID";
                    break;
                case GroupByType.Origin:
                    // The label expression is generated from the TicketOrigin enum over the
                    // hdIssues.Origin column.
                    grouping += $"{VariousUtils.GetEnumCaseSql<TicketOrigin>("hdIssues.Origin")}";
                    break;
            }

            switch (AggregateBy)
            {
                case AggregateByType.Duration:
                    // Duration and ResponseTime select two dates per ticket and take their
                    // difference in C#. The filter drops tickets lacking the end date, which keeps
                    // the (DateTime) casts below from meeting a null.
                    agg = " hdIssues.IssueDate, hdIssues.ResolvedDate ";
                    filter += " AND hdIssues.ResolvedDate IS NOT NULL";
                    break;
                case AggregateByType.ResponseTime:
                    agg = " hdIssues.IssueDate, hdIssues.StartDate ";
                    filter += " AND hdIssues.StartDate IS NOT NULL";
                    break;
                case AggregateByType.TicketCount:
                    agg = " hdIssues.IssueID ";
                    break;
                case AggregateByType.TimeSpent:
                    agg = " hdIssues.TimeSpentInSeconds ";
                    break;
                case AggregateByType.ReplyCount:
                    // This yields one row per non-system comment; tickets with no such comment
                    // drop out because of the inner join.
                    agg = " hdComments.CommentID ";
                    joins += " JOIN hdComments ON hdComments.IssueID=hdIssues.IssueID AND hdComments.IsSystem=0 ";
                    break;
            }

            var param = new DynamicParameters();

            if (Categories.Count > 0)
            {
                // Dapper expands the list into an IN (...) parameter list.
                filter += $" AND (hdIssues.CategoryID IN @Categories) ";
                param.Add("@Categories", Categories);
            }

            if (FromUserId.HasValue)
            {
                filter += $" AND hdIssues.UserID=@FromUserId ";
                param.Add("@FromUserId", FromUserId);
            }

            // Both date bounds are strict, and DateFrom is cut to midnight. With DateFrom at 5
            // March 14:00, a ticket at 5 March 09:00 counts, but one at exactly 00:00 does not;
            // DateTo is used with its time. StatusID>-1 drops tickets with negative status IDs.
            sql = $"SELECT {grouping} AS DataName, {agg} FROM hdIssues WITH(NOLOCK) {joins} WHERE hdIssues.InstanceID=@InstanceID  AND hdIssues.StatusID>-1  AND hdIssues.IssueDate > @DateFrom AND hdIssues.IssueDate < @DateTo {filter}";

            param.Add("@DateFrom", DateFrom.Value.Date);
            param.Add("@DateTo", DateTo.Value);
            param.Add("@InstanceID", instanceId);

            // Query buffers all rows by default, so the in-memory grouping below still has data
            // after the connection is disposed at method end.
            using var conn = DBUtils.GetNewOpenConnection();
            var reportData = conn.Query(sql, param);

            // These per-instance settings are passed to DateTimeUtils.TimeDiff for every duration.
            var settings = Settings.Get(instanceId);

            switch (AggregateBy)
            {
                case AggregateByType.Duration:
                    // Each ticket's difference is truncated to whole minutes before averaging or
                    // summing. AVG rounds the mean with Convert.ToInt32, while iAVG truncates it,
                    // so a mean of 90.6 gives AVG of 91 minutes and iAVG of 90.
                    Results = reportData.GroupBy(r => r.DataName.ToString()).Select(g => new CustomReportResult
                    {
                        DataName = g.Key,
                        AVG = StringUtils.TimeSpanToString(TimeSpan.FromMinutes(Convert.ToInt32(g.Average(w => (int)DateTimeUtils.TimeDiff(settings, (DateTime)w.IssueDate, (DateTime)w.ResolvedDate, int.MaxValue).TotalMinutes)))),
                        SUM = StringUtils.TimeSpanToString(TimeSpan.FromMinutes(Convert.ToInt32(g.Sum(w => (int)DateTimeUtils.TimeDiff(settings, (DateTime)w.IssueDate, (DateTime)w.ResolvedDate, int.MaxValue).TotalMinutes)))),

                        iAVG = (int)g.Average(w => (int)DateTimeUtils.TimeDiff(settings, (DateTime)w.IssueDate, (DateTime)w.ResolvedDate, int.MaxValue).TotalMinutes),
                        iSUM = (int)g.Sum(w => (int)DateTimeUtils.TimeDiff(settings, (DateTime)w.IssueDate, (DateTime)w.ResolvedDate, int.MaxValue).TotalMinutes)
                    });
                    break;

                case AggregateByType.ResponseTime:
                    // This works like Duration but measures up to StartDate, and here iAVG rounds
                    // the mean just as AVG does.
                    Results = reportData.GroupBy(r => r.DataName.ToString()).Select(g => new CustomReportResult
                    {
                        DataName = g.Key,
                        AVG = StringUtils.TimeSpanToString(TimeSpan.FromMinutes(Convert.ToInt32(g.Average(w => (int)DateTimeUtils.TimeDiff(settings, (DateTime)w.IssueDate, (DateTime)w.StartDate, int.MaxValue).TotalMinutes)))),
                        SUM = StringUtils.TimeSpanToString(TimeSpan.FromMinutes(Convert.ToInt32(g.Sum(w => (int)DateTimeUtils.TimeDiff(settings, (DateTime)w.IssueDate, (DateTime)w.StartDate, int.MaxValue).TotalMinutes)))),

                        iAVG = Convert.ToInt32(g.Average(w => (int)DateTimeUtils.TimeDiff(settings, (DateTime)w.IssueDate, (DateTime)w.StartDate, int.MaxValue).TotalMinutes)),
                        iSUM = Convert.ToInt32(g.Sum(w => (int)DateTimeUtils.TimeDiff(settings, (DateTime)w.IssueDate, (DateTime)w.StartDate, int.MaxValue).TotalMinutes))
                    });
                    break;

                case AggregateByType.TicketCount:
                    // Each row is one ticket, or one ticket-tag pair under Tag grouping, so the
                    // row count is the count. Average and sum are both set to that count.
                    Results = reportData.GroupBy(r => r.DataName.ToString()).Select(g => new CustomReportResult
                    {
                        DataName = g.Key,
                        AVG = g.Count().ToString(),
                        SUM = g.Count().ToString(),

                        iAVG = g.Count(),
                        iSUM = g.Count(),
                    });
                    break;

                case AggregateByType.TimeSpent:
                    // Values are seconds: a group with 3600 and 1800 gives SUM of 5400 seconds and
                    // AVG of 2700, both rounded by Convert.ToInt32.
                    Results = reportData.GroupBy(r => r.DataName.ToString()).Select(g => new CustomReportResult
                    {
                        DataName = g.Key,
                        AVG = StringUtils.TimeSpanToString(TimeSpan.FromSeconds(Convert.ToInt32(g.Average(w => w.TimeSpentInSeconds)))),
                        SUM = StringUtils.TimeSpanToString(TimeSpan.FromSeconds(Convert.ToInt32(g.Sum(w => w.TimeSpentInSeconds)))),

                        iAVG = Convert.ToInt32(g.Average(w => w.TimeSpentInSeconds)),
                        iSUM = Convert.ToInt32(g.Sum(w => w.TimeSpentInSeconds)),
                    });
                    break;

                case AggregateByType.ReplyCount:
                    // Each row is one non-system reply, so the count is replies per group and
                    // fills both average and sum.
                    Results = reportData.GroupBy(r => r.DataName.ToString()).Select(g => new CustomReportResult
                    {
                        DataName = g.Key,
                        AVG = g.Count().ToString(),
                        SUM = g.Count().ToString(),

                        iAVG = g.Count(),
                        iSUM = g.Count(),
                    });
                    break;
            }

            // Results stays a deferred LINQ chain over the buffered rows, so each enumeration
            // regroups and re-sorts them, largest integer sum first.
            Results = Results.OrderByDescending(r => r.iSUM);
        }

        /// <summary>
        /// This maps English month names to 1 to 12. DATENAME yields these names only under an
        /// English language setting, and any other input, including null, returns 1.
        /// </summary>
        public static int GetMonthNumber(string monthName)
        {
            return monthName switch
            {
                "January" => 1,
                "February" => 2,
                "March" => 3,
                "April" => 4,
                "May" => 5,
                "June" => 6,
                "July" => 7,
                "August" => 8,
                "September" => 9,
                "October" => 10,
                "November" => 11,
                "December" => 12,
                _ => 1
            };
        }
    }
}
