/*
 * Builds the ticket grid for one help desk instance. The constructor normalises the filter
 * arguments, loads the custom field columns and the category and section maps, then calls
 * GetTicketsList. GetTicketsList builds a parameterised SQL query and fills Grid.Tickets, the
 * per-category counts and the tag list. CountTicketsInCategoriesAndAssignCategoryNames copies
 * those counts into Categories and Sections, labels each row and prunes empty entries, and
 * UpdateStatsFromGrid stores sidebar totals for unfiltered lists. Two WHERE clauses are built side
 * by side: one for the joined grid query, and one over hdIssues alone that is reused for id-only
 * results, category counts and tags. The calls must keep this order, because each step reads state
 * the one before it set.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using HelpDesk.Resources;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace HelpDesk.Models {
	/// <summary>
	/// All work happens in the constructor. Once it returns, the properties hold the applied
	/// filters, the loaded rows and the counts, and only DueDateFilter can still be set from
	/// outside.
	/// </summary>
	public class TicketsModel {
		/// <summary>
		/// Together with the custom field count, this is the upper bound for a valid sort ordinal;
		/// GetTicketsList resets any larger absolute OrderByColumn to -17.
		/// </summary>
		public const int COLUMN_COUNT = 31; //columns in the grid itself, without customfields
		/// <summary>
		/// Default page size; the constructor caps any requested limit at 2000.
		/// </summary>
		public const int MAX_TICKETS = 50;

		/// <summary>
		/// Keyed by CategoryID and seeded from Grid.AllCategories. Later each entry gets its ticket
		/// count, and zero-count entries outside the category filter are removed.
		/// </summary>
		public Dictionary<int, CategoryTicketCount> Categories { get; private set; } = new Dictionary<int, CategoryTicketCount>();
		/// <summary>
		/// One entry per section that owns at least one category; its TicketCount is the sum of its
		/// categories' counts.
		/// </summary>
		public Dictionary<int, TicketSection> Sections { get; private set; } = new Dictionary<int, TicketSection>();
		public IEnumerable<Tag> Tags { get; private set; } = Enumerable.Empty<Tag>();

		public int? FromUserId { get; private set; }
		public int? FromCompanyId { get; private set; }
		public int[] HandledByUserId { get; private set; }
		public int[] CategoryId { get; private set; }
		public int? SectionId { get; private set; }
		public int[] StatusId { get; private set; }
		public bool SubscribedOnly { get; private set; }

		public ListMode ListMode { get; private set; }

		public int[] TicketsByTagId { get; private set; }

		public ReportPeriod? DatePeriod { get; private set; }
		public ReportPeriod? UpdatedPeriod { get; private set; }

		public DateTime? DateFrom { get; private set; }
		public DateTime? DateTo { get; private set; }
		public int[] PriorityId { get; private set; }
		/// <summary>
		/// A number of days added to the database server's current time; only tickets whose DueDate
		/// falls before that moment pass.
		/// </summary>
		public int? DueDateFilter { get; set; }
		/// <summary>
		/// True when the page came back full, so more rows may follow at the next offset.
		/// </summary>
		public bool ShowMoreButton { get; private set; }

		public TicketGridModel Grid { get; private set; }

		/// <summary>
		/// Sum of the per-category counts. It stays 0 when those counts are not gathered, as for
		/// API calls or id-only results.
		/// </summary>
		public int TicketCount { get; private set; }
		/// <summary>
		/// Count for the selected categories, or for the selected section, or TicketCount when
		/// neither is set.
		/// </summary>
		public int TicketCountWithCatFilter { get; private set; }
		/// <summary>
		/// Counted only over the rows actually loaded, so with a full page it can be below the real
		/// total.
		/// </summary>
		public int NewTicketsCount { get; private set; }
		public int Limit { get; private set; }


		public DateTime? UpdatedFrom { get; private set; }
		public DateTime? UpdatedTo { get; private set; }

		public DateTime? ClosedFrom { get; private set; }
		public DateTime? ClosedTo { get; private set; }

		public int? FromDepartmentId { get; private set; }

		public string Badge { get; private set; }

		/// <summary>
		/// None loads no custom field columns; VisibleInGrid and All differ only in the visibility
		/// flag passed to CustomFields.GetCustomFields.
		/// </summary>
		public enum CF { None, VisibleInGrid, All }

		public int InstanceID { get; private set; }
		/// <summary>
		/// When true, the category counts, tags, sidebar stats and subticket lookup are all
		/// skipped.
		/// </summary>
		private bool _calledFromApi;

		private int _ticketId;
		private int _parentTicketId;


		/// <summary>
		/// Pairs of ticket count and CategoryID, filled by GetTicketsList and consumed by
		/// TicketCount and the category bookkeeping.
		/// </summary>
		private IEnumerable<(int count, int categoryId)> _categoriesCounts = Enumerable.Empty<(int, int)>();

		/// <summary>
		/// Number of rows already shown; it is used as the SQL offset for the next page.
		/// </summary>
		private int _shownRows;

		private bool? _isModelFiltered;
		/// <summary>
		/// Computed once and cached, so later changes to DueDateFilter are not reflected. Category,
		/// section, tag and list-mode choices do not count as filters here.
		/// </summary>
		public bool IsModelFiltered() {
			if (!_isModelFiltered.HasValue) {
				_isModelFiltered = DateFrom.HasValue
					|| DateTo.HasValue
					|| FromUserId.HasValue
					|| FromCompanyId.HasValue
					|| (StatusId != null && StatusId.Length > 0)
					|| (HandledByUserId != null && HandledByUserId.Length > 0)
					|| DueDateFilter.HasValue
					|| SubscribedOnly
					|| PriorityId != null && PriorityId.Length > 0
					|| UpdatedFrom != null
					|| UpdatedTo != null
					|| ClosedFrom != null
					|| ClosedTo != null
					|| FromDepartmentId != null
					|| Badge != null
					|| DatePeriod != null
					|| UpdatedPeriod != null;
			}

			return _isModelFiltered.Value;
		}

		/// <summary>
		/// Only the leading parameters are required. Everything happens during construction,
		/// including the database queries, so building the model is what loads the tickets.
		/// </summary>
		public TicketsModel(int instanceId,
			ListMode listMode,
			int[] categoryId,
			int? sectionId,
			int[] statusId,
			int? fromUserId,
			int? fromCompanyId,
			int[] handledByUserId,
			int[] tagId,
			DateTime? dateFrom,
			DateTime? dateTo,
			int? orderByColumn = null,
			int shownRows = 0,
			HashSet<string> hiddenColumns = null,
			CF customFields = CF.VisibleInGrid,
			int? dueDateFilter = null,
			bool subscribedOnly = false,
			int limit = TicketsModel.MAX_TICKETS,
			int[] priorityId = null,
			bool calledFromApi = false,
			DateTime? updatedFrom = null,
			DateTime? updatedTo = null,
			DateTime? closedFrom = null,
			DateTime? closedTo = null,
			int? fromDepartmentId = null,
			string badge = null,
			bool returnTicketIdsOnly = false,
			int ticketId = 0,
			bool skipSubscribersCheck = false,
			int parentTicketId = 0,
			bool skipLastUpdatedUserInfo = false,
			bool skipTechInfo = false,
			bool skipCompanyInfo = false,
			ReportPeriod? datePeriod = null,
			ReportPeriod? updatedPeriod = null) {
			// A missing or zero sort column falls back to -17, which means descending by column
			// ordinal 17 (see AppendOrderBy).
			if (orderByColumn is null or 0) {
				orderByColumn = -17;
			}

			// In these modes, sorting on column 11 in either direction is replaced by the default
			// -17.
			if (listMode == ListMode.Unassigned || (listMode == ListMode.AssignedToUser && !Settings.Get(instanceId).EnableMultiAsssign) ||
				(handledByUserId != null && handledByUserId.Length == 1)) {
				if (Math.Abs(orderByColumn.Value) == 11) {
					orderByColumn = -17;
				}
			}

			// When the list is limited to one submitter, sorting on column 10 is likewise replaced
			// by the default.
			if (fromUserId.HasValue) {
				if (Math.Abs(orderByColumn.Value) == 10) {
					orderByColumn = -17;
				}
			}

			InstanceID = instanceId;
			this.ListMode = listMode;
			// Duplicate category and tag ids are removed, and null becomes an empty array, so
			// later code can test Length without null checks.
			CategoryId = categoryId?.Distinct().ToArray() ?? Array.Empty<int>();
			SectionId = sectionId;
			StatusId = statusId;

			FromCompanyId = fromCompanyId;
			FromUserId = fromUserId;
			HandledByUserId = handledByUserId;
			TicketsByTagId = tagId?.Distinct().ToArray() ?? Array.Empty<int>();

			DatePeriod = datePeriod;
			DateFrom = dateFrom;
			// The upper date bounds are pushed to 23:59 of the same day. For example, a value at
			// 14:30 becomes 23:59 of that day, so tickets from that whole day are included.
			DateTo = dateTo == null ? null : (DateTime?)((DateTime)dateTo).Date.AddHours(23).AddMinutes(59);
			DueDateFilter = dueDateFilter;
			SubscribedOnly = subscribedOnly;
			// For example, a request for 5000 rows becomes 2000; smaller values pass unchanged.
			Limit = Math.Min(limit, 2000);
			PriorityId = priorityId;

			UpdatedPeriod = updatedPeriod;
			UpdatedFrom = updatedFrom;
			UpdatedTo = updatedTo == null ? null : (DateTime?)((DateTime)updatedTo).Date.AddHours(23).AddMinutes(59);

			ClosedFrom = closedFrom;
			ClosedTo = closedTo == null ? null : (DateTime?)((DateTime)closedTo).Date.AddHours(23).AddMinutes(59);

			_shownRows = shownRows;
			_calledFromApi = calledFromApi;

			FromDepartmentId = fromDepartmentId;
			Badge = badge;

			_ticketId = ticketId;
			_parentTicketId = parentTicketId;

			// Asking for one ticket or for a parent's subtickets takes the API path, which skips
			// counts, tags, stats and the child lookup.
			if (_ticketId != 0 || _parentTicketId != 0) {
				_calledFromApi = true;
			}

			Grid = new TicketGridModel(instanceId) {
				AllowSorting = true,
				HiddenColumns = hiddenColumns,
				OrderByColumn = orderByColumn.Value
			};

			// The access level comes from the current user's role. A category id is passed only
			// when exactly one category is filtered, and 0 otherwise.
			Grid.CustomFields = customFields == CF.None ? Enumerable.Empty<CustomFieldInfo>().ToList() : CustomFields.GetCustomFields(InstanceID,
				UserUtils.IsCurrentUserAdmin() ? AccessType.Admin :
					UserUtils.IsCurrentUserTech() ? AccessType.Tech : AccessType.Customer,
				customFields == CF.VisibleInGrid, CategoryId.Length == 1 ? CategoryId[0] : 0,
				HelpDesk.BusinessLayer.CustomFieldUsageType.TicketGrid, null, sectionId);

			// At most 30 custom field columns are kept; later ones are dropped.
			if (Grid.CustomFields.Count > 30) {
				Grid.CustomFields = Grid.CustomFields.Take(30).ToList();
			}

			// Wraps every category in a counter keyed by CategoryID. ToDictionary would throw if
			// AllCategories held a duplicate id.
			Categories = Grid.AllCategories.Select(cat => new CategoryTicketCount() {
				Category = cat
			}).ToDictionary(cat => cat.CategoryID);

			// Grouping by SectionID and taking the first category of each group gives one
			// TicketSection per section, so the dictionary keys stay unique.
			Sections = Categories.Values
				.Where(c => c.SectionID.HasValue)
				.GroupBy(c => c.SectionID)
				.Select(x => x.First()).Select(c => new TicketSection() {
					Name = c.Section,
					SectionID = (int)c.SectionID
				})
				.Distinct()
				.ToDictionary(s => s.SectionID);

			// Fills Grid.Tickets, _categoriesCounts, Tags and TicketCount; every step below
			// depends on them.
			GetTicketsList(returnTicketIdsOnly, skipSubscribersCheck, skipLastUpdatedUserInfo, skipTechInfo, skipCompanyInfo);

			//now get ticket counts per category
			if (!returnTicketIdsOnly) {
				// Skipped for id-only results, because those rows have no category or status
				// columns to label.
				CountTicketsInCategoriesAndAssignCategoryNames();
			}

			// Sidebar stats are stored only for a plain, unfiltered list, so a narrowed list never
			// overwrites the badge totals.
			if (!IsModelFiltered() && !_calledFromApi && CategoryId.Length == 0 && TicketsByTagId.Length == 0) {
				UpdateStatsFromGrid();
			}

			// A full page (for example 50 rows with Limit 50) shows the button, even when no more
			// rows exist.
			ShowMoreButton = Grid.Tickets.Count >= Limit;

			if (!_calledFromApi) {
				// Only the first 200 rows are checked for subtickets; rows beyond that keep
				// HasChildren false from the query.
				var topTicketIDs = Grid.Tickets.Select(t => (int)t.IssueID).Take(LIMIT_TAKE).ToList();
				using (var cn = DBUtils.GetNewOpenConnection()) {
					var parentIds = cn.Query<int>("SELECT ParentID FROM hdSubIssues WHERE ParentID IN @ticketIds",
						new Params() { { "ticketIds", topTicketIDs } });

					// Each loaded row is flagged when its IssueID appears as a ParentID in
					// hdSubIssues.
					Grid.Tickets.ForEach(t => t.HasChildren = parentIds.Contains((int)t.IssueID));
				}
			}
		}

		/// <summary>
		/// for agent to show that how many tickets are left to act on, we only update stats when a generic non-filtered list is used
		/// we don't want  to have some freaky number of tickets shown in the sidebar badge
		/// </summary>
		private void UpdateStatsFromGrid() {
			int userID = UserUtils.CurrentUserID;

			// Only these five list modes have a per-user stat; any other mode stores nothing here.
			switch (ListMode) {
				case ListMode.AssignedToUser: {
					TicketStats.SetStatsForCurrUser(userID, InstanceID, UserStat.AssignedToMe, TicketCount);
					break;
				}
				case ListMode.SubmittedByUser: {
					TicketStats.SetStatsForCurrUser(userID, InstanceID, UserStat.SubmittedByMe, TicketCount);
					break;
				}
				case ListMode.Unanswered: {
					TicketStats.SetStatsForCurrUser(userID, InstanceID, UserStat.Unanswered, TicketCount);
					break;
				}
				case ListMode.Unassigned: {
					TicketStats.SetStatsForCurrUser(userID, InstanceID, UserStat.Unassigned, TicketCount);
					break;
				}
				case ListMode.Unclosed: {
					TicketStats.SetStatsForCurrUser(userID, InstanceID, UserStat.Unclosed, TicketCount);
					break;
				}
			}

			//for admins - dirty tickets on /List/New and totalCount on /List/ShowAll
			if (UserUtils.IsCurrentUserAdmin()) {
				if (ListMode is ListMode.New or ListMode.Unclosed or ListMode.ShowAll) {
					// NewTicketsCount covers only the loaded rows, so the global new-ticket stat
					// is stored only when the page was not full and every matching row was seen.
					if (Grid.Tickets.Count < Limit) {
						TicketStats.InstanceStats(InstanceID).Set(GlobalStat.NewTickets, NewTicketsCount);
					}
				}

				// TicketCount comes from the per-category counts, so here it is the unfiltered
				// total for the instance.
				if (ListMode == ListMode.ShowAll) {
					TicketStats.InstanceStats(InstanceID).Set(GlobalStat.TotalTicketsCount, TicketCount);
				}
			}
		}

		/// <summary>
		/// Returns the "assigned to" label with the assignee names joined by commas, or null when
		/// no assignee filter is set.
		/// </summary>
		public string GetFromHtmlString() {
			if (HandledByUserId != null && HandledByUserId.Length > 0) {
				return LangStrings.AssignedTo + " " + HandledByUserId.Select(u => UserUtils.GetUserNameById(u, true, InstanceID)).StringJoin(", ");
			}

			return null;
		}

		const int LIMIT_TAKE = 200; //how many tickets' top to retrieve when checking for subtickets

		/// <summary>
		/// Unfiltered ShowAll tag lists, cached per instance id with a five-minute span passed to
		/// GetOrAdd.
		/// </summary>
		private static FastCache<int, List<Tag>> _tagsByInstance = new FastCache<int, List<Tag>>(10000);

		/// <summary>
		/// Builds and runs the grid query. Filters go into `where` for the main query, which joins
		/// hdUsers, and into `where2`, which refers to hdIssues only and uses subqueries on UserID
		/// instead of joins. The category and section filters go only into `where` unless id-only
		/// results are requested, so counts drawn from `where2` cover every category.
		/// </summary>
		private void GetTicketsList(bool returnTicketIdsOnly, bool skipSubscriberCheck, bool skipLastUpdatedUserInfo, bool skipTechInfo, bool skipCompanyInfo) {
			var sqlParams = new Dictionary<string, object>();
			string CFjoin = "";
			string CFSelect = "";

			// Ids of the custom field columns; when any exist they are joined from
			// hdCustomFieldValues and pivoted into columns further down.
			IEnumerable<int> gridCF = Grid.CustomFields.Select(x => x.FieldID);

			if (gridCF.Any()) {
				CFSelect = ", hdCustomFieldValues.FieldID, hdCustomFieldValues.Value as CFValue ";

				CFjoin = " LEFT JOIN hdCustomFieldValues on hdCustomFieldValues.IssueID=hdIssues.IssueID AND FieldID in @GridCustomFields ";
				sqlParams.Add("GridCustomFields", gridCF.ToArray());
			}

			// SectionID and Category are selected as NULL placeholders and filled in memory later.
			// The skip flags drop a join and return an empty string in its place.
			var sql = new StringBuilder($@"SELECT hdIssues.IssueID, hdIssues.Priority, hdIssues.StatusID, hdIssues.IssueDate,
					hdIssues.Subject, hdStatus.Name AS Status, hdIssues.UpdatedByUser, hdIssues.UpdatedByPerformer, hdIssues.CategoryID,
					hdUsers.UserName, {(skipTechInfo ? "''" : "hdUsers_1.UserName")} as Technician, hdUsers.FirstName, hdUsers.LastName, DueDate, 
					{(skipTechInfo ? "''" : "hdUsers_1.FirstName")} as TechFirstName, {(skipTechInfo ? "''" : "hdUsers_1.LastName")} as TechLastName, hdIssues.LastUpdated, hdIssues.UpdatedForTechView,
					hdIssues.UserID, hdUsers.CompanyID, {(skipCompanyInfo ? "''" : "hdCompanies.Name")} AS CompanyName, hdIssues.AssignedToUserID, hdIssues.ResolvedDate, NULL as SectionID, NULL as Category, hdIssues.Origin, hdUsers.Email, CAST(0 as bit) AS HasChildren, hdStatus.Color as StatusColor,
					hdIssues.LastUpdatedByUserID, {(skipLastUpdatedUserInfo ? "''" : "hdUsers_2.UserName")} as LastUpdatedUsername

						 {CFSelect}

						 FROM hdIssues WITH(NOLOCK)
				INNER JOIN hdStatus ON hdIssues.StatusID = hdStatus.StatusID
				INNER JOIN hdUsers ON hdIssues.UserID = hdUsers.UserID
				{(skipCompanyInfo ? "" : "LEFT JOIN hdCompanies ON hdUsers.CompanyID=hdCompanies.CompanyID")}
				{(skipTechInfo ? "" : "LEFT JOIN hdUsers hdUsers_1 on hdIssues.AssignedToUserID=hdUsers_1.UserID")}
				{(skipLastUpdatedUserInfo ? "" : "LEFT JOIN hdUsers hdUsers_2 on hdIssues.LastUpdatedByUserID=hdUsers_2.UserID")} 
						 {CFjoin}");

			// Every clause is appended to both builders unless it is added with Append on only one
			// of them.
			var where = new StringBuilder(" WHERE hdIssues.InstanceID=@InstanceID ");
			var where2 = new StringBuilder(" WHERE hdIssues.InstanceID=@InstanceID ");

			// The Deleted list mode selects StatusID -1 only; every other mode selects StatusID
			// above -1.
			if (ListMode == ListMode.Deleted) {
				StringUtils.AddToBoth(" AND hdIssues.StatusID=-1 ", where, where2);
			} else {
				StringUtils.AddToBoth(" AND hdIssues.StatusID>-1 ", where, where2);
			}

			// The closing parenthesis is appended after the optional secondary-assignee branch, so
			// the OR stays inside this condition.
			if (ListMode == ListMode.AssignedToUser) {
				StringUtils.AddToBoth(" AND (hdIssues.AssignedToUserID=@UserID ", where, where2);

				if (Settings.Get(InstanceID).EnableMultiAsssign) {
					StringUtils.AddToBoth(" OR hdIssues.IssueID IN (SELECT IssueID FROM SecondaryAssignees WHERE UserID=@UserID) ", where, where2);
				}

				StringUtils.AddToBoth(")", where, where2);
			} else if (ListMode == ListMode.SubmittedByUser) {
				StringUtils.AddToBoth(" AND hdIssues.UserID=@UserID ", where, where2);
			} else {
				// Non-admins see everything when SeeEveryonesIssues is on. Otherwise an "AND("
				// group of OR branches is built below, and empty or trailing parts are trimmed
				// afterwards.
				if (SubscribedOnly) {
					StringUtils.AddToBoth(" AND hdIssues.IssueID IN (SELECT IssueID FROM hdIssueSubscribers WITH(NOLOCK) WHERE UserID=@UserID)", where, where2);
				} else if (!UserUtils.IsCurrentUserAdmin() && !Settings.Get(InstanceID).SeeEveryonesIssues) {
					var where_techConditionsAdded = false;
					var allCategoriesAllowed = false;

					StringUtils.AddToBoth(" AND(", where, where2);

					if (UserUtils.IsCurrentUserTech()) {
						var catIds = TicketCategories.GetAllowedCategoriesForCurrentTech();

						// When the tech's allowed list is exactly the single value 0, no category
						// branch is added here.
						if (!catIds.SequenceEqual(new int[] { 0 })) {
							//Get a list of all categories that the user is restricted to and add corresponding SQL parameters
							var allCats = Grid.AllCategories.Select(c => c.CategoryID).ToArray();

							// If the tech may use every category, no category branch is needed,
							// and allCategoriesAllowed also skips the subscriber, company and
							// department branches.
							if (!allCats.IsSubsetOf(catIds)) {
								// For example, with 10 categories and 8 allowed, 8 > 7, so the
								// query uses NOT IN over the 2 excluded ids instead of IN over the
								// 8 allowed ones.
								var useNotIn = catIds.Count > Grid.AllCategories.Count * 0.7; //if less than 30% are excluded - it's cheaper to do "not in" query

								//IN and IN (empty) work differently, +we need to have different SQL strings to be able to properly count #of tickets per category
								if (useNotIn) {
									where2.Append(" hdIssues.CategoryID NOT IN @categories OR ");
									sqlParams.Add("categories", allCats.Except(catIds)
										.ToArray());
								} else {
									where2.Append(" hdIssues.CategoryID IN @categories OR ");
									sqlParams.Add("categories", catIds);
								}

								// With no category filter, `where` gets the same category branch
								// as `where2`.
								if (CategoryId.Length == 0) {
									where.Append(useNotIn ? " hdIssues.CategoryID NOT IN @categories OR " : " hdIssues.CategoryID IN @categories OR ");
								} else {
									// When every requested category is allowed, the later
									// CategoryID IN filter is restriction enough, so `where` gets
									// no OR branches and its empty "AND()" is trimmed.
									if (CategoryId.IsSubsetOf(catIds)) {
										where_techConditionsAdded = true;
									} else {
										var intersect = CategoryId.Intersect(catIds);
										if (intersect.Any()) {
											//if there's an intersection - just do a regular "IN" query
											where.Append(useNotIn ? " hdIssues.CategoryID NOT IN @categories OR " : " hdIssues.CategoryID IN @categories OR ");
										}
									}
								}
							} else {
								allCategoriesAllowed = true;
							}
						}
					}

					// Customers always get the subscriber branch; techs get it unless
					// skipSubscriberCheck is set.
					if (!allCategoriesAllowed) {
						if (!UserUtils.IsCurrentUserTech() || !skipSubscriberCheck) {
							where2.Append(" hdIssues.IssueID IN (SELECT IssueID FROM hdIssueSubscribers WITH(NOLOCK) WHERE UserID=@UserID) OR ");
							if (!where_techConditionsAdded) {
								where.Append(" hdIssues.IssueID IN (SELECT IssueID FROM hdIssueSubscribers WITH(NOLOCK) WHERE UserID=@UserID) OR ");
							}
						}
						// The company branch is added only when the user has a CompanyId. `where`
						// uses the joined hdUsers row, while `where2` uses a subquery.
						if (Settings.Get(InstanceID).SameCompanyUserPermission || UserUtils.CurrentUserInfo.IsManagerOfCompany()) {
							var companyId = UserUtils.CurrentUserInfo.CompanyId;
							if (companyId != null) {
								if (!where_techConditionsAdded) {
									where.Append(" hdUsers.CompanyID=@CompanyID OR ");
								}

								where2.Append(" hdIssues.UserID IN (SELECT UserID FROM hdUsers WITH(FORCESEEK) WHERE InstanceID=@InstanceID AND CompanyID=@CompanyID) OR ");
								sqlParams.Add("@CompanyID", UserUtils.CurrentUserInfo.CompanyId);
							}
						}
						if (Settings.Get(InstanceID).SameDepartmentUserPermission || UserUtils.CurrentUserInfo.IsManagerOfDepartment()) {
							var departmentId = UserUtils.CurrentUserInfo.DepartmentID;
							if (departmentId != null) {
								if (!where_techConditionsAdded) {
									where.Append(" hdUsers.DepartmentID=@DepartmentID OR ");
								}

								where2.Append(
									" hdIssues.UserID IN (SELECT UserID FROM hdUsers WITH(FORCESEEK) WHERE InstanceID=@InstanceID AND DepartmentID=@DepartmentID) OR ");
								sqlParams.Add("@DepartmentID", UserUtils.CurrentUserInfo.DepartmentID);
							}
						}
					}

					// Drops the final " OR " so the group closes cleanly. For example, "AND( a OR
					// b OR " becomes "AND( a OR b".
					if (where.EndsWith("OR ")) {
						where.Length -= 3;
					}

					if (where2.EndsWith("OR ")) {
						where2.Length -= 3;
					}

					StringUtils.AddToBoth(")", where, where2);

					// When no branch was added, the whole empty "AND()" group is removed.
					if (where.EndsWith("AND()")) {
						where.Length -= 5;
					}

					if (where2.EndsWith("AND()")) {
						where2.Length -= 5;
					}
				}
			}

			// StatusID 3 is excluded in every mode except ShowAll.
			if (ListMode != ListMode.ShowAll) {
				StringUtils.AddToBoth(" AND hdIssues.StatusID<>3 ", where, where2);
			}

			// The current time for the due-date comparison comes from the instance's clock.
			if (ListMode == ListMode.New) {
				StringUtils.AddToBoth(
					" AND (hdIssues.UpdatedByUser=1 OR hdIssues.UpdatedForTechView=1 OR hdIssues.StatusID=1 OR hdIssues.DueDate < @nowdate) ",
					where, where2);
				sqlParams.Add("@nowdate", DateTimeUtils.GetCurrTime(InstanceID));
			}

			if (ListMode == ListMode.Unassigned) {
				StringUtils.AddToBoth(" AND (hdIssues.AssignedToUserID IS NULL) ", where, where2);
			}

			// Limits the result to a single ticket.
			if (_ticketId != 0) {
				StringUtils.AddToBoth(" AND hdIssues.IssueID=@IssueID ", where, where2);
				sqlParams.Add("@IssueID", _ticketId);
			}

			// Adds an IsSubTicket column by rewriting the SELECT, and keeps only children of the
			// given parent.
			if (_parentTicketId != 0) {
				sql = sql.Replace("FROM hdIssues", ", CAST(1 as bit) AS IsSubTicket FROM hdIssues");
				StringUtils.AddToBoth(" AND hdIssues.IssueID IN (SELECT ChildID FROM hdSubIssues WHERE ParentId=@ParentTicketID) ", where, where2);
				sqlParams.Add("@ParentTicketID", _parentTicketId);
			}

			if (FromUserId != null) {
				StringUtils.AddToBoth(" AND hdIssues.UserID=@FromUserId ", where, where2);
				sqlParams.Add("@FromUserId", FromUserId.Value);
			}

			if (FromCompanyId != null) {
				StringUtils.AddToBoth(" AND hdIssues.UserID IN (SELECT UserID FROM hdUsers WITH(NOLOCK, FORCESEEK) WHERE InstanceID=@InstanceID AND CompanyID=@FromCompanyID) ", where, where2);
				sqlParams.Add("@FromCompanyID", FromCompanyId.Value);
			}

			// When multi-assign is on, matching on a secondary assignee also counts, and the OR is
			// kept inside parentheses.
			if (HandledByUserId != null && HandledByUserId.Length > 0) {
				StringUtils.AddToBoth(" AND (hdIssues.AssignedToUserID IN @HandledByUserId ", where, where2);
				sqlParams.Add("@HandledByUserId", HandledByUserId);

				if (Settings.Get(InstanceID).EnableMultiAsssign) {
					StringUtils.AddToBoth(" OR hdIssues.IssueID IN (SELECT IssueID FROM SecondaryAssignees WHERE UserID IN @HandledByUserId)", where, where2);
				}

				StringUtils.AddToBoth(")", where, where2);
			}

			if (PriorityId != null && PriorityId.Length > 0) {
				StringUtils.AddToBoth($" AND hdIssues.Priority IN ({string.Join(",", PriorityId)}) ", where, where2);
			}

			if (StatusId != null && StatusId.Length > 0) {
				StringUtils.AddToBoth($"\r\n AND hdIssues.StatusID IN ({string.Join(",", StatusId)}) ", where, where2);
			}

			if (TicketsByTagId.Length > 0) {
				StringUtils.AddToBoth(" AND hdIssues.IssueID IN (SELECT IssueID FROM hdIssueTags WHERE TagID IN @TagID) ", where, where2);
				sqlParams.Add("@TagID", TicketsByTagId);
			}

			sqlParams.Add("@UserID", UserUtils.CurrentUserID);

			sqlParams.Add("@InstanceID", InstanceID);

			// A period other than None applies only its start as a lower bound; DateFrom and
			// DateTo are then ignored.
			if (DatePeriod is {} and not ReportPeriod.None) {
				var period = DateTimeUtils.GetDateRangeFromPeriod(DateTimeUtils.GetCurrTime(InstanceID), (ReportPeriod)DatePeriod);
				StringUtils.AddToBoth(" AND hdIssues.IssueDate > @DateFrom ", where, where2);
				sqlParams.Add("@DateFrom", period.From);
			} else {
				if (DateFrom != null) {
					StringUtils.AddToBoth(" AND hdIssues.IssueDate > @DateFrom ", where, where2);
					sqlParams.Add("@DateFrom", DateFrom);
				}
				if (DateTo != null) {
					StringUtils.AddToBoth(" AND hdIssues.IssueDate < @DateTo ", where, where2);
					sqlParams.Add("@DateTo", DateTo);
				}
			}

			// Measured from the database server's getdate(), not from the instance clock used for
			// the New list.
			if (DueDateFilter != null) {
				StringUtils.AddToBoth(" AND hdIssues.DueDate < DATEADD(day, @dueDateFilter, getdate()) ", where, where2);
				sqlParams.Add("@dueDateFilter", DueDateFilter);
			}

			// Same rule as for the created date: a period replaces UpdatedFrom and UpdatedTo and
			// sets only a lower bound.
			if (UpdatedPeriod != null && UpdatedPeriod != ReportPeriod.None) {
				var period = DateTimeUtils.GetDateRangeFromPeriod(DateTimeUtils.GetCurrTime(InstanceID), (ReportPeriod)UpdatedPeriod);
				StringUtils.AddToBoth(" AND hdIssues.LastUpdated > @UpdatedFrom ", where, where2);
				sqlParams.Add("@UpdatedFrom", period.From);
			} else {
				if (UpdatedFrom != null) {
					StringUtils.AddToBoth(" AND hdIssues.LastUpdated > @UpdatedFrom ", where, where2);
					sqlParams.Add("@UpdatedFrom", UpdatedFrom);
				}

				if (UpdatedTo != null) {
					StringUtils.AddToBoth(" AND hdIssues.LastUpdated < @UpdatedTo ", where, where2);
					sqlParams.Add("@UpdatedTo", UpdatedTo);
				}
			}

			// Tickets with no ResolvedDate are treated as resolved far in the future, so they pass
			// the lower bound.
			if (ClosedFrom != null) {
				StringUtils.AddToBoth(" AND ISNULL(hdIssues.ResolvedDate, getdate()+1000) > @ClosedFrom ", where, where2);
				sqlParams.Add("@ClosedFrom", ClosedFrom);
			}

			// The upper bound excludes tickets with no ResolvedDate, because a NULL comparison is
			// never true.
			if (ClosedTo != null) {
				StringUtils.AddToBoth(" AND hdIssues.ResolvedDate < @ClosedTo ", where, where2);
				sqlParams.Add("@ClosedTo", ClosedTo);
			}

			// `where` can read the joined hdUsers row, while `where2` needs a subquery on UserID.
			if (FromDepartmentId != null) {
				where.Append($" AND hdUsers.DepartmentID={FromDepartmentId} ");
				where2.Append($" AND hdIssues.UserID IN (SELECT UserID FROM hdUsers WITH(NOLOCK) WHERE DepartmentID={FromDepartmentId})");
			}

			// "tech" and "cust" select rows flagged as updated by a technician or by the user; any
			// other value adds nothing.
			if (Badge == "tech") {
				StringUtils.AddToBoth(" AND hdIssues.UpdatedByPerformer=1 ", where, where2);
			}

			if (Badge == "cust") {
				StringUtils.AddToBoth(" AND hdIssues.UpdatedByUser=1 ", where, where2);
			}

			// Kept out of `where2` unless only ids are returned, so the per-category counts still
			// cover all categories.
			if (CategoryId.Length > 0) {
				where.Append(" AND hdIssues.CategoryID IN @CategoryID ");
				sqlParams.Add("@CategoryID", CategoryId);

				if (returnTicketIdsOnly) {
					where2.Append(" AND hdIssues.CategoryID IN @CategoryID ");
				}
			}

			// Same split as the category filter: sections narrow `where2` only for id-only
			// results.
			if (SectionId != null) {
				where.Append(" AND hdIssues.CategoryID IN (SELECT CategoryID FROM hdCategories WHERE SectionID=@SectionID)");
				sqlParams.Add("@SectionID", (int)SectionId);

				if (returnTicketIdsOnly) {
					where2.Append(" AND hdIssues.CategoryID IN (SELECT CategoryID FROM hdCategories WHERE SectionID=@SectionID)");
				}
			}

			sql.Append(where);

			// The pivot over custom field values is added after the WHERE and before ORDER BY.
			if (gridCF.Any()) {
				SummaryReportModel.GetCustomVieldsPivotSqlString(sql, gridCF);
			}

			// For example, with 4 custom field columns the largest valid ordinal is 35, so a sort
			// on 36 or -36 falls back to -17.
			if (Math.Abs(Grid.OrderByColumn) > COLUMN_COUNT + Grid.CustomFields.Count) {
				Grid.OrderByColumn = -17;
			}
			AppendOrderBy(sql, Grid.OrderByColumn);

			// Both values are always added. RemoveUnused on the Dapper parameters drops whichever
			// ones a given query text does not reference.
			sqlParams.Add("@numrows", Limit);
			sqlParams.Add("@offset", _shownRows);

			using (var cn = DBUtils.GetNewOpenConnection()) {
				var dbParams = new DynamicParameters() {RemoveUnused = true};
				foreach (var k in sqlParams.Keys)
					dbParams.Add(k, sqlParams[k]);
				try {
					if (!returnTicketIdsOnly) {
						// Servers reporting a version starting with 10 or 9 take the TOP path; any
						// other version uses OFFSET/FETCH.
						if (cn.ServerVersion.StartsWith("10") || cn.ServerVersion.StartsWith("09") || cn.ServerVersion.StartsWith('9')) {
							// SQL Server 2008 or earlier, no OFFSET
							dbParams.Add("@topRows", _shownRows + Limit);
							// Strips the leading "SELECT" (6 characters) to insert TOP. For
							// example, offset 50 with Limit 50 fetches 100 rows and skips the
							// first 50 in memory.
							Grid.Tickets = cn.Query("SELECT TOP (@topRows) " + sql.ToString(6, sql.Length - 6), dbParams, buffered: false).Skip(_shownRows).ToList();
						} else {
							Grid.Tickets = cn.Query(sql.Append(" OFFSET @offset ROWS FETCH NEXT @numrows ROWS ONLY").ToString(), dbParams).AsList();
						}
					} else {
						// Only IssueID values are returned, filtered by `where2`.
						Grid.Tickets = cn.Query("SELECT IssueID FROM hdIssues WITH(NOLOCK) " + where2, dbParams).AsList();
					}
				} catch (Exception ex) {
					// Wraps the error with the SQL text appended to its message.
					throw new Exception(ex.Message + sql, ex);
				}

				if (!_calledFromApi && !returnTicketIdsOnly) {
					dbParams = new DynamicParameters() {RemoveUnused = true};
					// The custom field id list is left out because none of the count or tag
					// queries below reference it.
					foreach (var k in sqlParams.Keys.Where(k => k != "GridCustomFields"))
						dbParams.Add(k, sqlParams[k]);

					// On a first page that came back short, with no category, tag or section
					// filter, the loaded rows are every match, so counts are grouped in memory
					// without another query.
					if (_shownRows == 0 && Grid.Tickets.Count < Limit &&
						CategoryId.Length == 0 &&
						TicketsByTagId.Length == 0 &&
						SectionId == null) {
						_categoriesCounts = Grid.Tickets.GroupBy(t => t.CategoryID).Select(group => (count: group.Count(), categoryId: (int)group.Key));
					} else {
						// Otherwise a grouped count over `where2` gives totals per category across
						// all matching tickets.
						_categoriesCounts = cn.Query<(int TicketCount, int CategoryID)>("SELECT COUNT(IssueID) as TicketCount, CategoryID FROM hdIssues WITH(NOLOCK) " + where2 + " GROUP BY CategoryID", dbParams);
					}

					if (UserUtils.IsCurrentUserTech() || UserUtils.CurrentUserInfo.IsManager) {
						// A first page that came back short already holds every matching ticket,
						// so tags are counted over just those ids.
						if (_shownRows == 0 && Grid.Tickets.Count < Limit) {
							//next code extracts tags on tickets that fit to the current filter, no need for an extra query :)
							Tags = cn.Query<Tag>(
								@"SELECT hdTags.TagID, hdTags.Name, COUNT(hdIssueTags.IssueID) as TicketCount
								FROM hdTags
								INNER JOIN hdIssueTags ON hdTags.TagID = hdIssueTags.TagID
								WHERE hdIssueTags.IssueID IN @tickets GROUP BY hdTags.TagID, hdTags.Name ORDER BY hdTags.Name",
								new Params() {
									{ "tickets", Grid.Tickets.Select(t => t.IssueID) }
								});
						} else if (ListMode == ListMode.ShowAll && !IsModelFiltered()) {
							// An unfiltered ShowAll list shows instance-wide tag counts, served
							// from the per-instance cache.
							Tags = _tagsByInstance.GetOrAdd(InstanceID, i => cn.Query<Tag>(
									@"SELECT hdTags.TagID, hdTags.Name, COUNT(hdIssueTags.IssueID) as TicketCount
									FROM hdTags
									INNER JOIN hdIssueTags ON hdTags.TagID = hdIssueTags.TagID
									WHERE hdTags.InstanceID=@InstanceID GROUP BY hdTags.TagID, hdTags.Name ORDER BY hdTags.Name", dbParams), TimeSpan.FromMinutes(5));
						} else {
							// `where2` has no category filter on this path, so it is added here
							// before the tag counts are joined through hdIssues.
							if (CategoryId.Length > 0) {
								where2.Append(" AND hdIssues.CategoryID IN @CategoryID ");
							}

							Tags = cn.Query<Tag>(
								$@"SELECT hdTags.TagID, hdTags.Name, COUNT(hdIssueTags.IssueID) as TicketCount
									FROM hdTags
									INNER JOIN hdIssueTags ON hdTags.TagID = hdIssueTags.TagID
									inner join hdissues WITH(NOLOCK) on hdIssues.issueid = hdissuetags.IssueID
									{where2} AND hdTags.InstanceID=@InstanceID GROUP BY hdTags.TagID, hdTags.Name ORDER BY hdTags.Name", dbParams);
						}
					}
				}
			}

			// Sums the counts from whichever source filled them. For example, (3, cat 1) and (5,
			// cat 2) give 8, and an empty sequence gives 0.
			TicketCount = _categoriesCounts.Sum(c => c.count);
		}

		/// <summary>
		/// Emits an ORDER BY on the column ordinal; a negative value means descending. For example,
		/// -17 becomes " ORDER BY 17  DESC".
		/// </summary>
		private static void AppendOrderBy(StringBuilder sql, int orderByCol) {
			string orderType = orderByCol < 0 ? " DESC" : "";

			// For ordinal 14, rows are sorted first on whether DueDate is NULL, and then on
			// DueDate itself.
			if (Math.Abs(orderByCol) == 14) {
				sql.Append($" ORDER BY (CASE WHEN DueDate IS NULL THEN 1 ELSE 0 END) {orderType}, DueDate {orderType}"); //so that non-due-dated issues don't go first
			} else {
				sql.Append($" ORDER BY {Math.Abs(orderByCol)} {orderType}");
			}
		}

		void CountTicketsInCategoriesAndAssignCategoryNames() {
			// Counts for categories not in the dictionary are ignored. Each counted category also
			// adds its count to its section's total.
			foreach (var (count, categoryID) in _categoriesCounts) {
				if (Categories.TryGetValue(categoryID, out CategoryTicketCount category)) {
					category.TicketCount = count;
					if (category.SectionID.HasValue) {
						Sections[category.SectionID.Value].TicketCount += category.TicketCount;
					}
				}
			}

			// Each row is dynamic, so the SectionID and Category placeholders from the query can
			// be overwritten here.
			foreach (dynamic t in Grid.Tickets) {
				if (Categories.TryGetValue(t.CategoryID, out CategoryTicketCount ticketCategory)) {
					if (ticketCategory.SectionID.HasValue) {
						t.SectionID = ticketCategory.SectionID;
						// Section categories are labelled "Section - Category"; rows whose
						// category is unknown keep a NULL Category.
						t.Category = ticketCategory.Section + " - " + ticketCategory.Name;
					} else {
						t.Category = ticketCategory.Name;
					}
				}

				// Converts the raw Origin value to the TicketOrigin enum.
				t.Origin = (TicketOrigin)t.Origin;

				if (t.StatusID == TicketStatus.New) {
					NewTicketsCount++;
				}

				// Replaces the status name with the one from TicketStatuses, with the queried name
				// passed in as well.
				t.Status = TicketStatuses.GetStatusName((int)t.StatusID, t.Status);
			}

			// Filled only when every requested category exists in the dictionary; otherwise it is
			// empty, and no section is protected from removal.
			var filteredCats = CategoryId.Length > 0 && CategoryId.IsSubsetOf(Categories.Keys) ?
				CategoryId.Select(c => Categories[c].Category).ToList() : new List<TicketCategory>(0);

			//remove categories for which count of tickets is 0, so that admins don't see too long list of categories
			foreach (var category in Categories
				.Where(category => category.Value.TicketCount == 0)
				.Select(category => category.Value.CategoryID).ToList()) {
				// Categories with a zero count stay only when they are part of the filter.
				if (!CategoryId.Contains(category)) {
					Categories.Remove(category);
				}
			}

			foreach (var section in Sections
				.Where(section => section.Value.TicketCount == 0)
				.Select(section => section.Value.SectionID).ToList()) {
				// Sections with a zero count stay only when they contain a filtered category.
				if (!filteredCats.Select(c => c.SectionID).Contains(section)) {
					Sections.Remove(section);
				}
			}

			// With no category filter this is the selected section's total, or TicketCount if no
			// section is selected or the section was removed. With a category filter it sums the
			// counts of just those categories.
			var cat = CategoryId.Length == 0 ? (SectionId is int s && Sections.TryGetValue(s, out var sec) ? sec.TicketCount : TicketCount) :
			_categoriesCounts.Where(c => CategoryId.Contains(c.categoryId)).Sum(c => c.count);


			TicketCountWithCatFilter = cat;
		}
	}
}
