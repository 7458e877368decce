/*
 * Report actions that each build a report model from query parameters, load it for the current
 * instance through GetData or a constructor, and return either a view or, when an export parameter
 * is present, a CSV or iCalendar file. The due calendar actions work as a pair: DueCalendar
 * produces a shareable link carrying an encrypted user id and a hash, and DueCalendarPublic,
 * reachable without login, checks that pair and serves a cached calendar file. Every action except
 * DueCalendarPublic and ScheduledTicketsHistory carries the report permission attribute.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;


using HelpDesk.Models;
using Microsoft.AspNetCore.Mvc;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System;

using System.Text.Json;
using HelpDesk.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using System.Runtime.Caching;


namespace HelpDesk.Controllers
{
	public partial class ReportingController : BaseController
	{
		[CustomReportPermissions]
		public IActionResult Satisfaction(DateTime? dateFrom, DateTime? dateTo, ReportPeriod periodType = ReportPeriod.LastWeek,
			int[] catSelect = null, string tbCompanies = null, int AssignedUserId = 0, int fromCompanyId = 0, int periodMode = 1, string btnExcel = null)
		{
			// A null catSelect becomes an empty list, so the model never sees a null Categories.
			var model = new SatisfactionReportModel
			{
				DateFrom = dateFrom,
				DateTo = dateTo,
				PeriodType = periodType,
				Categories = catSelect == null ? new List<int>() : catSelect.ToList(),
				FromCompanyId = fromCompanyId,
				AssignedToUserId = AssignedUserId,
				PeriodMode = periodMode
			};

			model.GetData(CurrentInstanceID);

			// Only the presence of btnExcel matters, so even an empty string switches the response
			// from the view to a CSV download of the loaded tickets.
			if (btnExcel != null)
			{
				var csv = new Csv.CsvExport();

				foreach (var item in model.Tickets)
				{
					// Each pass starts a new row, and the indexed assignments below fill that
					// row's columns by header name.
					csv.AddRow();
					csv["TicketID"] = item.IssueID;
					csv["Subject"] = item.Subject;
					csv["From"] = UserUtils.GetUserFullName(item.UserName, item.FirstName, item.LastName);
					// Ratings 1 to 3 map to words, while a null rating or any other value, such as
					// 0, is written as "unrated".
					switch ((int?)item.Rating)
					{
						case 1:
							csv["Rating"] = "bad";
							break;
						case 2:
							csv["Rating"] = "okay";
							break;
						case 3:
							csv["Rating"] = "good";
							break;
						default:
							csv["Rating"] = "unrated";
							break;
					}
				}

				return File(csv.ExportToBytes(), "text/csv", "export.csv");
			}
			return View(model);
		}


		[CustomReportPermissions]
		public IActionResult UserStat(DateTime? dateFrom, DateTime? dateTo, string btnExcel = null, ReportPeriod periodType = ReportPeriod.LastWeek)
		{
			var model = new UserReportModel
			{
				DateFrom = dateFrom,
				DateTo = dateTo,
				PeriodType = periodType
			};

			model.GetData(CurrentInstanceID);

			if (btnExcel != null)
			{
				var csv = new Csv.CsvExport();

				foreach (var item in model.Users)
				{
					csv.AddRow();
					csv["Username"] = UserUtils.GetUserFullName(item.UserName, item.FirstName, item.LastName);
					csv["Tickets Submitted"] = item.IssuesSubmitted;
					csv["Active tickets"] = item.ActiveIssues;
				}

				return File(csv.ExportToBytes(), "text/csv", "export.csv");
			}
			return View(model);
		}

		[CustomReportPermissions]
		public IActionResult Overdue(DateTime? dateFrom, DateTime? dateTo, ReportPeriod periodType = ReportPeriod.LastWeek)
		{
			var model = new OverdueReportModel
			{
				DateFrom = dateFrom,
				DateTo = dateTo,
				PeriodType = periodType
			};
			model.GetData(CurrentInstanceID);
			return View(model);
		}

		[CustomReportPermissions]
		public IActionResult Speed(DateTime? dateFrom, DateTime? dateTo, int groupBy = 1, string btnExcel = null, ReportPeriod periodType = ReportPeriod.LastWeek, List<int> catSelect = null)
		{
			// Missing dates default to a one-month window ending at the last second of today: at a
			// current time of 15 Mar 10:20 this gives 15 Feb 00:00 to 15 Mar 23:59:59.
			dateFrom = dateFrom ?? HdSettingsService.CurrTime.Date.AddMonths(-1);
			dateTo = dateTo ?? HdSettingsService.CurrTime.Date.AddHours(23).AddMinutes(59).AddSeconds(59);

			var range = dateTo.Value.Subtract(dateFrom.Value);
			// A span over 365 days records a model error, which makes the check below skip
			// GetData, so the view shows the error. The CSV branch still runs over whatever
			// Results holds.
			if (range.TotalDays > 365)
			{
				ModelState.AddModelError("long", LangStrings.Error__1_year_is_a_maximum_period);
			}

			var model = new SpeedReportModel
			{
				DateFrom = dateFrom.Value,
				DateTo = dateTo.Value,
				Categories = catSelect ?? new List<int>(),
				GroupBy = groupBy,
				PeriodType = periodType
			};
			if (ModelState.IsValid)
				model.GetData(CurrentInstanceID);

			if (btnExcel != null)
			{
				var csv = new Csv.CsvExport();

				// Rows are read as dynamic, so a row lacking Day or any of the averaged members
				// fails only at runtime.
				foreach (dynamic r in model.Results)
				{
					csv.AddRow();
					csv["Date"] = r.Day;
					csv["Response time (mins)"] = r.AvgFirstResponseTime;
					csv["Resolution time (mins)"] = r.AvgResolutionTime;
					csv["# times reopened"] = r.AvgTimesReopened;
				}
				return File(csv.ExportToBytes(), "text/csv", "export.csv");
			}
			else
			{
				return View(model);
			}
		}

		[CustomReportPermissions]
		public IActionResult AuditLog(AuditLogModel model)
		{
			model.GetData(CurrentInstanceID);
			return View(model);
		}

		[CustomReportPermissions]
		public IActionResult DueCalendar(int CategoryId = 0, string btnICal = null, string getSharedLink = null, int AssignedUserId = 0, DateTime? dateStart = null, DateTime? dateEnd = null)
		{
			if (!string.IsNullOrEmpty(getSharedLink))
			{
				//generate link
				var fullUrl = Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(Request);
				// The text before "DueCalendar", with the trailing slash removed, is the
				// controller path, so the public action URL is built on the same host and prefix.
				var baseUrl = fullUrl.Substring(0, fullUrl.IndexOf("DueCalendar")).TrimEnd('/');
				// The user id travels encrypted with the shared secret and escaped for the query
				// string. h is a PBKDF2 hash of the id plus that secret, which DueCalendarPublic
				// recomputes. t and c are sent as plain numbers.
				string tokenUrl = baseUrl + "/DueCalendarPublic?u=" + Uri.EscapeDataString(CryptoUtils.Encrypt(User.GetUserID().ToString(), HdSettings.AutoLoginSharedSecret))
													+ "&h=" + CryptoUtils.PBKDF2Hash(User.GetUserID().ToString() + HdSettings.AutoLoginSharedSecret)
													+ "&t=" + AssignedUserId.ToString()
													+ "&c=" + CategoryId.ToString();

				// The link is returned as plain text for the caller to show, not as a redirect.
				return Content(tokenUrl);
			}
			else
			{
				// Only the iCal export receives dateStart and dateEnd; the calendar view is built
				// without them.
				if (string.IsNullOrEmpty(btnICal))
				{
					return View(new DueCalendarReportModel(CurrentInstanceID, User.GetUserInfo(), CategoryId, AssignedUserId));
				}
				else
				{
					//ICAL
					return File(TicketUtils.ExportToICal(new DueCalendarReportModel(CurrentInstanceID, User.GetUserInfo(), CategoryId, AssignedUserId, dateStart, dateEnd).Tickets), "text/calendar", "tickets.ics");
				}
			}
		}


		/// <summary>
		/// Public link for auto-login for ical calendar subscription
		/// </summary>
		/// <param name="u">Userid</param>
		/// <param name="h">Security HASH</param>
		/// <param name="t">Tech Userid</param>
		/// <param name="c">CategoryId</param>
		/// <returns></returns>
		[AllowAnonymous]
		public IActionResult DueCalendarPublic(string u, string h, int t = 0, int c = 0)
		{
			try
			{
				// With a blank shared secret no link can be accepted, and the request falls
				// through to 401.
				if (!string.IsNullOrWhiteSpace(HdSettings.AutoLoginSharedSecret))
				{
					// A tampered or malformed u makes decryption or int.Parse throw, which the
					// empty catch turns into 401.
					int decryptedUserId = int.Parse(CryptoUtils.Decrypt(u, HdSettings.AutoLoginSharedSecret));
					var validHash = CryptoUtils.PBKDF2Hash(decryptedUserId.ToString() + HdSettings.AutoLoginSharedSecret);

					// On a match, the calendar bytes are cached for 30 minutes under a key
					// combining the user, t and c. Repeated calendar polls for the same link reuse
					// one export, and different filters get separate entries.
					if (h == validHash)
					{
						//cache response for 30 min
						var bytes = CacheUtils.GetOrAdd(MemoryCache.Default, "duecalendar" + decryptedUserId.ToString() + "t" + t.ToString() + "c" + c.ToString(), () => TicketUtils.ExportToICal(new DueCalendarReportModel(CurrentInstanceID, UserUtils.GetUserInfoById(decryptedUserId, CurrentInstanceID), c, t).Tickets), TimeSpan.FromMinutes(30), null);
						return File(bytes, "text/calendar", "tickets.ics");
					}
				}
			}
			catch { }

			// Every rejection, including thrown exceptions, ends here with a bare 401 and no
			// detail.
			return StatusCode(401);
		}


		[CustomReportPermissions]
		public IActionResult Deleted()
		{
			// Only the Deleted list mode and the instance are supplied here. The view receives the
			// grid's ticket list itself rather than the model.
			var model = new TicketsModel(CurrentInstanceID, ListMode.Deleted, null, null, null, null, null, null, null, null, null, -1);

			return View(model.Grid.Tickets);
		}

		[CustomReportPermissions]
		public IActionResult ScheduledTickets(int categoryId = 0)
		{
			var model = TicketScheduler.GetScheduledTicketsForInstance(CurrentInstanceID, categoryId);
			return View(model);
		}

		[ValidateInstanceForParameter(ParameterName = "id", TableName = "hdIssues", ParameterColumnMapping = "IssueID")]
		public IActionResult ScheduledTicketsHistory(int id)
		{
			var model = new ScheduledTicketsHistoryModel(id, CurrentInstanceID);
			return View(model);
		}
	}
}
