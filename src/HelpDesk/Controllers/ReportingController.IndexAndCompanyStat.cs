/*
 * Handles the reporting pages: removing the current instance's report schedule, saving report
 * permissions into settings, and building per-company ticket statistics as a page or a CSV
 * download. A per-department breakdown for one company is also provided. The company report is
 * filled by GetData before either output path reads Companies.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using HelpDesk.Models;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Csv;
using System.Linq;

namespace HelpDesk.Controllers
{
	public partial class ReportingController : BaseController
	{
		public IActionResult UnscheduleReport()
		{
			ReportScheduler.DeleteReportSchedule(CurrentInstanceID);
			return RedirectToAction("Index");
		}

		public IActionResult Index()
		{
			return View();
		}
		
		[AdminsOnly]
		public IActionResult SavePermissions(string reset)
		{
			// Any non-empty reset value clears all permissions. Otherwise every posted form field
			// name becomes a key, with its value parsed as an integer.
			if (!string.IsNullOrEmpty(reset))
			{
				HdSettings.ReportPermissions = new Dictionary<string, int>();
			}
			else
			{
				HdSettings.ReportPermissions = Request.Form.Keys.ToDictionary(k => k, k => Request.Form[k].ToString().IntParseFast());
			}

			// Settings are written only after the new permissions are assigned.
			HdSettings.UpdateSettings();

			return Redirect("Index");
		}
		[CustomReportPermissions]
		public IActionResult CompanyStat(DateTime? dateFrom, DateTime? dateTo, string btnExcel = null, ReportPeriod periodType = ReportPeriod.LastWeek)
		{
			var report = new CompanyReportModel()
			{
				DateFrom = dateFrom,
				DateTo = dateTo,
				PeriodType = periodType
			};
			report.GetData(CurrentInstanceID);

			// CSV export happens whenever btnExcel is posted, even with an empty value.
			if (btnExcel != null)
			{
				var exportData = new CsvExport(",");

				foreach (var c in report.Companies)
				{
					exportData.AddRow();
					exportData["Company"] = c.Name;
					exportData["Tickets Submitted"] = c.IssuesSubmitted;
					exportData["Tickets closed"] = c.IssuesClosed;
					exportData["Active tickets"] = c.ActiveIssues;
					// Time spent is read as seconds, so 3725 renders "1h 2m 5s".
					exportData["Average time spent"] = c.AverageTimeSpent != null ?
						TimeSpan.FromSeconds(c.AverageTimeSpent).ToString(@"h\h\ m\m\ s\s") :
						"";
					// Response time is read as minutes, so 90 renders "1h 30m 0s".
					exportData["Average response time"] = c.AverageResponseTime != null ?
						TimeSpan.FromMinutes(c.AverageResponseTime).ToString(@"h\h\ m\m\ s\s") :
						"";

				}


				return File(exportData.ExportToBytes(), "text/csv", "export.csv");
			}

			return View(report);
		}

		public IActionResult CompanyStatDepartment(DateTime? dateFrom, DateTime? dateTo, int companyId)
		{
			var report = new CompanyDepartmentReportModel(CurrentInstanceID, dateFrom, dateTo, companyId);

			return View(report);
		}


	}
}
