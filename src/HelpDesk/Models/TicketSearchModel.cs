/*
 * Runs a ticket search for one instance and fills Grid.Tickets with the rows found. The caller
 * sets the public filter properties, and FindTickets then asks GetSearchQuery for one SQL batch
 * and its parameters. GetSearchQuery adds filter conditions to a WHERE string and values to a
 * shared DynamicParameters, and it appends custom-field joins to the FROM clause. It may also put
 * a full-text batch that fills a table variable in front of the main query, and it limits rows to
 * what the current user may see. The constructor must run first, because it sets InstanceID, Grid
 * and the empty Categories and CustomFieldValues that the query builder reads without null checks.
 */
using System.Data;
using Dapper;
using Jitbit.Utils;
using HelpDesk.BusinessLayer;
using Microsoft.Data.SqlClient;
using static HelpDesk.BusinessLayer.UserUtils;

namespace HelpDesk.Models
{
	public class TicketSearchModel
	{
		/// <summary>
		/// Supplies the custom-field definitions and category list that the query reads, and
		/// receives the result rows.
		/// </summary>
		public TicketGridModel Grid { get; private set; }

		/// <summary>
		/// DateFrom is compared with a strict greater-than and keeps its time part; DateTo is
		/// applied only when IsAdvancedSearch is true.
		/// </summary>
		public DateTime? DateFrom { get; set; }
		public DateTime? DateTo { get; set; }

		public DateTime? DueDateFrom { get; set; }
		public DateTime? DueDateTo { get; set; }

		public DateTime? CloseDateFrom { get; set; }
		public DateTime? CloseDateTo { get; set; }

		public String Location { get; set; }

		public int? FromUserId { get; set; }
		public String FromUserName { get; set; }

		/// <summary>
		/// A null or empty array means any status above -1.
		/// </summary>
		public int[] StatusId { get; set; }
		public int? FromCompanyId { get; set; }
		public String FromCompanyName { get; set; }
		public int? AssignedToUserId { get; set; }
		public int? PriorityId { get; set; }
		public int? DepartmentId { get; set; }

		public List<int> Categories { get; set; }

		public String Tags { get; set; }
		public String NegativeTags { get; set; }

		public String SearchQuery { get; set; }

		/// <summary>
		/// Keys are custom field IDs. The value must be a DateRange for date fields and a bool for
		/// checkboxes; any other value is passed as a parameter.
		/// </summary>
		public Dictionary<int, object> CustomFieldValues { get; set; }

		public bool IsAdvancedSearch { get; set; }
		public bool SearchInComments { get; set; }
		public bool SearchInAttachments { get; set; }

		public int? TicketId { get; set; }
		public bool HasAttachments { get; set; }
		public bool WasReopened { get; set; }

		public int InstanceID { get; private set; }

		public TicketSearchModel(int instanceId, bool calledFromApi = false)
		{
			InstanceID = instanceId;

			Grid = new TicketGridModel(instanceId);

			// API callers get no custom fields, so no grid pivot is built. Otherwise the list
			// holds the fields visible to the current role, with admin checked before tech.
			Grid.CustomFields = calledFromApi ? new List<CustomFieldInfo>() : CustomFields.GetCustomFields(instanceId, IsCurrentUserAdmin() ? AccessType.Admin : IsCurrentUserTech() ? AccessType.Tech : AccessType.User, false, 0, CustomFieldUsageType.Ticket);

			// Starts with an empty list so the grid has no null ticket collection before
			// FindTickets runs.
			Grid.Tickets = Enumerable.Empty<dynamic>().ToList();

			Categories = new List<int>();
			CustomFieldValues = new Dictionary<int, object>();
		}

		public async Task FindTickets()
		{
			var sql = GetSearchQuery(out var parameters);

			using (SqlConnection cn = DBUtils.GetNewOpenReportsConnection())
			{
				// SELECT ... INTO returns no rows, so the rows Dapper reads come from the later
				// SELECT over #tmpResults. The timeout is 120 seconds.
				IEnumerable<dynamic> tickets = await cn.QueryAsync(sql, parameters, commandTimeout: 120);

				this.Grid.Tickets = tickets.AsList();
				foreach (var ticket in this.Grid.Tickets)
				{
					// Each ticket takes one more query on the same open connection. When last
					// comments are off, it gets an empty string so the property is always present.
					ticket.LastComments = this.Grid.ShowLastComments ? VariousUtils.RenderLastIssueCommentsForAReport(ticket.IssueID, this.Grid.NumberOfCommentsToShow, cn) : "";
				}
			}
		}

		/// <summary>
		/// Returns the complete batch text; every placeholder it uses is added to the out
		/// parameters.
		/// </summary>
		string GetSearchQuery(out DynamicParameters parameters)
		{
			parameters = new DynamicParameters();

			string query = "";
			// TOP 100 caps the result. Because of INTO #tmpResults, this statement only fills the
			// temp table.
			string q = @"SELECT TOP 100 hdIssues.IssueID, hdIssues.Priority, hdIssues.StatusID, hdIssues.IssueDate,
					hdIssues.Subject, hdStatus.Name AS Status, hdIssues.UpdatedByUser, hdIssues.UpdatedByPerformer, hdIssues.CategoryID,
					hdUsers.UserName, hdUsers_1.UserName as Technician, hdUsers.FirstName, hdUsers.LastName, DueDate, 
					hdUsers_1.FirstName as TechFirstName, hdUsers_1.LastName as TechLastName, hdIssues.LastUpdated, hdIssues.UpdatedForTechView,
					hdIssues.UserID, hdCompanies.CompanyID, hdCompanies.Name AS CompanyName, hdIssues.AssignedToUserID,
					ISNULL(hdSections.Name + ' / ', '') + hdCategories.Name as Category, hdIssues.Origin, hdUsers.Email, hdStatus.Color as StatusColor
				INTO #tmpResults ";



			// LEFT joins keep tickets that have no section, company or assignee, and those columns
			// come back null.
			string coreTablesSql = @"FROM hdIssues WITH(NOLOCK)
				INNER JOIN hdStatus ON hdIssues.StatusID = hdStatus.StatusID
				INNER JOIN hdUsers WITH(NOLOCK) ON hdIssues.UserID = hdUsers.UserID
				INNER JOIN hdCategories ON hdIssues.CategoryID=hdCategories.CategoryID
				LEFT OUTER JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
				LEFT JOIN hdCompanies ON hdUsers.CompanyID=hdCompanies.CompanyID
				LEFT JOIN hdUsers hdUsers_1 WITH(NOLOCK) on hdIssues.AssignedToUserID=hdUsers_1.UserID ";


			// Every condition begins with AND, and the first AND is cut off once all conditions
			// are built.
			string where = "";
			string orderby = "";

			// An explicit user ID takes precedence over the name text, and the name filter needs
			// at least three characters.
			if (FromUserId != null)
			{
				where += "\r\n AND hdIssues.UserID = @FromUserID ";
				parameters.Add("@FromUserID", FromUserId.Value);
			}
			else if (!string.IsNullOrWhiteSpace(this.FromUserName) && this.FromUserName.Length > 2)
			{
				if (this.FromUserName.Contains('@') && this.FromUserName.Contains('.'))
				{
					where += "\r\n AND hdUsers.Email LIKE @FromUserName ";
				}
				else
				{
					where += "\r\n AND (hdUsers.UserName LIKE @FromUserName OR hdUsers.Email LIKE @FromUserName) ";
				}

				// IsAnsi sends the pattern as varchar rather than nvarchar.
				parameters.Add("@FromUserName", new DbString { Value = "%" + FromUserName + "%", IsAnsi = true });
			}


			// The ID takes precedence over the name, as for users; the name lookup covers only
			// companies of this instance.
			if (FromCompanyId != null)
			{
				where += "\r\n AND hdUsers.CompanyID=@FromCompanyID ";
				parameters.Add("@FromCompanyID", FromCompanyId.Value);
			}
			else if (!string.IsNullOrWhiteSpace(FromCompanyName) && FromCompanyName.Length > 2)
			{
				where += " \r\n AND hdUsers.CompanyID IN (SELECT CompanyID FROM hdCompanies WHERE InstanceID=@InstanceID AND Name LIKE @FromCompanyName)";
				parameters.Add("@FromCompanyName", new DbString { Value = "%" + FromCompanyName + "%", IsAnsi = true });
			}

			if (DepartmentId != null)
			{
				where += "\r\n AND hdUsers.DepartmentID=@DepartmentID ";
				parameters.Add("@DepartmentID", DepartmentId.Value);
			}

			if (!string.IsNullOrWhiteSpace(Location))
			{
				where += "\r\n AND hdUsers.Location LIKE @Location ";
				// Prefix match: "Lon" matches "London" but not "East London".
				parameters.Add("@Location", Location + "%");
			}

			if (AssignedToUserId != null)
			{
				where += "\r\n AND hdIssues.AssignedToUserID=@AssignedTo ";
				parameters.Add("@AssignedTo", AssignedToUserId.Value);
			}

			if (PriorityId != null)
			{
				where += "\r\n AND hdIssues.Priority=@PriorityID ";
				parameters.Add("@PriorityID", PriorityId.Value);
			}

			// Also matches issues listed in hdMergedIssues with this ID as IssueMergedID. A set
			// TicketId also turns off the free-text search further down.
			if (TicketId != null)
			{
				where += "\r\n AND (hdIssues.IssueID=@IssueID OR hdIssues.IssueID IN (SELECT IssueID FROM hdMergedIssues WHERE IssueMergedID=@IssueID)) ";
				parameters.Add("@IssueID", TicketId.Value);
			}

			if (DateFrom != null)
			{
				where += "\r\n AND hdIssues.IssueDate > @DateFrom ";
				parameters.Add("@DateFrom", DateFrom);
			}
			if (IsAdvancedSearch)
			{
				//no sense in searching both on UI and DB, so settings ToDate only on advanced search
				if (DateTo != null)
				{
					where += "\r\n AND hdIssues.IssueDate < @DateTo ";
					// Any time on the chosen day is moved to 23:59 of that day, so the whole day
					// falls before the bound.
					parameters.Add("@DateTo", DateTo.Value.Date.AddHours(23).AddMinutes(59));
				}
			}

			// The LEFT JOIN yields a null IsSystem for attachments with no comment, so those count
			// together with attachments on non-system comments.
			if (HasAttachments)
			{
				where += " AND hdIssues.IssueID IN (SELECT f.IssueID FROM hdFileAttachments f LEFT JOIN hdComments c ON f.CommentID = c.CommentID WHERE c.IsSystem is null OR c.IsSystem=0) ";
			}

			if (WasReopened)
			{
				where += " AND hdIssues.TimesReopened > 0 ";
			}

			// The due-date and close-date ranges follow the same pattern as the issue date, and
			// each upper bound is moved to 23:59.
			if (DueDateFrom != null)
			{
				where += "\r\n AND hdIssues.DueDate > @DueDateFrom ";
				parameters.Add("@DueDateFrom", DueDateFrom);
			}

			if (DueDateTo != null)
			{
				where += "\r\n AND hdIssues.DueDate < @DueDateTo ";
				parameters.Add("@DueDateTo", DueDateTo.Value.Date.AddHours(23).AddMinutes(59));
			}

			if (CloseDateFrom != null)
			{
				where += "\r\n AND hdIssues.ResolvedDate > @CloseDateFrom ";
				parameters.Add("@CloseDateFrom", CloseDateFrom);
			}
			if (CloseDateTo != null)
			{
				where += "\r\n AND hdIssues.ResolvedDate < @CloseDateTo ";
				parameters.Add("@CloseDateTo", CloseDateTo.Value.Date.AddHours(23).AddMinutes(59));
			}

			// IDs are written directly into the text, so [3,7] becomes IN (3,7).
			if (Categories.Count > 0)
			{
				where += string.Format("\r\n AND hdIssues.CategoryID IN ({0})", String.Join<int>(",", Categories.ToArray()));
			}

			// With no statuses selected, the fallback still adds a condition, which means the
			// WHERE clause is never empty.
			if (StatusId != null && StatusId.Any())
			{
				where += "\r\n AND hdIssues.StatusID IN (" + StatusId.Select(x => x.ToString()).Aggregate((x, y) => x + "," + y) + ") ";
			}
			else
			{
				where += " AND hdIssues.StatusID>-1 ";
			}

			if (!string.IsNullOrWhiteSpace(this.Tags))
			{
				// Tag text is turned into tag IDs. If none are found the filter is skipped;
				// otherwise the IDs are OR-joined, so a ticket having any of them matches.
				var tags = TagUtils.GetTagsFromTagString(this.Tags, InstanceID);
				if (tags.Any())
				{
					where += " AND hdIssues.IssueID IN (SELECT IssueID FROM hdIssueTags WHERE ";
					where += tags.Select(x => " hdIssueTags.TagID=" + x.TagID.ToString()).Aggregate((x, y) => x + " OR " + y);

					where += ")";
				}
			}

			if (!string.IsNullOrWhiteSpace(this.NegativeTags))
			{
				// A ticket is excluded if it carries any one of the listed tags.
				var negativeTags = TagUtils.GetTagsFromTagString(this.NegativeTags, InstanceID);
				if (negativeTags.Any())
				{
					where += " AND hdIssues.IssueID NOT IN (SELECT IssueID FROM hdIssueTags WHERE ";
					where += negativeTags.Select(x => " hdIssueTags.TagID=" + x.TagID.ToString()).Aggregate((x, y) => x + " OR " + y);

					where += ")";
				}
			}

			// Each field adds an INNER JOIN whose alias contains the field ID. Tickets with no
			// value row for that field are dropped, and the value test goes into the join's ON
			// clause.
			foreach (var customField in CustomFieldValues.Keys)
			{
				coreTablesSql += "\n INNER JOIN hdCustomFieldValues hdCustomFieldValues_filter_" + customField.ToString() + " ON hdCustomFieldValues_filter_" + customField.ToString() + ".FieldID=" + customField.ToString() + " AND hdCustomFieldValues_filter_" + customField.ToString() + ".IssueID=hdIssues.IssueID ";

				var customFieldType = CustomFields.GetFieldType(customField);
				if (customFieldType == CustomFieldType.Date || customFieldType == CustomFieldType.DateAndTime)
				{
					// The cast throws if the stored value is not a DateRange. The dates are sent
					// as yyyy-MM-dd strings and compared with an inclusive BETWEEN.
					var range = (DateRange)CustomFieldValues[customField];
					coreTablesSql += $" AND (cast(hdCustomFieldValues_filter_{customField}.Value as datetime) BETWEEN @dateFrom{customField} and @dateTo{customField}) ";
					parameters.Add($"@dateFrom{customField}", range.From.ToString("yyyy-MM-dd"));
					parameters.Add($"@dateTo{customField}", range.To.ToString("yyyy-MM-dd"));
				}
				else if (customFieldType == CustomFieldType.Checkbox)
				{
					// The bool is written into the text as 1 or 0.
					coreTablesSql += $" AND (cast(hdCustomFieldValues_filter_{customField}.Value as bit) = " + ((bool)CustomFieldValues[customField] ? "1" : "0") + ") ";
				}
				else if (customFieldType == CustomFieldType.MultilineText || customFieldType == CustomFieldType.Text || customFieldType == CustomFieldType.Multiselect)
				{
					coreTablesSql += $" AND (CAST(hdCustomFieldValues_filter_{customField}.Value as varchar(max)) LIKE @value{customField}) ";
					// This is a substring match. A null value gives "%%", which matches any value.
					parameters.Add($"@value{customField}", "%" + CustomFieldValues[customField]?.ToString() + "%");
				}
				else if (customFieldType == CustomFieldType.Number)
				{
					coreTablesSql += $" AND (hdCustomFieldValues_filter_{customField}.Value=@value{customField}) ";
					// Sent as a decimal so the comparison is numeric.
					parameters.Add($"@value{customField}", CustomFieldValues[customField], DbType.Decimal);
				}
				else if (customFieldType == CustomFieldType.SelectionCombo)
				{
					// Combo fields store the chosen option in OptionID, not in Value.
					coreTablesSql += $" AND (hdCustomFieldValues_filter_{customField}.OptionID=@value{customField}) ";
					parameters.Add($"@value{customField}", CustomFieldValues[customField]);
				}
				else
				{
					coreTablesSql += $" AND (hdCustomFieldValues_filter_{customField}.Value=@value{customField}) ";
					parameters.Add($"@value{customField}", CustomFieldValues[customField]);
				}
			}

			// Sorts by the first selected column, IssueID, highest first.
			orderby = " ORDER BY 1 DESC";

			if (!string.IsNullOrWhiteSpace(SearchQuery))
			{
				// Free text is ignored when a ticket ID is given.
				if (TicketId == null)
				{
					string q1 = SearchQuery.Trim();

					string tablesCondition = "";
					// Unquoted email-like text is matched against users. A leading '@' gives a
					// suffix match, so "@x.com" becomes LIKE '%@x.com'; any other text must equal
					// a user's Email exactly.
					if (q1.Contains('@') && q1.Contains('.') && !q1.Contains('"'))
					{
						if (q1.StartsWith('@'))
						{
							tablesCondition += " (hdUsers.InstanceID=@InstanceID AND hdUsers.Email LIKE @Email) ";
							parameters.Add("@Email", "%" + q1, DbType.AnsiString);
						}
						else
						{
							tablesCondition += " hdIssues.UserID IN (SELECT UserID FROM hdUsers WHERE InstanceID=@InstanceID AND Email=@Email) ";
							parameters.Add("@Email", q1, DbType.AnsiString);
						}
					}
					else
					{
						// Builds a UNION ALL of IssueID sources inside IN (...). Each optional
						// branch ends in UNION ALL, and the full-text, 1=0 or LIKE branch always
						// closes the list.
						tablesCondition += "hdIssues.IssueID IN (";
						// Numeric text also matches the ticket with that ID.
						if (q1.IsNumeric() && int.TryParse(q1, out var numeric))
						{
							tablesCondition += " SELECT IssueID FROM hdIssues WHERE IssueID=@numeric AND InstanceID=@InstanceID UNION ALL ";
							parameters.Add("@numeric", numeric);
						}

						if (SearchInAttachments)
						{
							tablesCondition += " SELECT IssueID FROM hdFileAttachments WITH(NOLOCK) WHERE InstanceID=@InstanceID AND FileName LIKE @FileName UNION ALL ";
							// Big slow instances match only the start of the file name.
							if (Instance.IsBigSlowInstance(InstanceID))
							{
								parameters.Add("@FileName", q1 + "%");
							}
							else
							{
								parameters.Add("@FileName", "%" + q1 + "%");
							}
						}

						if (!IsAdvancedSearch)
						{
							// A quick search also matches tickets from users whose full name
							// matches, up to 2000 user IDs.
							var userIDs = UserUtils.GetUsersByFullname(q1, this.InstanceID);
							if (userIDs.Any())
							{
								tablesCondition += " SELECT IssueID FROM hdIssues WITH(NOLOCK) WHERE InstanceID=@InstanceID AND UserID IN @UserIDs UNION ALL ";
								parameters.Add("@UserIDs", userIDs.Take(2000));
							}
						}

						if (DBUtils.IsFullTextInstalled() && DBUtils.IsFullTextIndexSetUp())
						{
							// The LCID of the instance language drives the conversion to a
							// full-text query.
							var language = System.Globalization.CultureInfo.CreateSpecificCulture(Settings.Get(this.InstanceID).Language).LCID;
							q1 = FullTextUtils.ToFtsQuery(q1,language);
							// ToFtsQuery may reduce the text to nothing, for example only noise
							// words. In that case no full-text clause is added and a SELECT that
							// matches no rows closes the IN list.
							if (!string.IsNullOrWhiteSpace(q1))
							{
								// This goes into the prefix batch, so the table variable is filled
								// before the main SELECT reads it. It collects matches from ticket
								// bodies, from up to 1000 newest matching comments, and from
								// custom-field text.
								query += @"
								declare @ticketsTbl table (IssueID int)
								INSERT INTO @ticketsTbl
								select CAST ([KEY] AS int) FROM CONTAINSTABLE(hdIssues, FTS_Body, @ftTicketsQuery) ";

								if (this.SearchInComments)
								{
									query += @"
								INSERT INTO @ticketsTbl
								SELECT TOP 1000 IssueID FROM hdComments WITH(NOLOCK)
								WHERE CONTAINS(FTS_Body, @ftTicketsQuery) ORDER BY CommentID DESC ";
								}

								query += "INSERT INTO @ticketsTbl select CAST ([KEY] AS int) FROM CONTAINSTABLE(hdCustomFieldTextValues, CustomFieldsText, @ftTicketsQuery) ";

								tablesCondition += " SELECT IssueID FROM @ticketsTbl ";

								if (Instance.IsMultiInstanceApp)
								{
									// In a multi-instance app, the query also requires the term
									// InstanceID followed by the instance number, so matches stay
									// within this instance.
									parameters.Add("@ftTicketsQuery", $"({q1}) AND \"InstanceID{InstanceID}\"", DbType.String);
								}
								else
								{
									parameters.Add("@ftTicketsQuery", q1 ?? "", DbType.String);
								}
							}
							else
							{
								tablesCondition += " SELECT IssueID FROM hdIssues WHERE 1=0 ";
							}
						}
						else
						{
							if (q1.StartsWith('"') && q1.EndsWith('"'))
							{
								// A quoted phrase loses its surrounding quotes before the LIKE
								// match.
								q1 = q1.Substring(1, q1.Length - 2);
							}

							tablesCondition += " SELECT IssueID FROM hdIssues WHERE hdIssues.Subject LIKE @Query OR hdIssues.Body LIKE @Query ";

							parameters.Add("@Query", "%" + q1 + "%");
						}

						tablesCondition += ")";
					}

					where += " AND (" + tablesCondition + ") ";
				}
			}

			// The InstanceID condition is left out only when the full-text ticket batch was added,
			// and the test on the query text detects that case.
			if (!query.Contains("CONTAINSTABLE(hdIssues, FTS_Body"))
			{
				where += " AND hdIssues.InstanceID=@InstanceID ";
			}

			// Added once here because many branches above refer to @InstanceID.
			parameters.Add("@InstanceID", InstanceID);

			// Non-admins are limited when instance settings do not allow everyone's tickets. The
			// branches are tried in order: allowed categories or own tickets, then company, then
			// department, then own tickets only.
			if (!IsCurrentUserAdmin() && !Settings.Get(InstanceID).SeeEveryonesIssues)
			{
				string u = "";

				var allowedCategories = TicketCategories.GetAllowedCategoriesForCurrentTech();
				// An allowed list of exactly {0} means no category limit and falls through to the
				// company check. If the allowed categories cover every grid category, no condition
				// is added.
				if (!allowedCategories.SequenceEqual(new int[] { 0 }))
				{
					if (!this.Grid.AllCategories.Select(c => c.CategoryID).IsSubsetOf(allowedCategories))
					{
						u += " hdIssues.CategoryID IN @categories OR hdIssues.UserID=@UserID ";
						parameters.Add("categories", allowedCategories.Take(2000)); //не больше 2000, иначе sql не работает
						parameters.Add("@UserID", UserUtils.CurrentUserID);
					}

				}
				else if ((Settings.Get(InstanceID).SameCompanyUserPermission || UserUtils.CurrentUserInfo.IsManagerOfCompany()) && UserUtils.CurrentUserInfo.CompanyId != null)
				{
					u += " hdUsers.CompanyID=@CompanyID ";
					parameters.Add("@CompanyID", UserUtils.CurrentUserInfo.CompanyId);
				}
				else if ((Settings.Get(InstanceID).SameDepartmentUserPermission || UserUtils.CurrentUserInfo.IsManagerOfDepartment()) && UserUtils.CurrentUserInfo.DepartmentID != null)
				{
					u += " hdUsers.DepartmentID=@DepartmentID ";
					parameters.Add("@DepartmentID", UserUtils.CurrentUserInfo.DepartmentID);
				}
				else
				{
					u += " hdIssues.UserID=@UserID ";
					parameters.Add("@UserID", UserUtils.CurrentUserID);
				}

				// An empty condition adds nothing.
				if (u != "") where += " AND ( " + u + " ) ";
			}
			where = " WHERE " + where.Trim().Substring(4);

			// The WHERE clause was built by trimming and dropping the first four characters, which
			// is the leading "AND ".
			var sql = q + coreTablesSql + where + orderby;

			// Grid fields are pivoted so each row gets one column per field, and the pivoted
			// result is sorted the same way.
			var gridFields = this.Grid.CustomFields.Where(x => x.ShowInGrid).Select(x => x.FieldID);
			if (gridFields.Any()) //учесть доп. поля грида, иначе фильтрация по ним не пашет
			{
				string customFieldsJoin = @"select tickets.*, hdCustomFieldValues.FieldID, hdCustomFieldValues.Value as CFValue
					FROM #tmpResults as tickets
					LEFT JOIN hdCustomFieldValues on hdCustomFieldValues.IssueID=tickets.IssueID AND FieldID IN @GridCustomFields ";

				parameters.Add("GridCustomFields", gridFields.ToArray());
				sql = sql + ";\n\n" + SummaryReportModel.GetCustomVieldsPivotSqlString(customFieldsJoin, gridFields) + orderby;
			}
			else
			{
				sql = sql + ";\n\nSELECT * FROM #tmpResults";
			}

			// The temp table is dropped at the end of the batch.
			sql += ";\n\nDROP TABLE #tmpResults";

			// The full-text prefix, when present, comes first so @ticketsTbl exists before the
			// main query uses it.
			return query + sql;
		}
	}

}
