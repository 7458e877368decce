/*
 * Serves the summary ticket report. When neither button was posted, it shows a default report
 * whose period or dates come from cookies saved by an earlier search. On submit, it stores the
 * chosen period or dates in cookies, builds a SummaryReportModel from the filters and searches
 * only when the model state is valid. It can also save a recurring schedule. The result is a view,
 * or, when the Excel button was posted, a CSV file with one row per ticket and one column per
 * custom field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using HelpDesk.Models;
using HelpDesk.Resources;
using Jitbit.Utils;

namespace HelpDesk.Controllers
{
	public partial class ReportingController : BaseController
	{
		[CustomReportPermissions]
		public async Task<IActionResult> Summary(string btnExcel, string btnSearch, int[] priorityId, string tagString, DateTime? dateFrom, DateTime? dateTo, int? numberOfEntries, DateTime? closeDateFrom, DateTime? closeDateTo, bool showLastComments = false, bool schedule = false, ReportPeriod periodType = ReportPeriod.None, string tbCompanies = null, DateTime? dueDateFrom = null, DateTime? dueDateTo = null, int[] selTechId = null, List<int> statusId = null, List<int> catSelect = null, TicketOrigin? origin = null, int? departmentId = null)
		{
			// With no button value posted, the page was opened rather than submitted, so only the
			// defaults read from cookies apply.
			if (btnSearch == null && btnExcel == null)
			{
				//default summary

				var smodel = new SummaryReportModel(CurrentInstanceID, UserUtils.CurrentUserID);

				// A malformed cookie makes Enum.Parse or DateTime.Parse throw, which stops reading
				// the remaining cookies; values assigned before the failure stay on the model.
				try
				{
					// A saved period wins, and saved dates are read only when no period cookie
					// exists.
					if (Request.Cookies["ReportPeriodType"] != null)
						smodel.PeriodType = (ReportPeriod)Enum.Parse(typeof(ReportPeriod), Request.Cookies["ReportPeriodType"]);
					else
					{
						if (Request.Cookies["ReportDateFrom"] != null)
							smodel.DateFrom = DateTime.Parse(Request.Cookies["ReportDateFrom"]);

						if (Request.Cookies["ReportDateTo"] != null)
							smodel.DateTo = DateTime.Parse(Request.Cookies["ReportDateTo"]);
					}
				}
				catch
				{
					//datetime.parse eror. Skip it, use default summary
				}

				return View(smodel);
			}

			// A chosen period leaves older date cookies in place; they do no harm because reading
			// prefers the period cookie.
			if (periodType != ReportPeriod.None)
				Response.Cookies.Append("ReportPeriodType", periodType.ToString(), new CookieOptions { Expires = DateTime.Now.AddDays(14) });
			else
			{
				Response.Cookies.Delete("ReportPeriodType");

				// Dates are stored as yyyy-MM-dd, so the time of day is dropped, and a missing
				// date deletes its cookie so the next default view does not reuse it.
				if (dateFrom.HasValue)
					Response.Cookies.Append("ReportDateFrom", dateFrom.Value.ToString("yyyy-MM-dd"), new CookieOptions { Expires = DateTime.Now.AddDays(14) });
				else
					Response.Cookies.Delete("ReportDateFrom");

				if (dateTo.HasValue)
					Response.Cookies.Append("ReportDateTo", dateTo.Value.ToString("yyyy-MM-dd"), new CookieOptions { Expires = DateTime.Now.AddDays(14) });
				else
					Response.Cookies.Delete("ReportDateTo");
			}

			// The range check applies only to explicit dates, and the error stops the search
			// below, so the view or the CSV comes back without results.
			if (periodType == ReportPeriod.None && dateFrom.HasValue && dateTo.HasValue && dateTo < dateFrom)
			{
				ModelState.AddModelError("", LangStrings.Start_date_should_be_smaller_than_end_date);
			}

			var model = new SummaryReportModel(CurrentInstanceID, UserUtils.CurrentUserID)
			{
				DateFrom = dateFrom,
				DateTo = dateTo,
				CloseDateFrom = closeDateFrom,
				CloseDateTo = closeDateTo,
				DueDateFrom = dueDateFrom,
				DueDateTo = dueDateTo,
				Categories = catSelect ?? new List<int>(),
				ShowLastComments = showLastComments,
				NumberOfCommentsToShow = numberOfEntries ?? 0,
				Statuses = statusId ?? new List<int>(),
				Priorities = priorityId,
				Tags = tagString,
				Companies = Jitbit.Utils.StringUtils.GetPairsFromTaggingString(tbCompanies).Select(pair => pair.Item2).ToList(),
				PeriodType = periodType,
				AssignedToUserId = selTechId,
				Origin = origin,
				DepartmentId = departmentId
			};

			// Custom field filters come from the posted form, skipping empty values, and are
			// passed to the search.
			var cfDict = CustomFields.ReadCustomFieldsFromPostBack(this, includeEmptyValues: false, CustomFieldUsageType.Ticket, model.CustomFields);

			if (ModelState.IsValid)
				await model.Search(cfDict);

			// Scheduling needs both the flag and a relative period; the model is serialized to XML
			// for the scheduler.
			if (schedule && periodType != ReportPeriod.None) //Save repeated report schedule
				ReportScheduler.SaveReportSchedule(model.ToXml(), CurrentInstanceID);

			if (btnExcel == null)
				return View(model);

			//export to Excel:

			foreach (var cf in model.CustomFields)
			{
				// Column keys must be unique. With three fields named Size and IDs 1, 2 and 3,
				// visiting ID 1 renames the other two to Size(1) and Size(2), and later visits
				// find no further name matches, so the first keeps its name.
				int count = 1;
				//rename all duplicate CustomFields but the first one
				foreach (CustomFieldInfo kv in model.CustomFields.Where(f => f.FieldName == cf.FieldName && f.FieldID != cf.FieldID))
				{
					kv.FieldName += $"({count})";
					count++;
				}
			}

			var export = new Csv.CsvExport(",", true, true);

			// Each ticket is a dynamic row, and cells are addressed by header name.
			foreach (dynamic row in model.Tickets)
			{
				export.AddRow();

				export["TicketID"] = row.IssueID;
				export["Subject"] = row.Subject;
				export["Ticket"] = StringUtils.StripHTMLFast(row.Body as string);
				export["Category"] = row.Category;
				export["From"] = UserUtils.RemoveDomainFromUsername(row.Username);
				export["Logged by"] = UserUtils.RemoveDomainFromUsername(row.OnBehalfUsername);
				export["Company"] = row.Company;
				export["Department"] = row.DepartmentName;
				export["Handled by"] = row.Performer;
				export["Date"] = (DateTime)row.IssueDate;
				export["Last updated"] = (DateTime)row.LastUpdated;
				export["Start Date"] = row.StartDate as DateTime?;
				export["Close Date"] = row.ResolvedDate as DateTime?;
				export["Due"] = row.DueDate as DateTime?;
				// Response time runs from creation to start and Duration from creation to
				// resolution, both measured by TimeDiff under the help desk settings.
				export["Response time"] = Jitbit.Utils.DateTimeUtils.ToTimeString(Jitbit.Utils.DateTimeUtils.TimeDiff(HdSettings, row.IssueDate as DateTime?, row.StartDate as DateTime?));
				export["Duration"] = Jitbit.Utils.DateTimeUtils.ToTimeString(Jitbit.Utils.DateTimeUtils.TimeDiff(HdSettings, row.IssueDate as DateTime?, row.ResolvedDate as DateTime?));
				export["Time Spent"] = Jitbit.Utils.DateTimeUtils.ToTimeString(TimeSpan.FromSeconds((int)row.TimeSpentInSeconds));
				export["Status"] = row.Status;
				export["Priority"] = HdSettingsService.GetPriorityDescription((int)row.Priority);
				export["TimesReopened"] = row.TimesReopened;
				export["Via"] = ((TicketOrigin)row.Origin).ToString();

				foreach (CustomFieldInfo cf in model.CustomFields)
				{
					// The " field" suffix separates custom field headers from the fixed columns.
					export[cf.FieldName + " field"] = TicketGridModel.GetCustomFieldValue(row, cf);
				}

				if (model.ShowLastComments)
					export["Recent comments"] = Jitbit.Utils.StringUtils.StripHTMLFast(row.LastComments);

				export["URL"] = TicketUtils.GetIssueUrl(row.IssueID, CurrentInstanceID);
			}

			// The Excel button yields comma-separated bytes named export.csv.
			return File(export.ExportToBytes(), "text/csv", "export.csv");
		}
	}
}
