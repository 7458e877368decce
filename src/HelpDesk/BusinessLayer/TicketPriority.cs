/*
 * Supplies ticket priorities per instance: the standard ones, stored once for all instances and
 * named from localized resources, plus custom ones with IDs above 2 stored per instance.
 * GetPriorities loads both into a dictionary cached per instance for ten minutes, and adding or
 * deleting a custom priority drops that entry so the next read reloads it. Description and icon
 * lookups use resource text for standard IDs and cached names for custom ones.
 */
using Dapper;
using HelpDesk.Resources;
using Jitbit.Utils;
using Microsoft.AspNetCore.Html;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace HelpDesk.BusinessLayer {
	public class TicketPriority {
		public int PriorityID { get; set; }
		public string Name { get; set; }

		/// <summary>
		/// Standard IDs; anything above Critical is a custom priority.
		/// </summary>
		public const int Low = -1;
		public const int Normal = 0;
		public const int High = 1;
		public const int Critical = 2;

		static FastCache<int, Dictionary<int, TicketPriority>> _priorityCache = new FastCache<int, Dictionary<int, TicketPriority>>(20000);

		public static IEnumerable<TicketPriority> GetPriorities(int instanceId, bool skipStandardPriorities = false) {
			var dict = _priorityCache.GetOrAdd(instanceId, i => {
				// IDs below 3 are the shared standard rows, read for every instance.
				const string sql = @"SELECT PriorityID, Name FROM Priorities WHERE (PriorityID<3 OR InstanceID=@InstanceID)";

				using var cn = DBUtils.GetNewOpenConnection();
				var list = DBUtils.Query<TicketPriority>(cn, sql, new Params { ["InstanceID"] = i }).AsList();
				cn.Close();

				// Stored names of standard rows are replaced with text in the instance's language.
				foreach (var priority in list.Where(x => x.PriorityID < 3)) {
					priority.Name = GetPriorityDescription(priority.PriorityID, i);
				}

				return list.ToDictionary(p => p.PriorityID);
			}, TimeSpan.FromMinutes(10));

			// Skipping keeps only custom IDs, 3 and up.
			return skipStandardPriorities
				? dict.Values.Where(p => p.PriorityID > 2)
				: dict.Values;
		}

		public static void ResetCache(int instanceId) {
			_priorityCache.Remove(instanceId);
		}

		public static void DeleteCustomPriority(int instanceId, int priorityId) {
			// Tickets using the priority fall back to Normal before the row is deleted; the >2
			// guards keep standard priorities from being changed or removed.
			using var cn = DBUtils.GetNewOpenConnection();
			// remove custom-priority values
			cn.Execute("UPDATE hdIssues SET Priority=0 WHERE Priority=@priorityId AND Priority>2 AND InstanceID=@instanceId",
				new { priorityId, instanceId });

			//now, just remove the priority
			cn.Execute("DELETE FROM Priorities WHERE PriorityID=@priorityId AND PriorityID>2 AND InstanceID=@instanceId", new { priorityId, instanceId });

			ResetCache(instanceId);
		}

		public static int AddCustomPriority(int instanceId, string name) {
			ResetCache(instanceId);
			using var cn = DBUtils.GetNewOpenConnection();
			// @@IDENTITY comes back as decimal, hence the read as decimal and the cast to int.
			return (int)cn.ExecuteScalar<decimal>("INSERT INTO Priorities (InstanceID, Name) VALUES (@instanceId, @name) SELECT @@IDENTITY ",
				new { instanceId, name });
		}

		public static string GetPriorityDescription(int priority, int instanceId) {
			switch (priority) {
				case Low: return LangStrings.ResourceManager.Get("PriorityLow", instanceId);
				case Normal: return LangStrings.ResourceManager.Get("PriorityNormal", instanceId);
				case High: return LangStrings.ResourceManager.Get("PriorityHigh", instanceId);
				case Critical: return LangStrings.ResourceManager.Get("PriorityCritical", instanceId);
				default:
					// Loads the cache for the instance first so TryGet normally finds it; an
					// unknown ID gives an empty string.
					GetPriorities(instanceId);

					if (!_priorityCache.TryGet(instanceId, out var values))
						return "";

					return values.TryGetValue(priority, out var p) ? p.Name : "";
			}
		}

		public static HtmlString GetPriorityFaIcon(int priority, int instanceId) {
			switch (priority) {
				case Normal: return new HtmlString("<i class='fa fa-circle-o priority0'></i>");
				case High: return new HtmlString("<i class='fa fa-arrow-up priority1'></i>");
				case Critical: return new HtmlString("<i class='fa fa-exclamation-triangle priority2'></i>");
				case Low: return new HtmlString("<i class='fa fa-arrow-down priority-1'></i>");
				// Custom priorities show their name as encoded text instead of an icon.
				default: return new HtmlString(WebUtility.HtmlEncode(GetPriorityDescription(priority, instanceId)));
			}
		}
	}
}
