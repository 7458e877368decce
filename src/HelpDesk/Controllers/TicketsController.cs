using HelpDesk.Models;
using HelpDesk.Resources;
using Jitbit.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Csv;
using Microsoft.AspNetCore.Authorization;
using HelpDesk.BusinessLayer;
using Dapper;
using System.Runtime.Caching;

namespace HelpDesk.Controllers;

public class TicketsController : BaseController
{
	public TicketsController(HdSettingsService hdSettingsService) : base(hdSettingsService)
	{
	}

	public override async Task OnActionExecutionAsync(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext filterContext, Microsoft.AspNetCore.Mvc.Filters.ActionExecutionDelegate next)
	{
		//NOTE: this might be a IIS bug (or feature) where you can log-in with AD even when Forms Auth has been configured. 
		//So, if it's Forms-Auth, we do an additional check
		if (filterContext.ActionDescriptor.EndpointMetadata.OfType<AllowAnonymousAttribute>().Any() == false)
		{
			// Anonymous visitors are shown the KB index in place of the requested action when
			// forms authentication is used and the KB is open to anonymous users.
			if (User.Identity.IsAuthenticated == false && ADUtils.IsWindowsAuthentication() == false && HdSettings.DisableKB == false && HdSettings.AllowAnonymousKBAccess == true)
			{
				// direct to KB
				filterContext.RouteData.Values["Controller"] = "KB";
				filterContext.RouteData.Values["Action"] = nameof(KBController.Index);
				// Reuse and override KBController
				var kbController = new KBController(HdSettingsService) { ControllerContext = this.ControllerContext };
				filterContext.Result = kbController.Index();
				return;
			}

			if (User.Identity.IsAuthenticated == false)
			{
				if (ADUtils.IsWindowsAuthentication() == false)
				{
					filterContext.Result = Redirect("~/User/Login");
				}
				else
				{
					// Under Windows authentication, a 401 makes the browser send its credentials,
					// where forms authentication would redirect to the login page.
					filterContext.Result = new StatusCodeResult(401); //просим браузер атоматически запросить кердинали
				}

				return;
			}
		}

		//finally
		await base.OnActionExecutionAsync(filterContext, next);
	}

	public void SaveUserFilters(string json)
	{
		User.GetUserInfo().UpdateSavedFilters(json);
	}

	[AdminsOnly]
	public void SaveLayout()
	{
		// Only names that parse as NewTicketRows are kept, and empty entries are skipped; the
		// values are stored as bytes, so the enum must stay within byte range.
		var rowsArray = Request.Form["rows[]"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Where(x => Enum.TryParse<NewTicketRows>(x, out _)).Select(Enum.Parse<NewTicketRows>).ToArray();
		HdSettings.NewTicketLayout = Array.ConvertAll(rowsArray, r => (byte)r);
		HdSettings.UpdateSettings();
	}

	[AdminsOnly]
	public IActionResult ResetLayout()
	{
		// A null layout removes the custom order from the settings.
		HdSettings.NewTicketLayout = null;
		HdSettings.UpdateSettings();
		return Redirect("~/Tickets/New");
	}

	public IActionResult GetUserFilters()
	{
		// For the first two minutes after start-up an empty result is returned instead of the
		// saved filters.
		if (Startup.MinutesSinceAppStart < 2)
		{
			return Empty;
		}

		return Content(User.GetUserInfo().GetSavedFiltersJson(), "application/json");
	}

	[TechsOnly]
	public IActionResult GetTechUsers(bool includeDisabled = false)
	{
		List<UserInfo> users;
		if (includeDisabled == false)
		{
			users = GetTechUsersCached(CurrentInstanceID);
		}
		else
		{
			// Disabled techs bypass the cache and are loaded fresh, in the same name order as the
			// cached list.
			users = UserUtils.GetTechUsers(CurrentInstanceID, true).OrderBy(u => u.FirstName + u.LastName + u.Username).ToList();
		}

		//we don't need it here and it's huge
		foreach (var u in users)
		{
			u.CompanyName = u.CompanyNotes = null;
		}

		return Json(users);
	}

	[NonAction]
	public static List<UserInfo> GetTechUsersCached(int instanceId)
	{
		// The tech list is cached per instance for one hour; ResetTechsCache removes it when it
		// has to be rebuilt sooner.
		return MemoryCache.Default.GetOrAdd(
			"TechsForInstance" + instanceId,
			() => UserUtils.GetTechUsers(instanceId, false).OrderBy(u => u.FirstName + u.LastName + u.Username).ToList(),
			TimeSpan.FromHours(1)
			);
	}

	[TechsOnly]
	public IActionResult GetDepartments()
		=> Json(UserUtils.GetAllDepartments(CurrentInstanceID));

	[HttpPost, AllowAnonymous] //yeah, this is sorta public data
	public IActionResult GetTicketTemplate(int categoryId)
	{
		var templ = TicketCategories.GetTicketTemplate(categoryId); //вся инфо по шаблону
		if (templ != null) templ.Body = StringUtils.UnknownToHtml(templ.Body);
		return Json(templ);
	}

	public void SaveSortingCol(int colNum, bool isDesc)
	{
		// The sort direction is stored as 1 or 0 because the session stores only integers here.
		HttpContext.Session.SetInt32("sortColNum", colNum);
		HttpContext.Session.SetInt32("sortColIsDesc", (isDesc == true ? 1 : 0));
	}

	[ValidateInstanceForParameter(ParameterName = "ticketId", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
	public IActionResult GetSubtickets(int ticketId, int orderByCol = -17) //17 - default sorting
	{
		var m = new TicketsModel(
			CurrentInstanceID,
			listMode: ListMode.ShowAll,
			categoryId: null,
			sectionId: null,
			statusId: null,
			fromUserId: null,
			fromCompanyId: null,
			handledByUserId: null,
			tagId: null,
			dateFrom: null,
			dateTo: null,
			orderByColumn: orderByCol,
			shownRows: 0,
			hiddenColumns: GetHiddenColumns(),
			customFields: TicketsModel.CF.VisibleInGrid,
			dueDateFilter: null,
			subscribedOnly: false,
			limit: 50,
			priorityId: null,
			calledFromApi: false,
			updatedFrom: null,
			updatedTo: null,
			closedFrom: null,
			closedTo: null,
			fromDepartmentId: null,
			badge: null,
			false,
			ticketId: 0,
			false,
			parentTicketId: ticketId,
			false,
			false,
			false,
			datePeriod: null,
			updatedPeriod: null);
		return PartialView("_TicketRow", m.Grid);
	}

	public async Task<IActionResult> Index(string mode, int[] categoryId, int? sectionId, int[] statusId, int? fromUserId, int? fromCompanyId,
		int[] handledByUserId, int[] tagId, DateTime? dateFrom, DateTime? dateTo, int? dueFilter,
		int? sortBy = null, bool subscribedOnly = false, int[] priorityId = null,
		DateTime? updFrom = null, DateTime? updTo = null, DateTime? closedFrom = null,
		DateTime? closedTo = null, int? fromDepartmentId = null, string badge = null, int p = 1, bool filterPressed = false, bool resetFilter = false,
		ReportPeriod? datePeriod = null, ReportPeriod? updatedPeriod = null)
	{
		//if a non-tech user hits /tickets with no parameters - show him KB
		if (Request.Query.Count == 0)
		{
			// Only applies to a bare /tickets request on the first visit of the session, and only
			// when the KB is enabled and open anonymously.
			if (HttpContext.Session.GetInt32("NotFirstVisit") == null) //если первый раз) -- первый раз юзер зашел на Tickets
			{
				if (UserUtils.IsCurrentUserTech() == false && HdSettings.DisableKB == false && HdSettings.AllowAnonymousKBAccess == true)
				{
					return Redirect("~/KB"); //no inboxing for USERs ONLY
				}
			}
		}

		//save this user's last seen date
		if (UserUtils.CurrentUserID != 0) UpdateLastSeenDate(UserUtils.CurrentUserID, Request.GetUserIpAddress(true), "", Request.Headers.UserAgent);
		if (mode == null) mode = Request.Cookies["listMode"];
		if (sortBy == null)
		{
			sortBy = Request.Cookies["sortColNum"].IntParseFast().ZeroToNull();
		}

		//If there is no category in POST params, look into cookie array - was there any saved categories?
		if (resetFilter == false)
		{
			// The pattern matches only an array of exactly one element equal to -1; any other
			// array, including one that contains -1 among others, falls through to the branches
			// below.
			if (categoryId is [-1]) //uncheck-all trick <select> sends -1 to show "nothing"
			{
				categoryId = null;
				sectionId = null;
			}
			else if (categoryId.IsNullOrEmpty() && sectionId == null)
			{
				categoryId = ParseIntArrayCookie("categoryId");
				if (categoryId.IsNullOrEmpty() == false)
				{
					//if we found a category list. it has precedence over 'section' (one cat can't be in 2 sections)
					sectionId = null;
				}
				else if (Request.Cookies.TryGetValue("sectionId", out var sectionCookie))
				{
					//if we have a section, that means no category is set!
					sectionId = sectionCookie.IntParseOrNull();
					categoryId = null;
				}
			}

			// Remembered status, priority, assignee, sender, company, due and date filters are
			// restored only on a plain reload; a pressed filter button means empty fields were
			// cleared on purpose.
			if (filterPressed == false) //only when F5'ing the page and NO 'search' button was hit
			{
				//If there is no status in POST params, perhaps we can use cookie?
				datePeriod ??= (ReportPeriod?)Request.Cookies["datePeriod"].IntParseOrNull();
				updatedPeriod ??= (ReportPeriod?)Request.Cookies["updatedPeriod"].IntParseOrNull();

				dateFrom ??= ParseDateTimeCookie("dateFrom");
				dateTo ??= ParseDateTimeCookie("dateTo");
				if (statusId.IsNullOrEmpty()) statusId = ParseIntArrayCookie("statusFilterId");

				if (priorityId.IsNullOrEmpty()) priorityId = ParseIntArrayCookie("priorityId")?.ToArray();

				fromUserId ??= ParseIntCookie("fromUserId");

				if (handledByUserId.IsNullOrEmpty())
				{
					// Zero entries are dropped from the remembered assignee list so they never
					// reach the model as a user ID.
					handledByUserId = ParseIntArrayCookie("handledByUserId")?.Where(x => x != 0)?.ToArray();
				}

				fromCompanyId ??= ParseIntCookie("fromCompanyId");
				dueFilter ??= ParseIntCookie("dueFilter");
			}
		}

		//select Unclosed by default
		ListMode listMode;
		try
		{
			// The mode is parsed case-insensitively, and any unknown or missing value falls back
			// to Unclosed instead of failing the request.
			listMode = (ListMode)Enum.Parse(typeof(ListMode), mode ?? "Unclosed", true);
		}
		catch
		{
			listMode = ListMode.Unclosed;
		}

		ViewBag.ActiveTabIndex = (int)listMode;

		//there are no "assigned to - none" or "assigned to-- " tickets since they're unclosed. If we have this filter, we must reset it
		if (listMode == ListMode.Unassigned)
		{
			handledByUserId = null;
		}

		if (listMode == ListMode.AssignedToUser)
		{
			handledByUserId = null;
		}

		//"Show all" тут потому, что "Все, кроме удаленных", но включая закрытые
		//Во ВСЕХ остальных режимах закрытые приходится исключать ручками!!
		if (listMode != ListMode.ShowAll)
		{
			// In every mode except ShowAll, status 3 is removed from the filter, so only ShowAll
			// can list those tickets.
			if (statusId?.Contains(3) ?? false)
			{
				statusId = statusId.Except(new int[] { 3 }).ToArray(); //3 closed
			}
		}

		//save the state
		Response.Cookies.Append("listMode", listMode.ToStrFast());
		// The sort column is kept for five days; the other filter cookies here get no expiry.
		if (sortBy != null) Response.Cookies.Append("sortColNum", sortBy.ToString(), new CookieOptions { Expires = DateTimeOffset.UtcNow.AddDays(5) });

		//we have to save it even if it's null. Otherwise we can have a false positive: DD filter is changed, but on hitting 'find', the category is null,
		//and the default saved category is used! (with 'ParseIntArrayCookie()')
		Response.Cookies.Append("categoryId", (categoryId != null && categoryId.Length != 0 ? categoryId.StringJoin(',') : ""));
		Response.Cookies.Append("sectionId", sectionId.ToString());

		Response.Cookies.Append("dateFrom", dateFrom.ToString());
		Response.Cookies.Append("dateTo", dateTo.ToString());

		Response.Cookies.Append("datePeriod", datePeriod.HasValue ? ((int)datePeriod).ToString() : "");
		Response.Cookies.Append("updatedPeriod", updatedPeriod.HasValue ? ((int)updatedPeriod).ToString() : "");

		Response.Cookies.Append("statusFilterId", (statusId != null && statusId.Length != 0 ? statusId.StringJoin(',') : ""));
		Response.Cookies.Append("priorityId", (priorityId != null && priorityId.Length != 0 ? priorityId.StringJoin(',') : ""));
		Response.Cookies.Append("handledByUserId", (handledByUserId != null && handledByUserId.Length != 0 ? handledByUserId.StringJoin(',') : ""));

		Response.Cookies.Append("fromUserId", fromUserId.ToString());
		Response.Cookies.Append("fromCompanyId", fromCompanyId.ToString());
		Response.Cookies.Append("dueFilter", dueFilter.ToString());


		var hiddenColumns = GetHiddenColumns();

		//for some modes (enduser/techs) we must include user id, otherwise caching screws it up

		var cacheKey =
			(
			((this.User.IsAdmin() && listMode != ListMode.AssignedToUser) ? "admin" : this.User.GetUserID().ToString()) + "." +
			listMode.ToStrFast() + "." +
			categoryId.ToStr() + "." +
			sectionId + "." +
			statusId.ToStr() + "." +
			fromUserId + "." +
			fromCompanyId + "." +
			handledByUserId.ToStr() + "." +
			tagId.ToStr() + "." +
			datePeriod + "." +
			dateFrom + "." +
			dateTo + "." +
			sortBy + "." +
			hiddenColumns.ToStr() + "." +
			dueFilter + "." +
			subscribedOnly + "." +
			subscribedOnly + "." +
			priorityId.ToStr() + "." +
			updatedPeriod + "." +
			updFrom + "." + updTo + "." + closedFrom + "." + closedTo + "." + fromDepartmentId + "." + badge + "." + (p * 50)
			);

		// The cache key must hold every input that changes the grid; adding a filter parameter
		// without adding it here would serve another filter's cached rows. Admins share one
		// "admin" entry except in AssignedToUser mode, which depends on who is asking, so that
		// mode and all non-admins are keyed by user ID. The region "gridcache" + instance ID lets
		// ResetGridCache drop every entry for one instance at once.
		TicketsModel model = await MemoryCache.Default.GetOrAddAsync(cacheKey, GetModel, TimeSpan.FromMinutes(10), "gridcache" + CurrentInstanceID);

		// Runs only on a cache miss. When an admin sees an empty, unfiltered grid and the instance
		// has no tickets at all, sample tickets are created and the model is built again so they
		// appear straight away.
		async Task<TicketsModel> GetModel()
		{
			var model = CreateModel();

			if (model.Grid.Tickets.Count == 0 && model.IsModelFiltered() == false && User.IsAdmin())
			{
				//check whether we should show the start-up message
				if (await TicketStats.InstanceStats(CurrentInstanceID).Get(GlobalStat.TotalTicketsCount) == 0)
				{
					//create sample tickets
					var createdSamples = await TicketUtils.CreateWelcomeTicketsAsync(CurrentInstanceID);
					if (createdSamples)
					{
						model = CreateModel();
					}
				}
			}

			return model;
		}

		TicketsModel CreateModel() => new TicketsModel(
			CurrentInstanceID,
			listMode: listMode,
			categoryId: categoryId,
			sectionId: sectionId,
			statusId: statusId,
			fromUserId: fromUserId,
			fromCompanyId: fromCompanyId,
			handledByUserId: handledByUserId,
			tagId: tagId,
			dateFrom: dateFrom,
			dateTo: dateTo,
			orderByColumn: sortBy,
			shownRows: 0,
			hiddenColumns: hiddenColumns,
			customFields: TicketsModel.CF.VisibleInGrid,
			dueDateFilter: dueFilter,
			subscribedOnly: subscribedOnly,
			limit: p * 50,
			priorityId: priorityId,
			calledFromApi: false,
			updatedFrom: updFrom,
			updatedTo: updTo,
			closedFrom: closedFrom,
			closedTo: closedTo,
			fromDepartmentId: fromDepartmentId,
			badge: badge,
			false,
			ticketId: 0,
			false,
			parentTicketId: 0,
			!User.IsTech && !User.UserInfo.IsManager,
			false,
			false,
			datePeriod: datePeriod,
			updatedPeriod: updatedPeriod);

		ViewBag.CollapsedSections = (Request.Cookies["collapsedSections"] ?? "");

		return View(model);
	}

	public static void ResetGridCache(int instanceId) => MemoryCache.Default.ClearPrefix("gridcache" + instanceId);
	public static void ResetTechsCache(int instanceId) => MemoryCache.Default.Remove("TechsForInstance" + instanceId);

	/// <summary>
	/// Non-numeric parts are skipped, so a cookie of "3,x,5" gives [3, 5]. A missing cookie gives
	/// null, while an empty cookie gives an empty array.
	/// </summary>
	private int[] ParseIntArrayCookie(string cookieName)
	{
		if (Request.Cookies.TryGetValue(cookieName, out var catCookie) == false) return null; //no cookies?

		//convert "1,2,3" into an int[]
		return catCookie
			.Split(',')
			.Where(s => s.IsNumeric())
			.Select(x => x.IntParseFast())
			.ToArray();
	}

	/// <summary>
	/// A missing or zero value becomes null, so zero can never be restored as an ID.
	/// </summary>
	private int? ParseIntCookie(string cookieName)
		=> Request.Cookies[cookieName].IntParseFast().ZeroToNull();

	private DateTime? ParseDateTimeCookie(string cookieName)
	{
		if (DateTime.TryParse(Request.Cookies[cookieName], out var dt)) return dt;
		return null;
	}

	public async Task<IActionResult> GetMore(string mode, int[] categoryId, int? sectionId, int[] statusId, int? fromUserId, int? fromCompanyId,
		int[] handledByUserId, int[] tagId, DateTime? dateFrom, DateTime? dateTo, int? dueFilter,
		int sortBy, int numTicketsShown = 0, bool subscribedOnly = false, int[] priorityId = null,
		DateTime? updFrom = null, DateTime? updTo = null, DateTime? closedFrom = null,
		DateTime? closedTo = null, int? fromDepartmentId = null, ReportPeriod? datePeriod = null,
		ReportPeriod? updatedPeriod = null, string actionName = null)
	{
		var m = (ListMode)Enum.Parse(typeof(ListMode), mode ?? "Unclosed");

		//to show active tab after bulk-update
		ViewBag.ActiveTabIndex = (int)m;

		// Any non-empty actionName turns this into a bulk update, which then works on the whole
		// filtered list (up to 1000 rows with all custom fields) instead of loading the next 50
		// rows.
		var isBulkUpdate = !string.IsNullOrEmpty(actionName);

		if (isBulkUpdate) //this can be hijacked, so bail out if we're non-tech
		{
			if (PrincipalExtensions.IsTech(User) == false) return Empty;
		}

		var model = new TicketsModel(
			CurrentInstanceID,
			listMode: m,
			categoryId: categoryId,
			sectionId: sectionId,
			statusId: statusId,
			fromUserId: fromUserId,
			fromCompanyId: fromCompanyId,
			handledByUserId: handledByUserId,
			tagId: tagId,
			dateFrom: dateFrom,
			dateTo: dateTo,

			orderByColumn: sortBy,

			shownRows: isBulkUpdate ? 0 : numTicketsShown,
			hiddenColumns: GetHiddenColumns(),
			customFields: isBulkUpdate ? TicketsModel.CF.All : TicketsModel.CF.VisibleInGrid,

			dueDateFilter: dueFilter,
			subscribedOnly: subscribedOnly,

			limit: isBulkUpdate ? 1000 : 50,
			priorityId: priorityId,
			calledFromApi: true,

			updatedFrom: updFrom,
			updatedTo: updTo,
			closedFrom: closedFrom,
			closedTo: closedTo,
			fromDepartmentId: fromDepartmentId,
			badge: null,
			isBulkUpdate,
			ticketId: 0,
			false,
			parentTicketId: 0,
			!User.IsTech && !User.UserInfo.IsManager,
			false,
			false,
			datePeriod: datePeriod,
			updatedPeriod: updatedPeriod
			);

		//for bulk-update take their IDs and bulk-update them
		if (isBulkUpdate && PrincipalExtensions.IsTech(User))
		{
			// The same filters as the grid pick the tickets, so the bulk action hits exactly the
			// rows matching the current view.
			await BulkAction(actionName, model.Grid.Tickets.Select(t => (int)t.IssueID).ToList());
			return Empty;
		}

		// Tells the client script whether to keep offering the "more" button.
		Response.Headers.Append("HasMoreTickets", model.ShowMoreButton.ToStrLower());
		return PartialView("_TicketRow", model.Grid);
	}

	[HttpPost]
	[RateLimit(LimitTimes = 5, PeriodSeconds = 30)] //to prevent abuse
	public IActionResult RenderTicket(int ticketId)
	{
		if (ticketId == 0) return Empty;

		var model = new TicketsModel(
			CurrentInstanceID,
			listMode: ListMode.ShowAll,
			categoryId: null,
			sectionId: null,
			statusId: null,
			fromUserId: null,
			fromCompanyId: null,
			handledByUserId: null,
			tagId: null,
			dateFrom: null,
			dateTo: null,
			orderByColumn: null,
			shownRows: 0,
			hiddenColumns: GetHiddenColumns(),
			customFields: TicketsModel.CF.VisibleInGrid,
			dueDateFilter: null,
			subscribedOnly: false,
			limit: 50,
			priorityId: null,
			calledFromApi: false,
			updatedFrom: null,
			updatedTo: null,
			closedFrom: null,
			closedTo: null,
			fromDepartmentId: null,
			badge: null,
			false,
			ticketId: ticketId,
			false,
			parentTicketId: 0,
			false,
			false,
			false,
			datePeriod: null,
			updatedPeriod: null);

		return PartialView("~/Views/Tickets/_TicketRow.cshtml", model.Grid); //this is used for the ticket preview/push, so we don't need the outer wrapper
	}

	/// <summary>
	/// Each read renews the hiddenColumns cookie for twenty days, so it lasts as long as the user
	/// keeps using the list.
	/// </summary>
	private HashSet<string> GetHiddenColumns()
	{
		if (Request.Cookies.TryGetValue("hiddenColumns", out var hiddenColumns))
		{
			//renew the cookie
			Response.Cookies.Append("hiddenColumns", hiddenColumns, new CookieOptions { Expires = DateTimeOffset.UtcNow.AddDays(20) });

			return hiddenColumns.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
		}

		return new HashSet<string>();
	}

	public IActionResult GetCategoriesHtmlSelectForSearch(int[] categories)
	{
		return PartialView("_SearchCategoriesSelect", categories ?? Array.Empty<int>());
	}

	public async Task BulkAction(string actionName)
	{
		// A checked ID is kept only if it exists in this instance (deleted ones count only for
		// "undelete") and the user is a tech or subscribes to that ticket.
		var tickets = VariousUtils
			.GetCheckedIdsAfterPostback(Request, "cbDel")
			.Where(t => TicketUtils.TicketExists(t, CurrentInstanceID, actionName == "undelete") && (UserUtils.IsCurrentUserTech() == true || TicketSubscribers.IsUserSubscriber(t, UserUtils.CurrentUserID) == true)).ToList();
		await BulkAction(actionName, tickets);
	}

	private async Task BulkAction(string actionName, List<int> tickets)
	{
		var curUserId = UserUtils.CurrentUserID;
		var instanceId = CurrentInstanceID;
		var curUserInfo = UserUtils.CurrentUserInfo;
		var form = await Request.ReadFormAsync();

		//these actions are allowed even for non-techs (if it's a user managing his own tickets)
		if (actionName != "close" && actionName != "priority" && PrincipalExtensions.IsTech(User) == false)
		{
			return;
		}

		switch (actionName)
		{
			case "delete":
				{
					tickets.ForEachWithPause(
						ticketId => TicketUtils.DeleteTicketAsync(ticketId, false, false, deleterUserId: curUserId),
						100,
						instanceId);
					break;
				}
			case "undelete":
				{
					tickets.ForEachWithPause(
						ticketId => TicketUtils.RestoreDeletedTicket(ticketId, 2),
						100,
						instanceId);
					break;
				}

			case "spam":
				{
					tickets.ForEachWithPause(
						ticketId => TicketUtils.MarkAsSpamAsync(ticketId, curUserId),
						500,
						instanceId);
					break;
				}

			case "close":
				{
					tickets.ForEachWithPause(
						async ticketId =>
						{
							var t = TicketUtils.GetTicketInfoWithBody(ticketId);
							if (t == null) return;

							// The optional comment is added before closing, so it is part of the
							// ticket when the close is processed.
							if (string.IsNullOrWhiteSpace(form["comment"]) == false)
							{
								await TicketComments.AddCommentToTicketAsync(
									t,
									fromUserId: curUserId,
									comment: form["comment"],
									isSystem: false,
									attachments: null,
									forTechsOnly: false,
									recipientIds: null,
									suppressNotification: false,
									suppressLastUpdatedWrite: false);
							}

							await TicketUtils.CloseIssue(ticketId, curUserInfo, form["closeSilently"] == "1", false, null, false, false, t);
						},
						1000,
						instanceId).ConfigureAwait(false);
					break;
				}
			case "reply":
				{
					// An empty reply stops the whole action, so no ticket gets a blank comment.
					if (string.IsNullOrWhiteSpace(form["reply"])) return;

					tickets.ForEachWithPause(
						ticketId => TicketComments.AddCommentToTicketAsync(
							ticketId,
							fromUserId: curUserId,
							comment: form["reply"],
							isSystem: false,
							attachments: null,
							forTechsOnly: false,
							recipientIds: null,
							suppressNotification: false,
							suppressLastUpdatedWrite: false),
						1000,
						instanceId);

					break;
				}

			case "link":
				{
					TicketUtils.LinkTickets(tickets);
					break;
				}
			case "merge":
				{
					await TicketUtils.MergeTickets(tickets, UserUtils.CurrentUserID, instanceId);
					break;
				}

			case "assign":
				{
					// A missing or non-numeric value skips the action; this pattern repeats for
					// category, priority and status.
					if (int.TryParse(form["selTechId"], out var assignUserId) == false) //need this check!
						break;

					tickets.ForEachWithPause(
						ticketId => TicketUtils.AssignTicketToUser(ticketId, assignUserId, curUserId),
						1000,
						instanceId);

					break;
				}

			case "priority":
				{
					if (int.TryParse(form["ddlPriority"], out var priority) == false) //need this check!
						break;

					tickets.ForEachWithPause(
						ticketId => TicketUtils.ChangeTicketPriority(ticketId, curUserId, priority),
						500,
						instanceId);

					break;
				}
			case "takeover":
				{
					tickets.ForEachWithPause(
						ticketId => TicketUtils.TakeoverTicket(ticketId, curUserInfo, instanceId),
						500,
						instanceId);

					break;
				}

			case "category":
				{
					if (int.TryParse(form["selCategory"], out var catId) == false) //need this check!
						break;

					tickets.ForEachWithPause(
						ticketId => TicketUtils.ChangeTicketCategory(ticketId, catId, curUserId, false),
						500,
						instanceId);

					break;
				}

			case "duedate":
				{
					// An empty value is accepted and leaves newDate at default, which becomes null
					// below and clears the due date; a non-empty value that does not parse stops
					// the action.
					if (DateTime.TryParse(form["dueDate"], out var newDate) == false && string.IsNullOrEmpty(form["dueDate"]) == false) return; //not a valid date

					DateTime? due = newDate == default ? null : newDate;

					tickets.ForEachWithPause(
						ticketId => TicketUtils.ChangeTicketDueDate(ticketId, curUserId, due, instanceId),
						500,
						instanceId);

					break;
				}

			case "tagadd":
				{
					// With no tag text there is nothing to add or remove, so the action is
					// skipped.
					if (string.IsNullOrEmpty(form["Tags"])) break;

					var tagList = TagUtils.GetTagsFromTagString(form["Tags"], CurrentInstanceID);

					tickets.ForEachWithPause(
						ticketId => TagUtils.MultitagTicket(tagList, instanceId, ticketId, false),
						500,
						instanceId);

					break;
				}

			case "tagremove":
				{
					if (string.IsNullOrEmpty(form["Tags"])) break;
					var tagList = TagUtils.GetTagsFromTagString(form["Tags"], CurrentInstanceID);

					tickets.ForEachWithPause(
						ticketId =>
						{
							foreach (var tag in tagList)
							{
								TagUtils.UnTagTicket(ticketId, tag.TagID);
							}
						},
							500,
							instanceId);

					break;
				}

			case "customstatus":
				{
					if (int.TryParse(form["selCustomStatusId"], out var statusId))
					{
						tickets.ForEachWithPause(
							ticketId => TicketUtils.ChangeStatus(ticketId, statusId, curUserId),
							500,
							instanceId);
					}

					break;
				}

		}
	}




	public async Task<IActionResult> Search(
		string q,

		DateTime? dateFrom,
		DateTime? dateTo,

		int? fromUserId,
		int? fromCompanyId,
		int? assignedToUserId,
		int[] statusId,

		int[] catSelect,

		int? ticketId,
		bool resultsInCSV = false, //whether to return the results in CSV

		string tagString = null,
		int? numberOfEntries = null,
		int? priorityId = null,

		bool showLastComments = false,
		bool searchInComments = true,
		bool searchInAttachments = false,

		string fromUserId_txt = null,
		bool isAdvancedSearch = false,

		string negativeTagString = null,
		DateTime? dueDateFrom = null,
		DateTime? dueDateTo = null,

		string location = null,
		int? departmentId = null,
		string btnSearch = null,
		bool hasAttachments = false,
		bool wasReopened = false,

		string fromCompanyId_txt = null,

		DateTime? closeDateFrom = null,
		DateTime? closeDateTo = null
		)
	{
		var model = new TicketSearchModel(CurrentInstanceID)
		{
			IsAdvancedSearch = isAdvancedSearch
		};

		var customFieldValues = CustomFields.ReadCustomFieldsFromPostBack(this, false, CustomFieldUsageType.Ticket, model.Grid.CustomFields);

		// A purely numeric query opens that ticket directly, or its merge target, unless the
		// search button was pressed, which forces a text search.
		if (int.TryParse(q, out var qTicketId) && btnSearch == null)
		{
			//if it's a naked number, just open the ticket (make sure it is exists in this instance)
			if (TicketUtils.TicketExists(qTicketId, CurrentInstanceID))
				return Redirect("~/Ticket/" + qTicketId);

			//if it's a merged ticket...
			var mergedId = TicketUtils.FindMergedTicketId(qTicketId, CurrentInstanceID);
			if (mergedId != qTicketId)
				return RedirectPermanent("~/Ticket/" + mergedId);
		}

		//don't search if the search-criteria is too small (otherwise the search is going to take hours)
		if (string.IsNullOrWhiteSpace(q) || q.Length < 3)
		{
			//if not other params were provided - do not search at all
			//use the "advanced search if you're trying to dump the whole table...
			if (dateFrom.HasValue == false &&
					dateTo.HasValue == false &&
					fromUserId.HasValue == false &&
					fromCompanyId.HasValue == false &&
					assignedToUserId.HasValue == false &&
					statusId.IsNullOrEmpty() &&
					ticketId.HasValue == false &&
					catSelect.IsNullOrEmpty() &&

					dueDateFrom.HasValue == false &&

					dueDateTo.HasValue == false &&
					string.IsNullOrWhiteSpace(location) &&
					departmentId.HasValue == false &&

					closeDateFrom.HasValue == false &&
					closeDateTo.HasValue == false &&
					string.IsNullOrWhiteSpace(tagString) &&
					priorityId.HasValue == false &&
					string.IsNullOrWhiteSpace(fromUserId_txt) &&
					customFieldValues.Count == 0 &&
					string.IsNullOrWhiteSpace(negativeTagString) &&
					string.IsNullOrWhiteSpace(fromCompanyId_txt))
			{
				model.SearchInComments = true;
				return View(model);
			}
		}


		model.SearchQuery = q;
		model.DateFrom = dateFrom;
		model.DateTo = dateTo;
		model.FromUserId = fromUserId;
		model.FromCompanyId = fromCompanyId;
		// The typed sender name is used only when no sender ID was picked; the same rule applies
		// to the company below.
		model.FromUserName = (fromUserId.HasValue == false && string.IsNullOrWhiteSpace(fromUserId_txt) == false ? fromUserId_txt : null);
		model.FromCompanyName = (fromCompanyId.HasValue == false && string.IsNullOrWhiteSpace(fromCompanyId_txt) == false ? fromCompanyId_txt : null);
		model.StatusId = statusId;
		model.AssignedToUserId = assignedToUserId;
		model.Categories = catSelect == null ? new List<int>() : catSelect.ToList();
		model.IsAdvancedSearch = isAdvancedSearch;
		model.Tags = tagString;
		model.PriorityId = priorityId;
		model.SearchInComments = searchInComments;
		model.SearchInAttachments = searchInAttachments;
		model.TicketId = ticketId;
		model.CustomFieldValues = customFieldValues;
		model.NegativeTags = negativeTagString;
		model.DepartmentId = departmentId;
		model.DueDateFrom = dueDateFrom;
		model.DueDateTo = dueDateTo;
		model.CloseDateFrom = closeDateFrom;
		model.CloseDateTo = closeDateTo;
		model.Location = location;
		model.Grid.ShowLastComments = showLastComments;
		model.Grid.NumberOfCommentsToShow = numberOfEntries.GetValueOrDefault();
		model.HasAttachments = hasAttachments;
		model.WasReopened = wasReopened;

		await model.FindTickets();

		if (resultsInCSV == false) return View(model);

		// Anything already written to the response is cleared so the file holds only the CSV.
		Response.Clear();
		Response.ContentType = "text/csv";

		var csv = new CsvExport(",", first_line_column_names: true);
		foreach (var t in model.Grid.Tickets)
		{
			csv.AddRow();
			csv["Ticket ID"] = t.IssueID;
			csv["Subject"] = t.Subject;

			object fromName = t.FirstName + " " + t.LastName;
			csv["From"] = fromName;

			csv["From username"] = t.UserName;
			csv["Company"] = t.CompanyName;
			csv["Ticket date"] = t.IssueDate as DateTime?;
			csv["Last updated"] = t.LastUpdated as DateTime?;
			csv["Priority"] = HdSettingsService.GetPriorityDescription(Convert.ToInt32(t.Priority));
			csv["Status"] = t.Status;
			csv["Category"] = t.Category;

			object techName = t.TechFirstName + " " + t.TechLastName;
			csv["Tech"] = techName;
			csv["Tech username"] = t.Technician;
		}

		return File(csv.ExportToBytes(), "text/csv", "search.csv");
	}

	[HttpPost]
	[AllowAnonymous]
	public IActionResult RefreshNewTicketCustomFields(int categoryId)
			=> PartialView("_NewTicketFields", categoryId);

	[HttpPost]
	[AllowAnonymous]
	public IActionResult RefreshNewTicketCatNotes(int categoryId)
	{
		using var conn = DBUtils.GetNewOpenConnection();
		var notes = conn.ExecuteScalar<string>("SELECT Notes FROM hdCategories WHERE CategoryID=@categoryId AND InstanceID=@InstanceID", new { categoryId, InstanceID = CurrentInstanceID });
		return Content(notes, "text/html");
	}

	[HttpGet, AllowAnonymous]
	public IActionResult New(int categoryId = 0, string subject = null, string body = null, int? OnBehalfUserID = null,
		string email = null,
		int? fromCommentId = null,
		string ReferrerUrl = null,
		int? fromIdeaId = null,
		int? parentTicketId = null,
		int? linkedTicketId = null,
		int priority = 0)
	{
		//if we're using windows authentication, but the user is NOT authenticated, check if we can authenticate him
		if (ADUtils.IsWindowsAuthentication() == true && User.Identity.IsAuthenticated == false)
		{
			return new StatusCodeResult(401);
		}

		if (HdSettings.AllowGuestSubmission == false && UserUtils.CurrentUserID == 0 && ADUtils.IsWindowsAuthentication() == false)
		{
			return Redirect("~/User/Login", new Params
			{
				{ "ReturnUrl", Url.Content("~/Tickets/New") + Request.QueryString },
				{ "fromNewTicket", true }
			});
		}

		var model = new NewTicketModel()
		{
			CategoryID = categoryId,
			Subject = subject,
			Body = body,
			OnBehalf = OnBehalfUserID.HasValue,
			OnBehalfUserId = OnBehalfUserID,
			ReferrerUrl = ReferrerUrl,
			ParentTicketId = parentTicketId,
			LinkedTicketId = linkedTicketId,
			FromCommentId = fromCommentId,
			PriorityID = priority
		};

		if (email != null && HdSettings.AllowGuestSubmission == true && UserUtils.CurrentUserID == 0)
		{
			model.YourEmail = email;
		}

		//A tech is creating a new ticket, FromCommentId is not NULL
		if (UserUtils.IsCurrentUserTech() && fromCommentId.HasValue && fromCommentId.Value != 0)
		{
			var comment = TicketComment.GetCommentById(fromCommentId.Value);
			model.OnBehalf = true;
			model.OnBehalfUserId = comment.UserID;
			model.Body = comment.Body;
		}

		if (UserUtils.IsCurrentUserTech() && fromIdeaId.HasValue && fromIdeaId.Value != 0)
		{
			var comment = Ideas.GetIdeaInfoWithBody(fromIdeaId.Value);
			model.OnBehalfUserId = comment.UserID;
			model.OnBehalf = true;
			model.Body = comment.Body;
			model.Subject = comment.Subject;
		}

		return View(model);
	}

	[AllowAnonymous]
	public IActionResult NewWidget(string ReferrerUrl = null, int categoryId = 0) => Redirect("~/Widget/NewWidget", new Params() {
		{ "ReferrerUrl", ReferrerUrl },
		{ "categoryId", categoryId }
	});

	[HttpPost, AllowAnonymous]
	[RateLimit(LimitTimes = 5, PeriodSeconds = 20)] //to prevent abuse
	public async Task<IActionResult> New(NewTicketModel model, bool? kliknul = null)
	{
		//try to read the formdata thoroughly
		if (Request.HasFormContentType)
		{
			await Request.ReadFormAsync();
		}
		else
		{
			//this might be a classic POST flat-save spam
			if (Instance.IsMultiInstanceApp && User.UserID == 0)
			{
				WAF.MarkRequestAsMalicious(Request, "Non-form content type on new-ticket form from anonymous user");
			}
		}

		// The email field is visible only to bots, so a filled value from an anonymous user is
		// treated as spam and gets a fake success or a blank form.
		if (string.IsNullOrWhiteSpace(WebHelpers.Form(Request, "email")) == false && User.Identity.IsAuthenticated == false)
		{
			//this is for the spam-bots, they populate email field which only visible for them
			if (model.LightWidget == true)
			{
				return Redirect("~/Tickets/Thanks");
			}

			return View(new NewTicketModel());
		}

		// An explicit false for kliknul is sent only by automated posts and gets the thank-you
		// page without creating a ticket.
		if (kliknul == false)
		{
			return Redirect("~/Tickets/Thanks");
		}

		if (Instance.IsMultiInstanceApp)
		{
			//always check for logged-in users (if they have multiple tickets) and even check for regular users of trial-sites
			if (UserUtils.CurrentUserID == 0 || Instance.IsTrial(CurrentInstanceID) && User.IsAdmin() && FreeEmailList.IsFreeEmail(User.GetUserInfo().Email))
			{
				//for lightwidget - can't check here (it's AJAX), we'll check it later
				if (model.LightWidget == false && await LoginUtils.VerifyRecaptcha(Request) == false)
				{
					return Empty;
				}
			}
		}

		if (ADUtils.IsWindowsAuthentication() == true && User.Identity.IsAuthenticated == false && model.LightWidget == false)
		{
			//it's windows authentication, but the user isn't authenticated, so ask him nicely!
			return new StatusCodeResult(401);
		}

		if (HdSettings.AllowGuestSubmission == true && UserUtils.CurrentUserID == 0 && UserUtils.IsUserRegistrationBanned(model.YourEmail) == true)
		{
			return Empty;
		}

		if (HdSettings.AllowGuestSubmission == false && UserUtils.CurrentUserID == 0 && ADUtils.IsWindowsAuthentication() == false)
		{
			return Redirect("~/User/Login?ReturnUrl=" + Uri.EscapeDataString(Url.Content("~/Tickets/New")));
		}


		if (PrincipalExtensions.IsTech(User) == false)
		{
			//this is to protect against users who create tickets and change fields after the fact like posting as a different user or putting themselves into another company

			//доп.защита - если кто-то пытается через AJAX вешать тикет на техника
			if (model.AssigneeID.HasValue)
			{
				WAF.MarkRequestAsMalicious(Request, "non-tech posting tech fields");
				return Empty;
			}
		}

		if (ModelState.IsValid)
		{
			// A category of -1 means none was chosen.
			if (model.CategoryID == -1)
			{
				ModelState.AddModelError("", LangStrings.Please_specify_a_category);
				return View(model);
			}

			if (UserUtils.CurrentUserID == 0 && string.IsNullOrEmpty(model.YourEmail))
			{
				ModelState.AddModelError("YourEmail", LangStrings.Please_specify_email);
				return View(model);
			}

			if (Instance.IsMultiInstanceApp && model.OnBehalf == true && HdSettings.EmailTemplates.NewIssueConfirmationBody.Contains("://unbouncepages.com"))
			{
				//security for unbouncepages spams
				WAF.MarkRequestAsMalicious(Request, "unbouncepages spamer");
				return Empty;
			}

			//if the tech has chosen to create a new ticket "on behalf",
			//then he can follow along on replies (so we set the creator/user as TechRep and TechNotify)
			if (model.OnBehalf)
			{
				if (!model.OnBehalfUserId.HasValue && UserUtils.IsCurrentUserTech() == false)
				{
					ModelState.AddModelError("OnBehalf", "Please select an existing user");
					return View(model);
				}
			}

			//is this a widget thing (to determine the ticket source properly)
			if (string.IsNullOrEmpty(Request.Query["SimpleMaster"]) == false)
			{
				//NOTE: we could look for the Request.UrlReferrer, but thats null if this form was rendered by an IFRAME (old version of the scripts).
				model.Origin = TicketOrigin.Widget;
			}

			//create the ticket
			var issueId = await model.CreateTicket(this);

			if (model.OnBehalf == false)
			{
				UpdateLastSeenDate(model.issueUserID, Request.GetUserIpAddress(true), "", Request.Headers.UserAgent);
			}

			//Widget thing - simple return
			if (string.IsNullOrEmpty(Request.Query["SimpleMaster"]) == false)
			{
				return Redirect("~/Tickets/Thanks?SimpleMaster=1");
			}

			//if this is a 'guest', don't show him the issue
			if (UserUtils.CurrentUserID == 0 || model.LightWidget)
			{
				//a "lightwidget" always shows "chat-like" ajax page right from the form
				if (model.LightWidget == true && issueId != 0)
				{
					// The new token is tied to this ticket so the widget chat can receive live
					// updates for it.
					var signalrToken = CryptoUtils.GetUID();
					APIController.SaveSignalrAccess(signalrToken, issueId);

					return this.RedirectToAction("WidgetChat", "Widget", new { ticketId = issueId, widgetClientId = signalrToken });
				}

				return Redirect("~/Tickets/Thanks");
			}

			//if the tech has chosen to create a new ticket "on behalf",
			//then it makes no sence to show him the ticket itself - he shold be shown the "ThankYou" page
			if (model.OnBehalf == true && CheckTicketViewPermissionsForCurrentUserId(issueId) == false)
			{
				return Redirect("~/Tickets/Thanks");
			}

			if (model.Repeat == true)
			{
				return this.RedirectToAction("Schedule", "Ticket", new { id = issueId });
			}
			return Redirect("~/Ticket/" + issueId);
		}


		return View(model);
	}

	[AllowAnonymous]
	public IActionResult Thanks()
	{
		return View();
	}


	[AllowAnonymous]
	public async Task<IActionResult> GetSimilarFromKB(string subj, string body = null, int ticketId = -1)
	{
		if (HdSettings.DisableKB == true || Startup.IsAppStartingOrShuttingDown())
		{
			return Json(Array.Empty<object>());
		}

		// A ticketId of -1 means a new ticket, so matches are computed from the URL-escaped
		// subject and body; any other ID uses the cached suggestions for that ticket.
		if (ticketId == -1)
		{
			body = Uri.UnescapeDataString(body ?? "");

			var res = await KBUtils.GetSimilarFromKB(Uri.UnescapeDataString(subj ?? ""), body, CurrentInstanceID, UserUtils.CurrentUserID, UserUtils.IsCurrentUserTech());
			return Json(res);
		}

		return Json(KBUtils.GetSimilarFromKBCache(ticketId, UserUtils.CurrentUserID, UserUtils.IsCurrentUserTech(), CurrentInstanceID));
	}

	[TechsOnly]
	public IActionResult GetViewingTechsForAllTickets()
	{
		var techs = ViewingTechs.GetViewingTechsForAllTickets(CurrentInstanceID);
		return Json(techs);
	}
}
