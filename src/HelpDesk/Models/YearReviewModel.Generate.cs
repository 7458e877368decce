/*
 * Produces a year-in-review JSON document for one instance and stores it in YearInReviewReport, so
 * only the first call per instance runs the aggregate queries and later calls return the stored
 * row. Totals and averages come from _statsForInstances, a dictionary that
 * InitGeneralStatsForInstances builds for all instances at once; an instance missing from it gets
 * zeros. The remaining figures (reply count, tickets per month, busiest day and several top-five
 * lists) are queried per instance over the same fixed date range written into the SQL. The nested
 * classes are serialized with System.Text.Json, which by default keeps the lowercase property
 * names as JSON keys.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System.Text.Json;

namespace HelpDesk.Models
{
    public static partial class YearReviewModel
    {
        public static string GenerateModel(int instanceId)
        {
            using (var conn = DBUtils.GetNewOpenReportsConnection())
            {
                // A null or empty Json value counts as no report, so the code below computes and
                // inserts one.
                string json = DBUtils.Query<string>(conn, "SELECT Json FROM YearInReviewReport WHERE InstanceId = @InstanceId", new { InstanceId = instanceId }).FirstOrDefault();
                if (!String.IsNullOrEmpty(json))
                {
                    return json;
                }
                var review = new InstanceYearInReview();

                GeneralStats generalStats;
                // This method only reads the dictionary; its contents depend on
                // InitGeneralStatsForInstances having run.
                if (_statsForInstances.ContainsKey(instanceId))
                {
                    generalStats = _statsForInstances[instanceId];
                }
                else
                {
                    generalStats = new GeneralStats
                    {
                        AvgResolutionTime = 0,
                        AvgResponseTime = 0,
                        TicketsCount = 0
                    };
                }

                review.totalTickets = generalStats.TicketsCount;
                review.avgResolutionTime = generalStats.AvgResolutionTime;
                review.avgResponseTime = generalStats.AvgResponseTime;

                // Only non-system comments count, and the instance is taken from the parent ticket
                // through the join.
                review.totalReplies = DBUtils.Query<int>(conn, @"select count(*) from hdComments  with (nolock)
										join hdIssues on hdIssues.IssueID = hdComments.IssueID
										where IsSystem = 0 and hdIssues.InstanceID = @InstanceId and hdComments.CommentDate between '2020-01-01' and '2021-01-01'", new { InstanceId = instanceId }).Single();

                // Months with no tickets produce no row; they stay zero in the 12-entry array,
                // whose positions match calendar months.
                var ticketsPerMonth = DBUtils.Query<dynamic>(conn, @"select DATEPART(month, hdissues.IssueDate) as month, count(*) as count
										from hdIssues  with (nolock)
										where hdIssues.IssueDate between '2020-01-01' and  '2021-01-01' and InstanceID=@InstanceId
										group by DATEPART(month, hdissues.IssueDate)
										order by DATEPART(month, hdissues.IssueDate)", new { InstanceId = instanceId });
                review.ticketsPerMonth = new int[12];
                foreach (var row in ticketsPerMonth)
                {
                    // DATEPART month runs from 1 to 12, so month 3 with 40 tickets sets index 2 to
                    // 40.
                    review.ticketsPerMonth[(int)row.month - 1] = (int)row.count;
                }


                // When the instance has no tickets in the range, the default date is used.
                review.busiestDate = DBUtils.Query<DateTime>(conn, @"select top 1
										CAST(hdissues.IssueDate as Date)
										from hdIssues  with (nolock)
										where hdIssues.IssueDate between '2020-01-01' and  '2021-01-01' and InstanceID=@InstanceId
										group by CAST(hdissues.IssueDate as Date)
										order by count(*) desc", new { InstanceId = instanceId }).FirstOrDefault();

                // Lists the top five ticket authors by count. Under default SQL Server settings, a
                // NULL FirstName or LastName makes the whole name NULL.
                review.customers = DBUtils.Query<UserInfoReview>(conn, @"SELECT TOP 5
										hdUsers.Email as email, hdUsers.FirstName + ' ' + hdUsers.LastName as name, count(*) as count
										from hdIssues  with (nolock)
										join hdUsers on hdUsers.UserID = hdIssues.UserID
										where hdIssues.IssueDate between '2020-01-01' and  '2021-01-01' and hdIssues.InstanceID=@InstanceId
										group by hdIssues.userid, hdUsers.Email, hdUsers.FirstName + ' ' + hdUsers.LastName
										order by count(*) desc", new { InstanceId = instanceId }).ToList();


                // Users without a company drop out of the inner join. Email is not selected, so it
                // stays null in these rows.
                review.companies = DBUtils.Query<UserInfoReview>(conn, @"SELECT TOP 5
										hdCompanies.Name as name, count(*) as count
										from hdIssues  with (nolock)
										join hdUsers on hdUsers.UserID = hdIssues.UserID
										join hdCompanies on hdCompanies.CompanyID = hdUsers.CompanyID
										where hdIssues.IssueDate between '2020-01-01' and  '2021-01-01' and hdIssues.InstanceID=@InstanceId
										group by hdCompanies.CompanyID, hdCompanies.Name
										order by count(*) desc", new { InstanceId = instanceId }).ToList();

                // Groups by assignee, so unassigned tickets drop out of the join. The email field
                // carries UserName here.
                review.techs = DBUtils.Query<UserInfoReview>(conn, @"SELECT TOP 5
										hdusers.UserName as email, hdUsers.FirstName + ' ' + hdUsers.LastName as name, count(*) as count
										from hdIssues  with (nolock)
										join hdUsers on hdUsers.UserID = hdIssues.AssignedToUserID
										where hdIssues.IssueDate between '2020-01-01' and  '2021-01-01' and hdIssues.InstanceID=@InstanceId
										group by hdIssues.AssignedToUserID, hdusers.UserName, hdUsers.FirstName + ' ' + hdUsers.LastName
										order by count(*) desc", new { InstanceId = instanceId }).ToList();

                // Here count holds the average of dbo.GetWorkingMinutesDiff from IssueDate to
                // StartDate, using the instance's work hours from hdSettings, and ascending order
                // lists the lowest average first. The bigint cast keeps the sum inside AVG from
                // overflowing int.
                review.techsByRespTime = DBUtils.Query<UserInfoReview>(conn, @"SELECT TOP 5
										hdusers.UserName as email, hdUsers.FirstName + ' ' + hdUsers.LastName as name,
										AVG(cast(dbo.GetWorkingMinutesDiff(hdIssues.IssueDate, hdIssues.StartDate, WorkHourFrom, WorkHourTo) as bigint)) as count
										from hdIssues  with (nolock)
										join hdUsers on hdUsers.UserID = hdIssues.AssignedToUserID
										join hdSettings on hdSettings.InstanceID = hdIssues.InstanceID
										where hdIssues.IssueDate between '2020-01-01' and  '2021-01-01' and hdIssues.InstanceID=@InstanceId
										group by hdIssues.AssignedToUserID, hdusers.UserName, hdUsers.FirstName + ' ' + hdUsers.LastName
										order by AVG(cast(dbo.GetWorkingMinutesDiff(hdIssues.IssueDate, hdIssues.StartDate, WorkHourFrom, WorkHourTo) as bigint))", new { InstanceId = instanceId }).ToList();

                // Same as the query above, but measured to ResolvedDate.
                review.techsByResolutionTime = DBUtils.Query<UserInfoReview>(conn, @"SELECT TOP 5
										hdusers.UserName as email, hdUsers.FirstName + ' ' + hdUsers.LastName as name,
										AVG(cast(dbo.GetWorkingMinutesDiff(hdIssues.IssueDate, hdIssues.ResolvedDate, WorkHourFrom, WorkHourTo) as bigint)) as count
										from hdIssues  with (nolock)
										join hdUsers on hdUsers.UserID = hdIssues.AssignedToUserID
										join hdSettings on hdSettings.InstanceID = hdIssues.InstanceID
										where hdIssues.IssueDate between '2020-01-01' and  '2021-01-01' and hdIssues.InstanceID=@InstanceId
										group by hdIssues.AssignedToUserID, hdusers.UserName, hdUsers.FirstName + ' ' + hdUsers.LastName
										order by AVG(cast(dbo.GetWorkingMinutesDiff(hdIssues.IssueDate, hdIssues.ResolvedDate, WorkHourFrom, WorkHourTo) as bigint))", new { InstanceId = instanceId }).ToList();

                json = JsonSerializer.Serialize(review);
                // Stores the result before returning, so later calls hit the early return.
                conn.Execute("INSERT INTO YearInReviewReport (InstanceID, Json) VALUES(@InstanceId, @json)", new { InstanceId = instanceId, json = json });

                return json;
            }
        }

        /// <summary>
        /// Runs one grouped query over all instances. Dapper multi-mapping splits at TicketsCount,
        /// so InstanceID maps to the int key and the rest to GeneralStats. isnull turns an all-NULL
        /// average into 0 before the cast to int. Instances with no tickets in the range get no
        /// entry, and GenerateModel then falls back to zeros.
        /// </summary>
        private static void InitGeneralStatsForInstances()
        {
            using (var conn = DBUtils.GetNewOpenReportsConnection())
            {
                _statsForInstances = conn.Query<int, GeneralStats, (int InstanceID, GeneralStats Stats)>(@"SELECT hdIssues.InstanceID, count(*) as TicketsCount,
										cast(isnull(AVG(cast(dbo.GetWorkingMinutesDiff(hdIssues.IssueDate, hdIssues.StartDate, WorkHourFrom, WorkHourTo) as bigint)), 0) as int) as AvgResponseTime,
										cast(isnull(AVG(cast(dbo.GetWorkingMinutesDiff(hdIssues.IssueDate, hdIssues.ResolvedDate, WorkHourFrom, WorkHourTo) as bigint)), 0) as int) as AvgResolutionTime
										from hdIssues  with (nolock)
										join hdSettings on hdSettings.InstanceID = hdIssues.InstanceID
										where hdIssues.IssueDate between '2020-01-01' and  '2021-01-01'
										group by hdIssues.InstanceID", (id, stats) => (id, stats), splitOn: "TicketsCount").ToDictionary(x => x.InstanceID, x => x.Stats);
            }
        }

        /// <summary>
        /// Serialized as-is, so these property names become the JSON keys.
        /// </summary>
        private class InstanceYearInReview
        {
            public int totalTickets { get; set; }
            public int avgResponseTime { get; set; }
            public int avgResolutionTime { get; set; }
            public int totalReplies { get; set; }

            public List<UserInfoReview> customers { get; set; }
            public List<UserInfoReview> companies { get; set; }
            public List<UserInfoReview> techs { get; set; }
            public List<UserInfoReview> techsByRespTime { get; set; }
            public List<UserInfoReview> techsByResolutionTime { get; set; }
            /// <summary>
            /// Has twelve entries, with index 0 for the first month.
            /// </summary>
            public int[] ticketsPerMonth { get; set; }
            public DateTime busiestDate { get; set; }
        }

        /// <summary>
        /// Shared row shape for all top-five lists. Depending on the query, count is a ticket count
        /// or an average from dbo.GetWorkingMinutesDiff.
        /// </summary>
        private class UserInfoReview
        {
            public string email { get; set; }
            public string name { get; set; }
            public int count { get; set; }
        }

        private class GeneralStats
        {
            public int TicketsCount { get; set; }
            public int AvgResponseTime { get; set; }
            public int AvgResolutionTime { get; set; }
        }
    }
}
