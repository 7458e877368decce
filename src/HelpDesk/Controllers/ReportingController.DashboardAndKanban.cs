/*
 * Serves the reporting pages for the current instance: a year-review page, a dashboard page, the
 * JSON feed that fills the dashboard, and a kanban board of unclosed tickets. DashboardJson reads
 * recent tickets with Dapper and adds response and resolution minutes to each one. It then merges
 * them with the instance's ticket counters and tech presence into one JSON payload. Kanban builds
 * a TicketsModel limited to unclosed tickets and passes it to its view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using Jitbit.Utils;
using Microsoft.AspNetCore.Mvc;

namespace HelpDesk.Controllers;

public partial class ReportingController : BaseController
{
    [Route("Reporting/2020")]
    [TechsOnly]
    public IActionResult YearInReview()
    {
        ViewBag.json = YearReviewModel.GenerateModel(CurrentInstanceID);
        return View();
    }

    [CustomReportPermissions]
    public IActionResult Dashboard()
    {
        return View();
    }

    public async Task<IActionResult> DashboardJson(int days = 1, int categoryId = 0)
    {
        // The window starts at the midnight after today, moved back 2×days; with days=1 at 10:00
        // on the 5th, that is midnight starting the 4th, so yesterday and today are covered.
        var fromInitialDate = (HdSettingsService.CurrTime.AddDays(1)).Date.AddDays(-days * 2);

        IEnumerable<dynamic> ticketsSinceYesterday;
        using (var conn = DBUtils.GetNewOpenConnection())
        {
            // The ResolvedDate test also pulls in older tickets closed inside the window, and
            // NOLOCK reads without waiting on row locks; the CategoryID filter is added only when
            // categoryId is positive.
            StringBuilder sqlQueryBuilder = new("SELECT IssueID AS TicketID, IssueDate, StatusID, ResolvedDate, StartDate FROM hdIssues WITH(NOLOCK)\r\n\t\t\t\t\tWHERE InstanceID=@InstanceID AND (IssueDate>=@startDate OR ResolvedDate>=@startDate) AND StatusID>-1 "); //show closed issues too, they have ResolvedDate>@startDate
            if (categoryId > 0)
                sqlQueryBuilder.Append(" AND CategoryID=@categoryId ");
            ticketsSinceYesterday = conn.Query(sqlQueryBuilder.ToString(), new { InstanceID = CurrentInstanceID, startDate = fromInitialDate, categoryId });
        }

        foreach (var t in ticketsSinceYesterday)
        {
            // Both fields are set first so every row carries the two keys in the JSON, with null
            // when the matching date is absent.
            t.ResponseTime = t.ResolutionTime = null;

            //response time -- how long it takes techs to start working on a ticket
            if (t.StartDate != null)
                t.ResponseTime = (int)DateTimeUtils.TimeDiff(HdSettings, (DateTime)t.IssueDate, (DateTime)t.StartDate).TotalMinutes;

            // Durations run from IssueDate, using the instance settings passed to TimeDiff, and
            // the int cast drops any fraction of a minute.
            if (t.ResolvedDate != null)
                t.ResolutionTime = (int)DateTimeUtils.TimeDiff(HdSettings, (DateTime)t.IssueDate, (DateTime)t.ResolvedDate).TotalMinutes;
        }

        var tmpStats = TicketStats.InstanceStats(CurrentInstanceID);

        var totalTickets = await tmpStats.Get(GlobalStat.TotalTicketsCount);

        // With total 100, unclosed 30 and new 10, closed is 70 and in progress is 20; each Get is
        // awaited separately, so the counters are read one after another.
        var closedTickets = await tmpStats.Get(GlobalStat.TotalTicketsCount) - await tmpStats.Get(GlobalStat.Unclosed);
        var inProgressTickets = await tmpStats.Get(GlobalStat.Unclosed) - await tmpStats.Get(GlobalStat.NewTickets);

        var issuesData = ticketsSinceYesterday;

        var onlineTechs = OnlineTechs.GetOnlineTechs(CurrentInstanceID);

        var techsOutOfOffice = UserUtils.GetTechUsers(CurrentInstanceID).Where(u => u.OutOfOffice).Select(u => u.Username).ToList();

        var newTickets = await tmpStats.Get(GlobalStat.NewTickets);

        var statsJson = new
        {
            Total = totalTickets,
            ClosedLast24H = closedTickets,
            NewTodayTickets = inProgressTickets,
            issuesData,
            onlineTechs,
            techsOutOfOffice,
            Unclosed = newTickets
        };

        return Content(JsonSerializer.Serialize(statsJson, _jsonISODateFormat), "application/json");
    }

    public IActionResult Kanban(int categoryId = -1, int? selTechId = null, int? fromCompanyId = null)
    {
        // A categoryId of -1 means no category filter and is sent as an empty list; a selected
        // tech becomes a one-item list, or null when none is given.
        int[] categoryIds = categoryId == -1 ? Array.Empty<int>() : new[] { categoryId };
        var model = new TicketsModel(CurrentInstanceID, ListMode.Unclosed, categoryIds, null, null, null, fromCompanyId,
            selTechId.HasValue ? new[] { selTechId.Value } : null, null, null, null, null, 0, null, TicketsModel.CF.None, null,
            false, 200, null, true, null, null, null, null, null, null, false, 0, true, 0, true, true, true, null, null);
        return View(model);
    }
}
