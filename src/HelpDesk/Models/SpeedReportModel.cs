/*
 * Computes ticket speed statistics for one instance over the DateFrom–DateTo period: one query
 * loads tickets with their non-system comment counts, then response and resolution minutes are
 * computed for each ticket in memory. Those figures are averaged per issue day, then laid over a
 * full calendar of days, weeks or months, so that periods with no tickets still appear as zero
 * rows. GetData fills Results and ClosedWithinRange and must be called after DateFrom, DateTo
 * (both dereferenced with !), Categories, GroupBy and HoursThresholds are set.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace HelpDesk.Models
{
    public class SpeedReportModel : ReportByPeriod
    {
        /// <summary>
        /// Category IDs to filter on; an empty list applies no category filter.
        /// </summary>
        public List<int> Categories { get; set; }

        /// <summary>
        /// Period size used by GetData: 1 gives daily rows, 7 weekly and 30 monthly; any other
        /// value leaves Results empty.
        /// </summary>
        public int GroupBy { get; set; }

        public IEnumerable<object> Results { get; private set; } = Enumerable.Empty<object>();

        public IEnumerable<object> ClosedWithinRange { get; private set; } = Enumerable.Empty<object>();

        /// <summary>
        /// Upper bounds in hours for the ClosedWithinRange buckets; GetData sorts this array in
        /// place before bucketing.
        /// </summary>
        public int[] HoursThresholds { get; set; }

        public SpeedReportModel()
        {
            Categories = new List<int>();
            GroupBy = 1; //by day
            HoursThresholds = [1, 2, 4, 8, 24, 48];
        }


        public void GetData(int instanceId)
        {

            string catNamesSQL = "";
            if (Categories.Count > 0)
            {
                // The IDs are joined into the SQL text as a literal list rather than passed as
                // parameters.
                catNamesSQL = $" AND (hdIssues.CategoryID IN ({String.Join(",", Categories.ToArray())}))";
            }


            var instanceSettings = BusinessLayer.Settings.Get(instanceId);
            // Users who are neither admins nor allowed by the instance settings to see everyone's
            // issues get a second IN filter, limited to their allowed categories.
            if (!BusinessLayer.UserUtils.IsCurrentUserAdmin()
                && !instanceSettings.SeeEveryonesIssues)
            {
                var validCategories = BusinessLayer.TicketCategories.GetAllowedCategoriesStringForCurrentTech();
                catNamesSQL += $" AND hdIssues.CategoryID IN ({validCategories}) ";
            }

            IEnumerable<dynamic> tickets;
            using (var conn = Jitbit.Utils.DBUtils.GetNewOpenReportsConnection())
            {
                var sql = @"SELECT hdIssues.IssueID, hdIssues.IssueDate, hdIssues.StartDate, hdIssues.ResolvedDate, hdIssues.TimesReopened, COUNT(hdComments.CommentID) as CommentCount
					FROM hdIssues WITH(NOLOCK)
					LEFT JOIN hdComments ON hdComments.IssueID = hdIssues.IssueID AND hdComments.IsSystem=0
					WHERE hdIssues.IssueDate BETWEEN @DateFrom and @DateTo AND hdIssues.InstanceID=@InstanceID AND hdIssues.StatusID>-1 " + catNamesSQL + @"
					GROUP BY hdIssues.IssueID, hdIssues.IssueDate, hdIssues.StartDate, hdIssues.ResolvedDate, hdIssues.TimesReopened";

                // Dapper maps the anonymous object to @DateFrom, @DateTo and @InstanceID, and it
                // returns dynamic rows, so ResponseTime and ResolutionTime can be added to each
                // row in the loop below.
                tickets = conn.Query(sql, new { DateFrom, DateTo, InstanceId = instanceId }, commandTimeout: 200);

            }

            foreach (var ticket in tickets)
            {
                // Business-time differences come from TimeDiff with the instance settings; the
                // cast to int truncates TotalMinutes, so 90.9 becomes 90.
                if (ticket.StartDate != null)
                {
                    //meaning agent started working on the ticket - calc response time
                    ticket.ResponseTime = (int)Jitbit.Utils.DateTimeUtils.TimeDiff(instanceSettings, (DateTime)ticket.IssueDate, (DateTime)ticket.StartDate, int.MaxValue).TotalMinutes;
                }
                else
                {
                    ticket.ResponseTime = null;
                }

                if (ticket.ResolvedDate != null)
                {
                    //meaning the ticket was resolved - calc resolution time
                    ticket.ResolutionTime = (int)Jitbit.Utils.DateTimeUtils.TimeDiff(instanceSettings, (DateTime)ticket.IssueDate, (DateTime)ticket.ResolvedDate, int.MaxValue).TotalMinutes;
                }
                else
                {
                    ticket.ResolutionTime = null;
                }
            }


            //build the whole set of days between date from and date to
            List<DateTime> days = Jitbit.Utils.DateTimeUtils.GetDaysArrayBetweenDates(DateFrom!.Value, DateTo!.Value);
            List<DateTime> weeks = [];

            // Week keys start at the Monday on or before DateFrom and step 7 days while they are
            // still no later than DateTo.
            for (var week = Jitbit.Utils.DateTimeUtils.StartOfWeek(DateFrom.Value, DayOfWeek.Monday); week <= DateTo; week = week.AddDays(7))
            {
                weeks.Add(week.Date);
            }

            // The average of int? skips nulls, so a day whose tickets are all unresolved gets a
            // null ResolutionTime rather than zero.
            var aggregated = tickets.GroupBy(ticket => ((DateTime)ticket.IssueDate).Date)
                .Select(g => new { IssueDate = g.Key, ResponseTime = g.Average(t => (int?)t.ResponseTime), ResolutionTime = g.Average(t => (int?)t.ResolutionTime), TimesReopened = g.Average(t => (int)t.TimesReopened), CommentCount = g.Average(t => (int)t.CommentCount) });

            Results = Enumerable.Empty<object>();

            if (GroupBy == 1)
            {
                // This is a left join: a day with no tickets yields one null row, which the ?? 0
                // and null checks count as 0.
                Results = days
                    .GroupJoin(aggregated,
                        day => day,
                        row => row.IssueDate,
                        (day, leftJoin) => new { day, leftJoin })
                    .SelectMany(
                        a => a.leftJoin.DefaultIfEmpty(),
                        (a, row) => new { a.day, row })
                    .GroupBy(a => a.day.Date, a => a.row)
                    .Select(g =>
                    {

                        return new
                        {
                            Day = g.Key.ToShortDateString(),
                            AvgResolutionTime = g.Average(r => (r?.ResolutionTime ?? 0)),
                            AvgFirstResponseTime = g.Average(r => (r?.ResponseTime ?? 0)),
                            AvgTimesReopened = g.Average(r => (r == null ? 0 : r.TimesReopened)),
                            AvgCommentCount = g.Average(r => (r == null ? 0 : r.CommentCount))
                        };
                    });
            }

            // Labels span the Monday through the Monday seven days later.
            if (GroupBy == 7)
            {
                // Rows are matched by the Monday that starts their week.
                Results = weeks
                .GroupJoin(aggregated,
                    week => week.Date,
                    row => Jitbit.Utils.DateTimeUtils.StartOfWeek(row.IssueDate, DayOfWeek.Monday).Date,
                    (week, leftJoin) => new { week, leftJoin })
                .SelectMany(
                    a => a.leftJoin.DefaultIfEmpty(),
                    (a, row) => new { a.week, row })
                .GroupBy(a => a.week.Date, a => a.row)
                .Select(g => new
                {
                    Day = $"{g.Key:MMM d}-{g.Key.AddDays(7):MMM d}",
                    AvgResolutionTime = g.Average(r => (r?.ResolutionTime ?? 0)),
                    AvgFirstResponseTime = g.Average(r => (r?.ResponseTime ?? 0)),
                    AvgTimesReopened = g.Average(r => (r == null ? 0 : r.TimesReopened)),
                    AvgCommentCount = g.Average(r => (r == null ? 0 : r.CommentCount))
                });
            }

            // Days are bucketed by the first of their month. The label shows only the month
            // number, so the same month in two years gives separate rows with identical labels.
            if (GroupBy == 30)
            {
                Results = days
                .GroupJoin(aggregated,
                    day => day,
                    row => row.IssueDate,
                    (day, leftJoin) => new { day, leftJoin })
                .SelectMany(
                    a => a.leftJoin.DefaultIfEmpty(),
                    (a, row) => new { a.day, row })
                .GroupBy(a => new DateTime(a.day.Year, a.day.Month, 1), a => a.row)
                .Select(g => new
                {
                    Day = $"Month {g.Key.Month}",
                    AvgResolutionTime = g.Average(r => (r?.ResolutionTime ?? 0)),
                    AvgFirstResponseTime = g.Average(r => (r?.ResponseTime ?? 0)),
                    AvgTimesReopened = g.Average(r => (r == null ? 0 : r.TimesReopened)),
                    AvgCommentCount = g.Average(r => (r == null ? 0 : r.CommentCount))
                });
            }

            //additional - closed within ranges
            Array.Sort(HoursThresholds);
            // Only resolved tickets are bucketed, so ResolutionTime is never null here. Keys are
            // ordered as strings, not by hours.
            ClosedWithinRange = tickets.Where(t => t.ResolvedDate != null).GroupBy(t => GetResolultionTimeRangeName(t.ResolutionTime)).OrderBy(x => x.Key)
            .Select(grp => new
            {
                Key = grp.Key,
                Count = grp.Count()
            });
        }

        /// <summary>
        /// Walks the sorted thresholds and returns the first bucket whose bound exceeds the whole
        /// hours. With the defaults, 30 minutes gives 0 hours, so "Closed within 1 hrs". 90 minutes
        /// gives 1 hour, so "Closed within 1-2 hrs".
        /// </summary>
        private string GetResolultionTimeRangeName(int minutes)
        {
            int beginning = 0;
            foreach (var threshold in HoursThresholds)
            {
                // Integer division drops partial hours, so 119 minutes counts as 1 hour.
                if (minutes / 60 < threshold)
                {
                    if (beginning == 0)
                    {
                        return $"Closed within {threshold} hrs";
                    }
                    return $"Closed within {beginning}-{threshold} hrs";
                }

                beginning = threshold;
            }

            // Reached when the whole hours are at least the largest threshold, for example 48 or
            // more with the defaults.
            return "More";
        }
    }
}
