/*
 * Serves the ticket dynamics and knowledge-base reports for admins, managers and techs.
 * OnActionExecuting runs before each action and blocks those marked with CustomReportPermissions
 * unless the settings allow that report. Dynamics fills in default dates, rejects ranges over a
 * year, loads the model and returns it as a page, or as a zip of three CSV files when the Excel
 * button was posted. KB loads its model the same way, with a one-month default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Csv;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using HelpDesk.Resources;
using Jitbit.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace HelpDesk.Controllers
{
	[Authorize]
	[SpecialUsersOnly(Admin = true, Manager = true, Tech = true)]
	public partial class ReportingController : BaseController
	{
		public ReportingController(HdSettingsService hdSettingsService) : base(hdSettingsService) { }

		/// <summary>
		/// The action name from the route is the key passed to IsReportAllowed. Setting Result to a
		/// 401 ends the request here, so neither base.OnActionExecuting nor the action runs.
		/// </summary>
		public override void OnActionExecuting(ActionExecutingContext filterContext)
		{
			var action = filterContext.RouteData.Values["Action"].ToString();
			var attributes = filterContext.ActionDescriptor.EndpointMetadata.OfType<CustomReportPermissions>();
			if (attributes.Any() && !HdSettings.IsReportAllowed(action))
			{
				filterContext.Result = new StatusCodeResult(401);
				return;
			}

			base.OnActionExecuting(filterContext);
		}

		[CustomReportPermissions]
		public IActionResult Dynamics(DateTime? dateFrom, DateTime? dateTo, int groupBy = 1,
			string btnExcel = null, int[] catSelect = null, string tagString = null, string tbCompanies = null, ReportPeriod periodType = ReportPeriod.LastWeek, int? selTechId = null)
		{
			// With no dates given, the range runs from midnight seven days ago to 23:59:59 today,
			// about eight calendar days.
			dateFrom ??= HdSettingsService.CurrTime.Date.AddDays(-7);
			dateTo ??= HdSettingsService.CurrTime.Date.AddHours(23).AddMinutes(59).AddSeconds(59);

			var delta = dateTo.Value.Subtract(dateFrom.Value);
			// A 366-day span adds a model error, so GetData below is skipped and the page shows
			// the error.
			if (delta.TotalDays > 365)
			{
				ModelState.AddModelError("long", LangStrings.Error__1_year_is_a_maximum_period);
			}

			var model = new DynamicsReportModel
			{
				DateFrom = dateFrom.Value,
				DateTo = dateTo.Value,
				Categories = catSelect == null ? new List<int>() : catSelect.ToList(),
				GroupBy = groupBy,
				Tags = tagString,
				PeriodType = periodType,
				Companies = StringUtils.GetPairsFromTaggingString(tbCompanies).Select(pair => pair.Item2).ToList(),
				AssignedToUserId = selTechId
			};

			if (ModelState.IsValid)
			{
				model.GetData(this.CurrentInstanceID);
			}

			if (btnExcel != null)
			{
				// The stream is left undisposed because the File result reads it after the action
				// returns. The archive's leaveOpen flag keeps it open when the archive is
				// disposed, which is also when the zip's closing records get written.
				var ms = new MemoryStream();
				using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
				{
					// Each CSV gets a new exporter, so rows and columns from one file don't carry
					// into the next.
					var exporter = new CsvExport(",", true, true);

					foreach (var ic in model.TicketCountsPerX)
					{
						exporter.AddRow();
						exporter["Date"] = ic.DateName;
						exporter["Tickets created"] = ic.IssueCreatedCount;
						exporter["Tickets closed"] = ic.IssueClosedCount;
					}

					var entry = archive.CreateEntry("TicketsPerPeriod.csv", CompressionLevel.Fastest);
					var bytes = exporter.ExportToBytes(null);
					using (var zipStream = entry.Open())
					{
						zipStream.Write(bytes, 0, bytes.Length);
					}

					exporter = new CsvExport(",", true, true);
					foreach (var ic in model.ActiveTicketsPerX)
					{
						exporter.AddRow();
						exporter["Date"] = ic.DateName;
						exporter["Tickets"] = ic.IssueCount;
					}

					entry = archive.CreateEntry("ActiveTicketsPerPeriod.csv", CompressionLevel.Fastest);
					bytes = exporter.ExportToBytes(null);
					using (var zipStream = entry.Open())
					{
						zipStream.Write(bytes, 0, bytes.Length);
					}

					exporter = new CsvExport(",", true, true);
					foreach (var wd in model.TicketsPerWeekDay)
					{
						exporter.AddRow();
						exporter["Weekday"] = wd.IssueWeekDay;
						exporter["Tickets created"] = wd.IssuesCreatedCount;
						exporter["Tickets closed"] = wd.IssuesClosedCount;
					}

					entry = archive.CreateEntry("TicketsPerWeekDay.csv", CompressionLevel.Fastest);
					bytes = exporter.ExportToBytes(null);
					using (var zipStream = entry.Open())
					{
						zipStream.Write(bytes, 0, bytes.Length);
					}
				}

				// Rewinding is needed because writing the zip leaves the position at the end, and
				// the response would otherwise read nothing.
				ms.Seek(0, SeekOrigin.Begin);

				return File(ms, "application/zip", "Report.zip");
			}

			return View(model);
		}

		[CustomReportPermissions]
		public IActionResult KB(DateTime? dateFrom, DateTime? dateTo, ReportPeriod periodType = ReportPeriod.LastWeek)
		{
			// The KB report defaults to the month up to the end of today.
			dateFrom ??= HdSettingsService.CurrTime.Date.AddMonths(-1);
			dateTo ??= HdSettingsService.CurrTime.Date.AddHours(23).AddMinutes(59).AddSeconds(59);

			var model = new KBReportModel
			{
				DateFrom = dateFrom.Value,
				DateTo = dateTo.Value,
				PeriodType = periodType
			};

			model.GetData(this.CurrentInstanceID);

			return View(model);
		}
	}
}
