/*
 * Loads the tickets that matter for a date range with one filtered query, then computes every
 * count in memory. GetData adds a SQL condition for each filter that is set and runs the query on
 * a reports connection. It then walks GetPeriods to fill the created/closed and still-open lists,
 * and finally fills seven weekday rows. DateFrom and DateTo must both have values. Calling GetData
 * again appends to the existing lists.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using System.Globalization;

namespace HelpDesk.Models;

/// <summary>
/// Ticket dynamics: tickets created and closed per day, week or month (GroupBy 1, 7 or 30), tickets still open at the end
/// of each period, and tickets created and closed per weekday.
/// </summary>
public class DynamicsReportModel : ReportByPeriod
{
    /// <summary>
    /// Category IDs to filter on; an empty list means no category filter.
    /// </summary>
    public List<int> Categories { get; set; } = new List<int>();

    public List<int> Companies { get; set; } = new List<int>();

    /// <summary>
    /// Tag string resolved to tag IDs; blank, or resolving to no tags, means no tag filter.
    /// </summary>
    public string Tags { get; set; }

    /// <summary>
    /// Use 7 for weeks and 30 for calendar months; any other value gives days.
    /// </summary>
    public int GroupBy { get; set; } = 1;

    public int? AssignedToUserId { get; set; }

    public List<PeriodCounts> TicketCountsPerX { get; private set; } = new List<PeriodCounts>();

    public List<ActiveCount> ActiveTicketsPerX { get; private set; } = new List<ActiveCount>();

    public List<WeekDayCounts> TicketsPerWeekDay { get; private set; } = new List<WeekDayCounts>();

    public class PeriodCounts
    {
        public string DateName { get; set; }
        public int IssueCreatedCount { get; set; }
        public int IssueClosedCount { get; set; }
    }

    public class ActiveCount
    {
        public string DateName { get; set; }
        public int IssueCount { get; set; }
    }

    public class WeekDayCounts
    {
        public string IssueWeekDay { get; set; }
        public int IssuesCreatedCount { get; set; }
        public int IssuesClosedCount { get; set; }
    }

    public void GetData(int instanceId)
    {
        // A ticket is left out only when it has status 3 and was resolved before DateFrom, so
        // tickets still open at the start stay in for the active counts.
        var sql = @"SELECT hdIssues.IssueDate, hdIssues.ResolvedDate, hdIssues.StatusID
            FROM hdIssues WITH(NOLOCK)
            WHERE hdIssues.InstanceID=@InstanceID AND hdIssues.StatusID>-1 AND hdIssues.IssueDate <= @DateTo
            AND (hdIssues.StatusID<>3 OR hdIssues.ResolvedDate IS NULL OR hdIssues.ResolvedDate >= @DateFrom)";
        if (Categories.Count > 0)
            sql += " AND hdIssues.CategoryID IN @Categories";
        // Non-admins are limited to their allowed categories unless the instance setting lets them
        // see everyone's tickets.
        if (!UserUtils.IsCurrentUserAdmin() && !Settings.Get(instanceId).SeeEveryonesIssues)
            sql += $" AND hdIssues.CategoryID IN ({TicketCategories.GetAllowedCategoriesStringForCurrentTech()}) ";
        if (Companies.Count > 0)
            sql += " AND hdIssues.UserID IN (SELECT UserID FROM hdUsers WITH(NOLOCK) WHERE CompanyID IN @Companies)";
        if (AssignedToUserId != null)
            sql += " AND hdIssues.AssignedToUserID=@AssignedToUserId";
        var tagIds = string.IsNullOrWhiteSpace(Tags) ? new List<int>() : TagUtils.GetTagsFromTagString(Tags, instanceId).Select(t => t.TagID).ToList();
        if (tagIds.Count > 0)
            sql += " AND hdIssues.IssueID IN (SELECT IssueID FROM hdIssueTags WHERE TagID IN @TagIds)";

        List<(DateTime IssueDate, DateTime? ResolvedDate, int StatusID)> tickets;
        using (var conn = Jitbit.Utils.DBUtils.GetNewOpenReportsConnection())
        {
            tickets = conn.Query<(DateTime, DateTime?, int)>(sql, new { InstanceID = instanceId, DateFrom, DateTo, Categories, Companies, AssignedToUserId, TagIds = tagIds }, commandTimeout: 200).AsList();
        }

        // Gives a date only for closed tickets. For any other ticket the null makes every
        // comparison false, so it never counts as closed.
        DateTime? Closed((DateTime IssueDate, DateTime? ResolvedDate, int StatusID) t) => t.StatusID == TicketStatus.Closed ? t.ResolvedDate : null;

        foreach (var (start, end, name) in GetPeriods())
        {
            TicketCountsPerX.Add(new PeriodCounts
            {
                DateName = name,
                IssueCreatedCount = tickets.Count(t => t.IssueDate >= start && t.IssueDate < end),
                IssueClosedCount = tickets.Count(t => Closed(t) >= start && Closed(t) < end)
            });
            // Counts tickets open at the period end: created before end and not closed before it.
            // With daily periods, a ticket created Jan 3 and closed Jan 5 counts on Jan 3 and Jan
            // 4 only.
            ActiveTicketsPerX.Add(new ActiveCount
            {
                DateName = name,
                IssueCount = tickets.Count(t => t.IssueDate < end && !(Closed(t) < end))
            });
        }

        // Monday first; only tickets created or closed within the period count.
        foreach (var day in Enumerable.Range(1, 7).Select(d => (DayOfWeek)(d % 7)))
        {
            // d % 7 turns 7 into Sunday. The created count needs only the lower bound because the
            // query already caps IssueDate at DateTo.
            TicketsPerWeekDay.Add(new WeekDayCounts
            {
                IssueWeekDay = CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(day),
                IssuesCreatedCount = tickets.Count(t => t.IssueDate >= DateFrom && t.IssueDate.DayOfWeek == day),
                IssuesClosedCount = tickets.Count(t => Closed(t) >= DateFrom && Closed(t) <= DateTo && Closed(t).Value.DayOfWeek == day)
            });
        }
    }

    /// <summary>
    /// Consecutive periods covering DateFrom..DateTo: days, weeks starting on Monday, or calendar months.
    /// </summary>
    private IEnumerable<(DateTime start, DateTime end, string name)> GetPeriods()
    {
        // Snaps the start to a period boundary, which may precede DateFrom. For example, GroupBy
        // 30 with DateFrom Mar 13 starts at Mar 1.
        var start = GroupBy switch
        {
            7 => Jitbit.Utils.DateTimeUtils.StartOfWeek(DateFrom.Value, DayOfWeek.Monday).Date,
            30 => new DateTime(DateFrom.Value.Year, DateFrom.Value.Month, 1),
            _ => DateFrom.Value.Date
        };
        // The last period begins on or before DateTo and may run past it.
        while (start <= DateTo.Value)
        {
            var end = GroupBy switch { 7 => start.AddDays(7), 30 => start.AddMonths(1), _ => start.AddDays(1) };
            // Weekly labels end one day before the exclusive end, for example "Mar 11-Mar 17".
            var name = GroupBy switch
            {
                7 => $"{start:MMM d}-{end.AddDays(-1):MMM d}",
                30 => start.ToString("MMM yyyy"),
                _ => start.ToShortDateString()
            };
            yield return (start, end, name);
            start = end;
        }
    }
}
