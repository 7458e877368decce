/*
 * Builds a technician statistics report for the current instance, either as a view or as a
 * downloadable CSV. Results are cached in the process-wide memory cache under a key made from the
 * instance ID, raw query string and filter arguments, so repeat requests within the sliding window
 * skip the search. On a miss the model is built from the filters, searched, then cached. The same
 * cached model feeds both the view and the export.
 */
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using Csv;
using HelpDesk.Resources;
using Jitbit.Utils;
using Nager.Date;
using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using System.Linq;

namespace HelpDesk.Controllers;

public partial class ReportingController: BaseController
{
    [CustomReportPermissions]
    public async Task<IActionResult> TechnicianStat(DateTime? dateFrom, DateTime? dateTo, int CategoryId = -1,
       string btnExcel = null, ReportPeriod periodType = ReportPeriod.LastWeek, List<int> catSelect = null)
    {
        // The raw query string is part of the key, so requests that differ in any query parameter
        // get separate cache entries.
        var cacheKey = "techreport" + CurrentInstanceID + Request.QueryString + dateFrom + dateTo + CategoryId + periodType + (catSelect != null ? string.Join(",", catSelect) : null);

        if (!MemoryCache.Default.TryGet(cacheKey, out TechnicianReportModel model))
        {
            model = new TechnicianReportModel
            {
                Categories = catSelect ?? new List<int>(),
                DateFrom = dateFrom,
                DateTo = dateTo,
                PeriodType = periodType
            };

            // Search runs only on a cache miss and is awaited before caching, so the cached model
            // is the one it has worked on.
            await model.Search(CurrentInstanceID);

            // Sliding expiration keeps the entry alive while it is read at least every 120
            // seconds.
            MemoryCache.Default.Set(cacheKey, model, new CacheItemPolicy
            {
                SlidingExpiration = TimeSpan.FromSeconds(120)
            });
        }

        // Any non-null btnExcel, even an empty string, switches to CSV output.
        if (btnExcel == null)
            return View(model);

        //build CSV to download (hardcoded, to offer some customization)
        var csv = new CsvExport();
        foreach (var user in model.Users)
        {
            // AddRow must come first because the indexer assignments below write to the current
            // row.
            csv.AddRow();

            csv["Username"] = UserUtils.GetUserFullName(user.UserName, user.FirstName, user.LastName);
            csv["Closed Issues Handled"] = user.ClosedIssuesHandled;
            csv["Active Issues Handled"] = user.ActiveIssuesHandled;
            csv["Overdue Tickets"] = user.OverdueTickets;
            csv["Tickets Submitted"] = user.IssuesCreated;
            csv["Tickets Submitted on behalf"] = user.OnBehalfIssues;
            csv["Last seen"] = user.LastSeen;
            csv["Time Spent (sum)"] = user.TimeSpentInSeconds == null ? "" : TimeSpan.FromSeconds(user.TimeSpentInSeconds); //if diidn't check if it's null it could cause error
            // A null average leaves the cell empty; 90 minutes becomes "01:30:00".
            csv["Response time (avg)"] = user.AvgResponseTimeInMins == null ? "" : TimeSpan.FromMinutes(user.AvgResponseTimeInMins).ToString();
            csv["Response time (median)"] = user.MedianResponseTimeInMins == null ? "" : TimeSpan.FromMinutes(user.MedianResponseTimeInMins).ToString();
            csv["Resolution speed (avg)"] = user.AvgResolutionTimeInMins == null ? "" : TimeSpan.FromMinutes(user.AvgResolutionTimeInMins).ToString();
            csv["Resolution speed (median)"] = user.MedianResolutionTimeInMins == null ? "" : TimeSpan.FromMinutes(user.MedianResolutionTimeInMins).ToString();
            csv["Replies (sum)"] = user.RepliesCount;
        }

        return File(csv.ExportToBytes(), "text/csv", "export.csv");
    }
}
