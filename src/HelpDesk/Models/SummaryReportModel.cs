/*
 * Carries the filter settings and computed chart and ticket data for a summary ticket report. The
 * viewer-aware constructor sets a default two-week window, turns on time tracking and loads the
 * custom fields the viewer may see. The static helpers wrap a query in a SQL PIVOT so that
 * custom-field rows become one column per field ID.
 */
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HelpDesk.Models
{
	[Serializable]
	public partial class SummaryReportModel : ReportByPeriod
	{
		public DateTime? DueDateFrom { get; set; }
		public DateTime? DueDateTo { get; set; }
		public DateTime? CloseDateFrom { get; set; }
		public DateTime? CloseDateTo { get; set; }
		public bool ShowLastComments { get; set; }
		public int NumberOfCommentsToShow { get; set; }

		public List<int> Categories { get; set; }
		public List<int> Statuses { get; set; }
		public int[] Priorities { get; set; }
		public TicketOrigin? Origin { get; set; }
		public List<int> Companies { get; set; }
		public int? DepartmentId { get; set; }
		public string Tags { get; set; }
		public int[] AssignedToUserId { get; set; }

		[System.Xml.Serialization.XmlIgnore]
		public IEnumerable<Tag> TicketTags
		{
			get;
			private set;
		} = Enumerable.Empty<Tag>();

		[System.Xml.Serialization.XmlIgnore]
		public Dictionary<TicketCategory, int> CategoriesChartData { get; private set; }

		[System.Xml.Serialization.XmlIgnore]
		public Dictionary<(int statusId, string statusName), int> StatusChartData { get; private set; }
		
		[System.Xml.Serialization.XmlIgnore]
		public Dictionary<int, int> PriorityChartData { get; private set; }
		
		[System.Xml.Serialization.XmlIgnore]
		public Dictionary<TicketOrigin, int> OriginChartData { get; private set; }
		
		[System.Xml.Serialization.XmlIgnore]
		public Dictionary<string, int> OverdueChartData { get; private set; }

		int _instanceId;

		public List<CustomFieldInfo> CustomFields { get; set; }
		public string CategoryChartJson;
		public TimeSpan TotalTimeSpent = TimeSpan.Zero;
		public TimeSpan TotalResponseTime = TimeSpan.Zero;
		public TimeSpan TotalDuration = TimeSpan.Zero;
		
		[System.Xml.Serialization.XmlIgnore]
		public List<dynamic> Tickets { get; set; }
		
		public int InstanceID
		{
			get { return _instanceId; }
			set
			{
				_instanceId = value;
				// Every assignment reloads CustomFields at admin access level, replacing any list
				// loaded before it.
				CustomFields = BusinessLayer.CustomFields.GetCustomFields(InstanceID, AccessType.ForAdminsOnly, false, 0, CustomFieldUsageType.Ticket);
			}
		}

		public int CurrentUserID { get; set; }

		public SummaryReportModel() : base()
		{
			// Tickets starts as an empty list rather than null.
			Tickets = Enumerable.Empty<object>().ToList();
			DateTo = null;// set it to NULL otherwise DateTime.Now would be used in queries, and we don't need it if timespan and duration are unavailable
			CloseDateFrom = null;
			CloseDateTo = null;
			ShowLastComments = false;
			NumberOfCommentsToShow = 2;
			Categories = new List<int>();
			Statuses = new List<int>();
			Companies = new List<int>();
			AllowAllUnclosedPeriod = true;
		}

		public SummaryReportModel(int instanceId, int viewerUserId)
			: this()
		{
			CurrentUserID = viewerUserId;
			// This must run before the restricted lookup below, because this setter overwrites
			// CustomFields.
			InstanceID = instanceId;

			WithTime = true;

			// Outside an HTTP request, or when the current user is an admin, the admin-level list
			// from the setter stays. Otherwise the access level follows the role of CurrentUserID,
			// and the result is limited to the current user's allowed tech categories.
			if (HttpContextHelper.Current != null && !UserUtils.IsCurrentUserAdmin())
			{
				CustomFields = BusinessLayer.CustomFields.GetCustomFieldsFromDB(
					InstanceID,
					UserUtils.IsAdmin(CurrentUserID) ? AccessType.ForAdminsOnly : (UserUtils.IsTech(CurrentUserID) ? AccessType.ForTechsAndAdmins : AccessType.ForEveryone),
					false,
					[CustomFieldUsageType.Ticket],
					UserUtils.CurrentUserInfo.GetAllowedTechCategories().ToArray());
			}

			// The default window starts 14 days before the instance's current time.
			DateFrom = DateTimeUtils.GetCurrTime(instanceId).AddDays(-14);//two weeks ago!
		}

		/// <summary>
		/// Wraps the builder in place, and the inner query must yield FieldID and CFValue. Example:
		/// "Q" with IDs 5 and 7 becomes "select * from (Q) src PIVOT (max(CFValue) for FieldID in (
		/// [5],[7]) ) piv".
		/// </summary>
		public static void GetCustomVieldsPivotSqlString(StringBuilder sql, IEnumerable<int> fieldIdsToPivot)
		{
			// With no IDs the builder is left unchanged.
			if (!fieldIdsToPivot.Any()) { return; }
			char sep = ' ';
			sql.Insert(0, "select * from (").Append(") src PIVOT (max(CFValue) for FieldID in (");
			foreach (var field in fieldIdsToPivot)
			{
				sql.Append(sep).Append('[').Append(field).Append(']');
				sep = ',';
			}
			sql.Append(") ) piv");
		}

		public static string GetCustomVieldsPivotSqlString(string sql, IEnumerable<int> fieldIdsToPivot)
		{
			// Returns the input string as is when there are no IDs.
			if (!fieldIdsToPivot.Any()) { return sql; }
			var sb = new StringBuilder(sql);
			GetCustomVieldsPivotSqlString(sb, fieldIdsToPivot);
			return sb.ToString();
		}
	}
}
