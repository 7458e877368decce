/*
 * Builds a per-technician help desk report for one instance over the DateFrom–DateTo period from
 * ReportByPeriod, optionally limited to the Categories list. Search opens one reports connection
 * and stages the matching tickets in session temp tables. It also stages per-user counts of
 * created tickets, on-behalf tickets and comments there, then aggregates everything into one row
 * per enabled assignee. Response and resolution averages and medians are computed in C# from the
 * staged tickets and written back onto those dynamic rows. After dropping the temp tables it fills
 * two further results: open-ticket age buckets per assignee, and each user's permitted categories.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

using Dapper;

namespace HelpDesk.Models
{	
	public class TechnicianReportModel : ReportByPeriod
	{
		/// <summary>
		/// When empty, the ticket and age queries add no category filter, so every category is
		/// included.
		/// </summary>
		public List<int> Categories { get; set; } = new List<int>();

		public IEnumerable<dynamic> Users { get; private set; }
		public IEnumerable<dynamic> TicketAge { get; private set; }
		public IEnumerable<dynamic> UsersAndCategories { get; private set; }

		/// <summary>
		/// Users starts empty so it can be enumerated before Search runs; TicketAge and
		/// UsersAndCategories stay null until then.
		/// </summary>
		public TechnicianReportModel()
		{
			Users = Enumerable.Empty<dynamic>();
		}

		/// <summary>
		/// DateFrom and DateTo must both have values, since .Value throws otherwise. DateFrom is
		/// cut to midnight while DateTo is used exactly as given.
		/// </summary>
		public async Task Search(int instanceId)
		{
			using (var cn = Jitbit.Utils.DBUtils.GetNewOpenReportsConnection())
			{
				// Temp tables belong to the connection's session, so every later statement must
				// run on this same cn.
				await cn.ExecuteAsync(@"create table #tmpIssues (
						IssueID int not null,
						StatusID int not null,
						AssignedToUserID int null,
						ClosedWithinRange bit not null,
						TimeSpentInSeconds bigint,
						IssueDate datetime not null,
						StartDate datetime null,
						ResolvedDate datetime null,
						DueDate datetime null)

					CREATE CLUSTERED INDEX idx ON #tmpIssues (IssueID);
					
					CREATE TABLE #createdIssues (UserID int not null PRIMARY KEY, Issues int not null)
					CREATE TABLE #comments (UserID int not null PRIMARY KEY, Comments int not null)
					CREATE TABLE #onbehalfIssues (UserID int not null PRIMARY KEY, Issues int not null)");

				// A ticket is staged if it was resolved inside the period, or if it is still not
				// status 3 or was resolved after DateTo and was created before DateTo.
				// ClosedWithinRange is 1 only for status 3 with ResolvedDate before DateTo. The
				// trailing select returns the staged rows for the timing calculations below.
				var tickets = cn.Query(@"
					insert into #tmpIssues
					SELECT hdIssues.IssueID, hdIssues.StatusID, hdIssues.AssignedToUserID,
					(CASE WHEN hdIssues.ResolvedDate < @DateTo AND hdIssues.StatusID=3 THEN 1 ELSE 0 END) AS ClosedWithinRange, TimeSpentInSeconds, IssueDate, StartDate, ResolvedDate, DueDate
					FROM hdIssues WITH (NOLOCK)
					WHERE hdIssues.InstanceID=@InstanceID AND hdIssues.StatusID>-1 " + (Categories.Any() ? " AND hdIssues.CategoryID IN @Categories " : "") + @" AND
						(
							(hdIssues.ResolvedDate > @DateFrom AND hdIssues.ResolvedDate < @DateTo)
							OR ((hdIssues.ResolvedDate > @DateTo OR hdIssues.StatusID<>3) AND hdIssues.IssueDate < @DateTo) --for closed tickets with empty resolvedDate, can come from import
						)

					select * from #tmpIssues
					", new { DateFrom = DateFrom.Value.Date, DateTo = DateTo.Value, InstanceID = instanceId, Categories });

				// Created tickets are counted only for users present in hdCategoryPermissions.
				// Comments are counted only on staged tickets and exclude system comments. BETWEEN
				// includes both ends of the period.
				await cn.ExecuteAsync(@"
					INSERT INTO #createdIssues	SELECT UserID, COUNT(IssueID) FROM hdIssues WITH(NOLOCK) WHERE IssueDate BETWEEN @DateFrom AND @DateTo AND InstanceID=@InstanceID AND StatusID>-1 AND UserID IN (SELECT UserID FROM hdCategoryPermissions) GROUP BY UserID
					INSERT INTO #onbehalfIssues	SELECT SubmittedByUserID, COUNT(IssueID) FROM hdOnBehalfIssues WHERE IssueID IN (SELECT IssueID FROM hdIssues WITH(NOLOCK) WHERE IssueDate BETWEEN @DateFrom AND @DateTo AND InstanceID=@InstanceID AND StatusID>-1) GROUP BY SubmittedByUserID
					INSERT INTO #comments		SELECT hdComments.UserID, COUNT(hdComments.CommentID) FROM #tmpIssues WITH(NOLOCK) INNER JOIN hdComments WITH(NOLOCK) ON hdComments.IssueID=#tmpIssues.IssueID
												WHERE IsSystem=0 AND CommentDate BETWEEN @DateFrom AND @DateTo AND hdComments.UserID IS NOT NULL GROUP BY UserID", new { DateFrom = DateFrom.Value.Date, DateTo = DateTo.Value, InstanceID = instanceId, Categories });

				// The inner join keeps only enabled users who are assigned at least one staged
				// ticket. The left joins leave a count null when a user has no row in that helper
				// table. The zero placeholder columns make those members exist on each dynamic
				// row, so the loop below can assign them.
				var users = await cn.QueryAsync(@"
					SELECT hdUsers.UserID,	hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName, hdUsers.LastSeen,
					COUNT ( CASE WHEN Issues.ClosedWithinRange=1 THEN Issues.IssueID ELSE NULL END ) as ClosedIssuesHandled,
					COUNT ( CASE WHEN Issues.ClosedWithinRange=0 THEN Issues.IssueID ELSE NULL END ) as ActiveIssuesHandled,
					COUNT ( CASE WHEN (Issues.StatusID<>3 AND Issues.DueDate<getdate()) OR Issues.DueDate<Issues.ResolvedDate THEN Issues.IssueID ELSE NULL END ) as OverdueTickets,
					SUM (CAST(TimeSpentInSeconds AS BIGINT)) AS TimeSpentInSeconds,
					CAST(0 AS BIGINT) AS AvgResponseTimeInMins, --use 0 placeholder, will calculate this in C#
					CAST(0 AS BIGINT) AS MedianResponseTimeInMins,
					CAST(0 AS BIGINT) AS AvgResolutionTimeInMins,
					CAST(0 AS BIGINT) AS MedianResolutionTimeInMins,
					#createdIssues.Issues AS IssuesCreated,
					#comments.Comments AS RepliesCount,
					#onbehalfIssues.Issues AS OnBehalfIssues
					FROM hdUsers WITH(NOLOCK)
					inner join #tmpIssues Issues ON Issues.AssignedToUserID=hdUsers.UserID
					left join #createdIssues ON #createdIssues.UserID = hdUsers.UserID
					left join #comments ON #comments.UserID=hdUsers.UserID
					left join #onbehalfIssues ON #onbehalfIssues.UserID = hdUsers.UserID
					WHERE hdUsers.InstanceID=@InstanceID AND hdUsers.Disabled=0
					GROUP BY hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName, hdUsers.LastSeen, #createdIssues.Issues, #comments.Comments, #onbehalfIssues.Issues", new { DateFrom = DateFrom.Value.Date, DateTo = DateTo.Value, InstanceID = instanceId, Categories });

				Users = users;

				// The key is nullable because AssignedToUserID may be null; those unassigned
				// tickets fall under the null key and are never read.
				var tmpIssuesByUser = tickets.ToLookup(t => (int?)t.AssignedToUserID);

				var settings = HelpDesk.BusinessLayer.Settings.Get(instanceId);
				foreach (var user in Users)
				{
					// TimeDiff uses the instance settings, and the cast to long drops fractional
					// minutes. A ticket with no StartDate or ResolvedDate yields null for that
					// measure and is left out of that list.
					var usersIssues = tmpIssuesByUser[(int?)user.UserID]
						.Select(t => new
						{
							ResponseTimeInMins = t.StartDate != null ? (long?)Jitbit.Utils.DateTimeUtils.TimeDiff(settings, t.IssueDate, t.StartDate).TotalMinutes : null,
							ResolutionTimeInMins = t.ResolvedDate != null ? (long?)Jitbit.Utils.DateTimeUtils.TimeDiff(settings, t.IssueDate, t.ResolvedDate).TotalMinutes : null
						})
						.ToList();

					var response = usersIssues.Where(t => t.ResponseTimeInMins.HasValue).Select(t => t.ResponseTimeInMins.Value).ToList();
					var resolution = usersIssues.Where(t => t.ResolutionTimeInMins.HasValue).Select(t => t.ResolutionTimeInMins.Value).ToList();
					
					// A user with no started tickets keeps the 0 placeholder. Example: responses
					// of 30 and 45 minutes average 37.5, which the cast stores as 37.
					if (response.Any())
					{
						user.AvgResponseTimeInMins = (long)response.Average();
						user.MedianResponseTimeInMins = response.Median();
					}

					if (resolution.Any())
					{
						user.AvgResolutionTimeInMins = (long)resolution.Average();
						user.MedianResolutionTimeInMins = resolution.Median();
					}
				}

				// The temp tables are dropped here, before the age and category queries, which do
				// not use them.
				await cn.ExecuteAsync(@"drop table #tmpIssues
					drop table #createdIssues
					drop table #comments
					drop table #onbehalfIssues");


				// Subtracting a number from a datetime subtracts days, so @CurDate-7 is one week
				// ago. Only tickets not in status 3 are counted, and the period is not applied.
				// Example: a ticket created five days ago lands in day4to7.
				TicketAge = cn.Query(@"declare @CurDate datetime 
SET @CurDate = getdate()

select hdUsers.UserName, hdUsers.UserID, hdUsers.FirstName, hdUsers.LastName,
Count(case when IssueDate>@CurDate-1 then 1 else null end) as day0,
Count(case when IssueDate between @CurDate-2 and @CurDate-1 then 1 else null end) as day1,
Count(case when IssueDate between @CurDate-3 and @CurDate-2 then 1 else null end) as day2,
Count(case when IssueDate between @CurDate-4 and @CurDate-3 then 1 else null end) as day3,
Count(case when IssueDate between @CurDate-7 and @CurDate-4 then 1 else null end) as day4to7,
Count(case when IssueDate between @CurDate-14 and @CurDate-7 then 1 else null end) as day8to14,
Count(case when IssueDate < @CurDate-14 then 1 else null end) as day15andmore
from hdUsers
inner join hdIssues WITH(NOLOCK) on hdIssues.AssignedToUserID=hdUsers.UserID
where hdIssues.InstanceID=@instanceId AND hdIssues.StatusID>-1 and hdIssues.StatusID<>3 " + (Categories.Any() ? " AND hdIssues.CategoryID IN @Categories " : "") + @"
group by hdUsers.UserName, hdUsers.UserID, hdUsers.FirstName, hdUsers.LastName", new { InstanceID = instanceId, Categories });


				// This query ignores both the period and the Categories filter.
				var usersAndCategories = cn.Query(@"SELECT hdUsers.UserName, hdUsers.UserID, hdUsers.FirstName, hdUsers.LastName, hdCategories.Name, hdSections.Name as Section
					FROM hdUsers
					JOIN hdCategoryPermissions ON hdUsers.UserID = hdCategoryPermissions.UserID
					JOIN hdCategories ON hdCategoryPermissions.CategoryID = hdCategories.CategoryID
					LEFT JOIN hdSections ON hdCategories.SectionID = hdSections.SectionID
					WHERE hdUsers.InstanceID = @InstanceID AND hdCategories.InstanceID = @InstanceID", new { InstanceID = instanceId });

				// Rows are grouped per user. Each category label is "Section / Name", or just the
				// category name when it has no section. Example: section Hardware and category
				// Printers give "Hardware / Printers".
				UsersAndCategories = usersAndCategories.GroupBy(x => new
				{
					UserID = x.UserID,
					UserName = x.UserName,
					FirstName = x.FirstName,
					LastName = x.LastName
				})
				.Select(g => new
				{
					UserID = g.Key.UserID,
					UserName = g.Key.UserName,
					FirstName = g.Key.FirstName,
					LastName = g.Key.LastName,
					Categories = g.Select(x => x.Section == null ? x.Name : x.Section + " / " + x.Name)
				});
			}
		}
	}
}
