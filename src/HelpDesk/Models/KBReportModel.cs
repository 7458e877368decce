/*
 * Builds knowledge-base usage statistics for one instance over the inherited DateFrom–DateTo
 * period. GetData fills all four collections from one reports connection. It then rewrites both
 * per-day series so every day in the range appears. DateFrom and DateTo must be set first.
 */
using Dapper;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;

namespace HelpDesk.Models;

public class KBReportModel : ReportByPeriod
{
	public IEnumerable<dynamic> TopArticles { get; set; }

	public IEnumerable<dynamic> Searches { get; set; }

	public IEnumerable<dynamic> ViewDates { get; set; }

	public IEnumerable<dynamic> SearchDates { get; set; }



	public void GetData(int instanceId)
	{
		using (SqlConnection connection = DBUtils.GetNewOpenReportsConnection())
			{
				// Ten articles with the highest summed views; ORDER BY 3 sorts on the NumViews
				// total.
				TopArticles = connection.Query(@"SELECT TOP 10 KBArticles.ArticleID, KBArticles.Subject, SUM(KBViewLog.NumViews) AS NumViews
					FROM KBViewLog JOIN KBArticles ON KBViewLog.ArticleID=KBArticles.ArticleID
					WHERE KBArticles.InstanceID = @InstanceID AND KBViewLog.Date BETWEEN @DateFrom and @DateTo
					GROUP BY KBArticles.ArticleID, KBArticles.Subject
					ORDER BY 3 DESC", new
					{
						InstanceID = instanceId,
						DateFrom,
						DateTo
					});

				// Ten most recent searches by descending SearchID, not the most frequent.
				Searches = connection.Query(@"SELECT TOP 10 Query, NumResults FROM KBSearchLog WHERE InstanceID = @InstanceID AND Date BETWEEN @DateFrom and @DateTo ORDER BY SearchID DESC", new
				{
					InstanceID = instanceId,
					DateFrom,
					DateTo
				});

				// The instance is matched through KBArticles ownership of each viewed article.
				ViewDates = connection.Query(@"SELECT KBViewLog.Date, SUM(KBViewLog.NumViews) as NumViews
					FROM KBViewLog
					WHERE ArticleID IN (SELECT ArticleID FROM KBArticles WHERE InstanceID=@InstanceID) AND KBViewLog.Date BETWEEN @DateFrom and @DateTo
					GROUP BY KBViewLog.Date
					ORDER BY 1", new
				{
					InstanceID = instanceId,
					DateFrom,
					DateTo
				});

				SearchDates = connection.Query(@"SELECT Date, COUNT(SearchID) AS NumSearches FROM KBSearchLog WHERE InstanceID = @InstanceID AND Date BETWEEN @DateFrom and @DateTo GROUP BY Date ORDER BY 1", new
				{
					InstanceID = instanceId,
					DateFrom,
					DateTo
				});

				//pre-fill missing dates
				var daysList = DateTimeUtils.GetDaysArrayBetweenDates(DateFrom.Value, DateTo.Value);
				// Days without a matching row get NumViews 0; a three-day range with views only
				// mid-range yields 0, n, 0. Dates become culture-dependent short strings.
				ViewDates = from day in daysList
							join row in ViewDates on day equals row.Date into tempJoin
							from leftJoin in tempJoin.DefaultIfEmpty()
							select new { Date = day.ToShortDateString(), NumViews = leftJoin != null ? leftJoin.NumViews : 0 };

				// Same zero-fill for searches, evaluated lazily over the fetched rows.
				SearchDates = from day in daysList
							  join row in SearchDates on day equals row.Date into tempJoin
							  from leftJoin in tempJoin.DefaultIfEmpty()
							  select new { Date = day.ToShortDateString(), NumSearches = leftJoin != null ? leftJoin.NumSearches : 0 };

			}
	}
}
