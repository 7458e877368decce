/*
 * Runs the summary report for one instance and folds the returned tickets into totals and chart
 * counts. Custom field filters become extra joins with their own parameters. The model's filter
 * properties then build two parallel WHERE clauses: a full one for the joined ticket query, and a
 * lighter one for the tag count query that uses subqueries in place of joined user columns. One
 * reports connection serves the main query, the per-ticket comment rendering and the tag query.
 * The results go back into Tickets, TicketTags, CustomFields, the time totals and the chart
 * dictionaries.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace HelpDesk.Models
{
	public partial class SummaryReportModel : ReportByPeriod
	{
		/// <summary>
		/// Keys of customFieldValues are custom field IDs. Each value must suit its field's type: a
		/// DateRange for date fields, a bool for checkboxes, and otherwise a value bound as a
		/// parameter. The casts below throw if a value has the wrong type. An empty dictionary adds
		/// no joins.
		/// </summary>
		public async Task Search(Dictionary<int, object> customFieldValues)
		{
			string customFieldJoin = "";
			DynamicParameters parameters = new DynamicParameters();

			// Each filtered field gets its own aliased join, so fields 5 and 9 produce
			// hdCustomFieldValues_filter_5 and hdCustomFieldValues_filter_9. Because it is an
			// INNER JOIN, tickets with no stored value for a filtered field drop out.
			foreach (int cf in customFieldValues.Keys)
			{
				customFieldJoin += " INNER JOIN hdCustomFieldValues hdCustomFieldValues_filter_" + cf.ToString()
					+ " ON hdCustomFieldValues_filter_" + cf.ToString() + ".FieldID=" + cf.ToString()
					+ " AND hdCustomFieldValues_filter_" + cf.ToString() + ".IssueID=hdIssues.IssueID ";

				// The field's type decides how its stored value is compared with the requested
				// one.
				var fieldType = HelpDesk.BusinessLayer.CustomFields.GetFieldType(cf);

				if (fieldType is CustomFieldType.Date or CustomFieldType.DateAndTime)
				{
					DateRange range = (DateRange)customFieldValues[cf];
					// The stored value is cast to datetime, but only the day part of each bound is
					// sent, as a yyyy-MM-dd string.
					customFieldJoin += $" AND (cast(hdCustomFieldValues_filter_{cf}.Value as datetime) BETWEEN @dateFrom{cf} and @dateTo{cf}) ";
					parameters.Add($"@dateFrom{cf}", range.From.ToString("yyyy-MM-dd"));
					parameters.Add($"@dateTo{cf}", range.To.ToString("yyyy-MM-dd"));
				}
				else if (fieldType == CustomFieldType.Checkbox)
				{
					// The checkbox value is written straight into the SQL as the literal 1 or 0,
					// not as a parameter.
					customFieldJoin += $" AND (cast(hdCustomFieldValues_filter_{cf}.Value as bit) = " + ((bool)customFieldValues[cf] ? "1" : "0") + ") ";
				}
				else if (fieldType == CustomFieldType.SelectionCombo)
				{
					// Combo fields match on OptionID rather than Value, so the dictionary value
					// here is an option ID.
					customFieldJoin += $" AND (hdCustomFieldValues_filter_{cf}.OptionID=@value{cf}) ";
					parameters.Add($"@value{cf}", customFieldValues[cf]);
				}
				else if (fieldType == CustomFieldType.Multiselect)
				{
					// Multiselect values are matched as a substring of the stored text. A value of
					// 7 becomes the pattern %7%, and a null value becomes %%, which matches any
					// stored value.
					customFieldJoin += $" AND (CAST(hdCustomFieldValues_filter_{cf}.Value as varchar(max)) LIKE @value{cf}) ";
					parameters.Add($"@value{cf}", "%" + customFieldValues[cf]?.ToString() + "%");
				}
				else
				{
					customFieldJoin += $" AND (hdCustomFieldValues_filter_{cf}.Value=@value{cf}) ";
					parameters.Add($"@value{cf}", customFieldValues[cf]);
				}
			}

			// The LEFT joins keep tickets that have no company, section, performer, on-behalf
			// submitter or department; those columns come back null. The custom field joins are
			// appended after the base joins so they filter the same rows.
			string strsql = @"SELECT hdIssues.IssueID, hdIssues.StatusID, hdIssues.IssueDate, hdIssues.Subject, hdIssues.Body, hdIssues.CategoryID,
					hdStatus.Name AS Status, hdUsers.Username, Performers.Username as Performer, ISNULL(hdSections.Name + ' / ', '')  + hdCategories.Name as Category,
					hdIssues.ResolvedDate, hdIssues.TimeSpentInSeconds, hdIssues.StartDate, hdCompanies.Name as Company, hdIssues.DueDate, hdIssues.Priority, OnBehalfUsers.Username AS OnBehalfUsername, hdIssues.Origin, hdIssues.LastUpdated,
					hdIssues.TimesReopened, Departments.Name as DepartmentName
				FROM hdIssues WITH(NOLOCK)
				INNER JOIN hdStatus ON hdIssues.StatusID = hdStatus.StatusID
				INNER JOIN hdCategories ON hdIssues.CategoryID = hdCategories.CategoryID
				INNER JOIN hdUsers WITH(NOLOCK) ON hdUsers.UserID = hdIssues.UserID
				LEFT OUTER JOIN hdCompanies on hdCompanies.CompanyID=hdUsers.CompanyID
				LEFT OUTER JOIN hdSections on hdCategories.SectionID=hdSections.SectionID
				LEFT OUTER JOIN hdUsers Performers ON hdIssues.AssignedToUserID=Performers.UserID 
				LEFT OUTER JOIN hdOnBehalfIssues ON hdOnBehalfIssues.IssueID = hdIssues.IssueID
				LEFT OUTER JOIN Departments WITH (NOLOCK) on hdUsers.DepartmentID = Departments.DepartmentID
				LEFT OUTER JOIN hdUsers OnBehalfUsers ON OnBehalfUsers.UserID=hdOnBehalfIssues.SubmittedByUserID "
				+ customFieldJoin + " ";

			// strsqlWhere is used against the full query, which joins hdUsers. sqlWhereLight is
			// used by the tag query, which joins only hdTags, hdIssueTags and hdIssues, so any
			// condition on hdUsers columns must be rewritten there as a subquery.
			string strsqlWhere = " WHERE hdIssues.InstanceID=@InstanceID ";
			string sqlWhereLight = strsqlWhere;

			parameters.Add("@InstanceID", InstanceID);

			Settings.InstanceSettings settings = Settings.Get(InstanceID);

			// With no HTTP context the admin check uses CurrentUserID; otherwise it checks the
			// user of the current request.
			bool userIsAdminOrTech = HttpContextHelper.Current == null ? UserUtils.IsAdmin(CurrentUserID) : UserUtils.IsCurrentUserAdmin();

			// Visibility limits apply only when the user is neither admin nor tech and the
			// instance setting does not let everyone see all issues.
			if (!userIsAdminOrTech && !settings.SeeEveryonesIssues)
			{
				if (UserUtils.CurrentUserInfo.IsManager) //manage scan only see subordinates issues
				{
					strsqlWhere += " AND (hdUsers.CompanyID=@ManagerCompanyID OR hdIssues.IssueID IN (SELECT IssueID FROM hdIssueSubscribers WITH(NOLOCK) WHERE UserID=@UserID))";
					sqlWhereLight += " AND (hdIssues.UserID IN (SELECT UserID FROM hdUsers WITH(NOLOCK) WHERE InstanceID=@InstanceID AND CompanyID=@ManagerCompanyID) OR hdIssues.IssueID IN (SELECT IssueID FROM hdIssueSubscribers WITH(NOLOCK) WHERE UserID=@UserID)) ";

					// A manager with no company gets 0 here through GetValueOrDefault.
					parameters.Add("@ManagerCompanyID", UserUtils.CurrentUserInfo.CompanyId.GetValueOrDefault());
					parameters.Add("@UserID", CurrentUserID); //to account for subscribers 
				}
				else
				{
					// Other users see only the categories that have a permission row for them.
					StringUtils.AddToBoth(" AND hdIssues.CategoryID IN (SELECT CategoryID FROM hdCategoryPermissions WHERE UserID = @UserID) ", ref strsqlWhere, ref sqlWhereLight);
					parameters.Add("@UserID", CurrentUserID);
				}
			}

			if (Categories.Count > 0)
			{
				// Dapper expands the array parameter into a list of values for the IN clause.
				StringUtils.AddToBoth(" AND (hdIssues.CategoryID IN @categories) ", ref strsqlWhere, ref sqlWhereLight);
				parameters.Add("@categories", Categories.ToArray());

				// Only when exactly one category is selected are its custom fields loaded as grid
				// columns, at an access level chosen by role. Otherwise CustomFields keeps
				// whatever value it already had.
				if (Categories.Count == 1)
				{
					CustomFields = HelpDesk.BusinessLayer.CustomFields.GetCustomFields(InstanceID, UserUtils.IsAdmin(CurrentUserID) ? AccessType.Editor :
						(UserUtils.IsTech(CurrentUserID) ? AccessType.AgentsOnly : AccessType.EveryOne), false, Categories[0], CustomFieldUsageType.Tickets);
				}
			}

			// AllUnclosed excludes StatusID 3 and ignores DateFrom and DateTo entirely.
			if (PeriodType == ReportPeriod.AllUnclosed)
			{
				StringUtils.AddToBoth(" AND hdIssues.StatusID<>3 ", ref strsqlWhere, ref sqlWhereLight);
			}
			else
			{
				// The comparisons are strict, so tickets dated exactly on a bound are excluded.
				if (DateFrom != null)
				{
					StringUtils.AddToBoth(@"
 AND hdIssues.IssueDate > @DateFrom ", ref strsqlWhere, ref sqlWhereLight);
					parameters.Add("@DateFrom", DateFrom.Value);
				}

				if (DateTo != null)
				{
					StringUtils.AddToBoth(@"
 AND hdIssues.IssueDate < @DateTo ", ref strsqlWhere, ref sqlWhereLight);
					parameters.Add("@DateTo", DateTo.Value);
				}
			}

			if (DueDateFrom != null)
			{
				StringUtils.AddToBoth(@"
 AND hdIssues.DueDate > @DueDateFrom ", ref strsqlWhere, ref sqlWhereLight);
				parameters.Add("@DueDateFrom", DueDateFrom.Value.Date);
			}

			if (DueDateTo != null)
			{
				StringUtils.AddToBoth(@"
 AND hdIssues.DueDate < @DueDateTo ", ref strsqlWhere, ref sqlWhereLight);
				// The upper bound is moved to 23:59:59 of its day so that the whole day is
				// included. The lower bound above is cut to midnight.
				parameters.Add("@DueDateTo", DueDateTo.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59));
			}

			if (CloseDateFrom != null)
			{
				StringUtils.AddToBoth(@"
 AND hdIssues.ResolvedDate > @CloseDateFrom ", ref strsqlWhere, ref sqlWhereLight);
				parameters.Add("@CloseDateFrom", CloseDateFrom.Value.Date);
			}

			if (CloseDateTo != null)
			{
				StringUtils.AddToBoth(@"
 AND hdIssues.ResolvedDate < @CloseDateTo ", ref strsqlWhere, ref sqlWhereLight);
				parameters.Add("@CloseDateTo", CloseDateTo.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59));
			}

			if (Statuses.Count > 0)
			{
				// Status IDs are written inline, so a list of 1 and 2 gives IN (1,2). With no
				// statuses selected, StatusID must still be above -1.
				StringUtils.AddToBoth("AND (hdIssues.StatusID IN (" + string.Join(",", Statuses) + "))", ref strsqlWhere, ref sqlWhereLight);
			}
			else
			{
				StringUtils.AddToBoth(" AND hdIssues.StatusID>-1 ", ref strsqlWhere, ref sqlWhereLight);
			}

			if (Origin != null)
			{
				StringUtils.AddToBoth(" AND hdIssues.Origin=@Origin ", ref strsqlWhere, ref sqlWhereLight);
				parameters.Add("@Origin", ((int)Origin));
			}

			// Priorities are inlined the same way as statuses.
			if (Priorities != null && Priorities.Any())
				StringUtils.AddToBoth("AND (hdIssues.Priority IN (" + string.Join(",", Priorities.Select(x => x)) + "))", ref strsqlWhere, ref sqlWhereLight);

			// The company filter is written in two forms. The full query uses the joined hdUsers
			// row; the light query uses a subquery on UserID.
			if (Companies.Any())
			{
				strsqlWhere += @"
 AND hdUsers.CompanyID IN (" + string.Join(",", Companies) + ") ";
				sqlWhereLight += @" AND hdIssues.UserID IN (SELECT UserID FROM hdUsers WITH(NOLOCK) WHERE CompanyID IN (" + string.Join(",", Companies) + ")) ";
			}

			if (DepartmentId != null)
			{
				strsqlWhere += @"
 AND hdUsers.DepartmentID=@DepartmentID ";
				sqlWhereLight += " AND hdIssues.UserID IN (SELECT UserID FROM hdUsers WITH(NOLOCK) WHERE DepartmentID=@DepartmentID) ";

				parameters.Add("@DepartmentID", DepartmentId.Value);
			}

			if (AssignedToUserId != null && AssignedToUserId.Any())
			{
				// Dapper expands the AssignedToUserId collection for the IN clause.
				StringUtils.AddToBoth(" AND (hdIssues.AssignedToUserID IN @AssignedToUserId) ", ref strsqlWhere, ref sqlWhereLight);
				parameters.Add("@AssignedToUserID", AssignedToUserId);
			}

			if (!string.IsNullOrWhiteSpace(Tags))
			{
				// The tag string is resolved to tags of this instance. If none resolve, no tag
				// filter is added.
				var tags = TagUtils.GetTagsFromTagString(Tags, InstanceID);
				if (tags.Any())
				{
					// The tag IDs are ORed together, so a ticket that carries any one of them
					// matches.
					StringUtils.AddToBoth(" AND hdIssues.IssueID IN (SELECT IssueID FROM hdIssueTags WHERE " +
																tags.Select(x => " hdIssueTags.TagID=" + x.TagID).Aggregate((x, y) => x + " OR " + y) + ")",
						ref strsqlWhere, ref sqlWhereLight);
				}
			}

			strsql += strsqlWhere;

			// When grid custom fields exist, each ticket row is left-joined to its values for
			// those fields, and the wrapped SQL is handed to GetCustomVieldsPivotSqlString along
			// with the field IDs.
			if (CustomFields.Any())
			{
				strsql = @"select tickets.*, hdCustomFieldValues.FieldID, hdCustomFieldValues.Value as CFValue
					FROM (" + strsql + @") as tickets
					LEFT JOIN hdCustomFieldValues on hdCustomFieldValues.IssueID=tickets.IssueID AND FieldID in @GridCustomFields ";
				parameters.Add("GridCustomFields", CustomFields.Select(f => f.FieldID));

				strsql = GetCustomVieldsPivotSqlString(strsql, CustomFields.Select(x => x.FieldID));
			}

			using (var cn = DBUtils.GetNewOpenReportsConnection())
			{
				// The command gets a 300-second timeout. Rows come back as dynamic, so later code
				// reads columns by their SQL names.
				var issues = await cn.QueryAsync<dynamic>(strsql, parameters, commandTimeout: 300); ;

				Tickets = issues.AsList();

				lock (Tickets)
				{
					// LastComments is set on every row, to an empty string when comments are
					// hidden. Rendering reuses the open connection and makes one call per ticket.
					foreach (var x in Tickets)
					{
						if (ShowLastComments)
						{
							x.LastComments = HelpDesk.BusinessLayer.VariousUtils.RenderLastIssueCommentsForAReport(x.IssueID, NumberOfCommentsToShow, cn);
						}
						else
						{
							x.LastComments = "";
						}
					}
				}

				// The tag query reuses the same parameters object, so every parameter named in
				// sqlWhereLight has already been added above. It counts the filtered tickets per
				// tag.
				if (HttpContextHelper.Current != null) //only for UI requests 
				{
					TicketTags = DBUtils.Query<Tag>(cn, @"SELECT hdTags.TagID, hdTags.Name, COUNT(hdIssueTags.IssueID) as TicketCount
						FROM hdTags
						INNER JOIN hdIssueTags ON hdTags.TagID = hdIssueTags.TagID
						inner join hdissues WITH(NOLOCK) on hdIssues.issueid = hdissuetags.IssueID
						" + sqlWhereLight + @" AND hdTags.InstanceID=@InstanceID GROUP BY hdTags.TagID, hdTags.Name ORDER BY hdTags.Name", parameters);
				}

			} //end using new open connection

			// The chart dictionaries are recreated on each call, but the time totals below are
			// only ever added to.
			CategoriesChartData = new Dictionary<TicketCategory, int>();
			StatusChartData = new Dictionary<(int StatusID, string Status), int>();
			OriginChartData = new Dictionary<TicketOrigin, int>();
			PriorityChartData = new Dictionary<int, int>();
			OverdueChartData = new Dictionary<string, int>();

			foreach (var x in Tickets)
			{
				// Response time runs from IssueDate to StartDate, and duration from IssueDate to
				// ResolvedDate. Both are measured by TimeDiff with the instance settings, and only
				// tickets that have the end date contribute.
				TotalTimeSpent += TimeSpan.FromSeconds(x.TimeSpentInSeconds);
				if (x.StartDate != null)
					TotalResponseTime += Jitbit.Utils.DateTimeUtils.TimeDiff(settings, x.IssueDate, x.StartDate);
				if (x.ResolvedDate != null)
					TotalDuration += Jitbit.Utils.DateTimeUtils.TimeDiff(settings, x.IssueDate, x.ResolvedDate);

				TicketCategory cc = new ()
				{
					CategoryID = x.CategoryID,
					NameWithSection = x.Category
				};
				(int StatusID, string Status) cf = ((int)x.StatusID, (string)x.Status);
				TicketOrigin ch = (TicketOrigin)x.Origin;
				int cg = (int)x.Priority;
				string coso;

				// A ticket with no due date is Not set. A closed ticket is Overdue if it was due
				// before it was resolved. An open ticket is Overdue if it was due before the
				// instance's current time.
				if (x.DueDate == null)
				{
					coso = "Not set";
				}
				else
				{
					if (x.StatusID == TicketStatus.Closed) //closed
					{
						coso = x.DueDate < x.ResolvedDate ? "Overdue" : "In time";
					}
					else
					{
						coso = x.DueDate < Jitbit.Utils.DateTimeUtils.GetCurrTime(InstanceID) ? "Overdue" : "In time";
					}
				}

				// Each chart counts tickets per key, starting a key at 0 the first time it appears
				// and then adding one.
				if (!CategoriesChartData.ContainsKey(cc))
					CategoriesChartData[cc] = 0;
				CategoriesChartData[cc]++;


				if (!StatusChartData.ContainsKey(cf))
					StatusChartData[cf] = 0;
				StatusChartData[cf]++;

				if (!OriginChartData.ContainsKey(ch))
					OriginChartData[ch] = 0;
				OriginChartData[ch]++;

				if (!PriorityChartData.ContainsKey(cg))
					PriorityChartData[cg] = 0;
				PriorityChartData[cg]++;

				if (!OverdueChartData.ContainsKey(coso))
					OverdueChartData[coso] = 0;
				OverdueChartData[coso]++;
			}
		}//end search()
	}
}
