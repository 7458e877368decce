/*
 * Serves each instance's ticket statuses from two per-instance caches kept ten minutes after
 * loading: the status list, with built-in names localized, and the StatusID-to-CategoryID lookup.
 * GetStatuses and IsStatusAllowed combine the two to tell which custom statuses a category may
 * use. Deletion and reordering write straight to the database and then drop both caches through
 * ResetCaches, so the next read reloads.
 */
using Dapper;
using HelpDesk.Resources;
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer
{
	public static class TicketStatuses
	{
		static FastCache<int, List<TicketStatus>> _statusCache = new(20_000);
		//StatusCategories rows of an instance's statuses: a custom status with no rows is allowed in every category
		static FastCache<int, ILookup<int, int>> _statusCategoriesCache = new(20_000);

		//built-in and custom statuses of the instance in their display order; the built-in names are localized
		public static List<TicketStatus> GetAvailableStatuses(int instanceId, bool showDeletedStatus = false)
		{
			var list = _statusCache.GetOrAdd(instanceId, i =>
			{
				using var cn = DBUtils.GetNewOpenConnection();
				// StatusID<=3 takes the rows shared by every instance, including a Deleted (-1)
				// row if one exists. The rest are the instance's own rows, in the admin's
				// drag-and-drop order with ties broken by id.
				var statuses = DBUtils.Query<TicketStatus>(cn, @"SELECT StatusID, Name, ButtonCaption, AccessType, StopTimeSpent, Color FROM hdStatus
					WHERE StatusID<=3 OR InstanceID=@instanceId ORDER BY OrderByNumber, StatusID", new { instanceId = i });
				// The stored names of built-in rows are replaced, before caching, by the
				// instance's localized strings; a null from the resource lookup keeps the stored
				// name.
				foreach (var s in statuses.Where(s => s.StatusID <= TicketStatus.Closed))
					s.Name = GetBuiltInName(s.StatusID, i) ?? s.Name;
				return statuses;
			}, TimeSpan.FromMinutes(10));

			// With showDeletedStatus the cached list itself is returned, so callers must not
			// change it; without it a new filtered list leaves out the Deleted row.
			return showDeletedStatus ? list : list.Where(s => s.StatusID != TicketStatus.Deleted).ToList();
		}

		//custom statuses allowed in the category
		public static List<TicketStatus> GetStatuses(int instanceId, int categoryId)
		{
			var categories = _statusCategoriesCache.GetOrAdd(instanceId, i =>
			{
				using var cn = DBUtils.GetNewOpenConnection();
				// Reads only rows of this instance's custom statuses; the lookup maps each
				// StatusID to all its CategoryIDs.
				return cn.Query<(int StatusID, int CategoryID)>(@"SELECT StatusID, CategoryID FROM StatusCategories
					WHERE StatusID IN (SELECT StatusID FROM hdStatus WHERE InstanceID=@instanceId)", new { instanceId = i })
					.ToLookup(x => x.StatusID, x => x.CategoryID);
			}, TimeSpan.FromMinutes(10));

			// Keeps custom statuses only (id above Closed). A status with no StatusCategories rows
			// passes for any category, one with rows only when categoryId is among them. Example:
			// status 7 with rows for categories 2 and 5 shows for category 5 but not for category
			// 3.
			return GetAvailableStatuses(instanceId)
				.Where(s => s.StatusID > TicketStatus.Closed && (!categories.Contains(s.StatusID) || categories[s.StatusID].Contains(categoryId)))
				.ToList();
		}

		public static TicketStatus GetStatus(int statusId, int instanceId)
		{
			// Searches the list that still holds the Deleted row, so a deleted ticket's status
			// resolves too; an unknown id gives null.
			return GetAvailableStatuses(instanceId, true).FirstOrDefault(s => s.StatusID == statusId);
		}

		//the localized name of a built-in status, otherwise the name given
		public static string GetStatusName(int statusId, string statusName)
		{
			// Reads the LangStrings properties directly, while GetBuiltInName asks the resource
			// manager for the instance's strings.
			switch (statusId)
			{
				case TicketStatus.New: return LangStrings.New;
				case TicketStatus.InProgress: return LangStrings.StatusInProgress;
				case TicketStatus.Closed: return LangStrings.StatusClosed;
				case TicketStatus.Deleted: return LangStrings.Deleted;
			}
			return statusName;
		}

		static string GetBuiltInName(int statusId, int instanceId)
		{
			switch (statusId)
			{
				// Only built-in ids reach this from the cache loader; null for any other id keeps
				// the stored name.
				case TicketStatus.New: return LangStrings.ResourceManager.Get("New", instanceId);
				case TicketStatus.InProgress: return LangStrings.ResourceManager.Get("StatusInProgress", instanceId);
				case TicketStatus.Closed: return LangStrings.ResourceManager.Get("StatusClosed", instanceId);
				case TicketStatus.Deleted: return LangStrings.ResourceManager.Get("Deleted", instanceId);
			}
			return null;
		}

		//built-in statuses are allowed everywhere, a custom one where its categories allow it
		public static bool IsStatusAllowed(int statusId, int categoryId, int instanceId)
		{
			// Every id up to Closed passes with no lookup, negative ids such as Deleted included.
			if (statusId <= TicketStatus.Closed)
				return true;
			// Goes through the category cache, so a change to StatusCategories shows here only
			// after ResetCaches or the ten-minute expiry.
			return GetStatuses(instanceId, categoryId).Any(s => s.StatusID == statusId);
		}

		//tickets in the deleted status go back to "in progress"
		public static void DeleteCustomStatus(int statusId, int instanceId)
		{
			if (statusId <= TicketStatus.Closed)
				return;

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// The InstanceID filter turns an id of another instance into a no-op: no row
				// deleted means nothing else is touched and the caches stay.
				if (cn.Execute("DELETE FROM hdStatus WHERE StatusID=@statusId AND InstanceID=@instanceId", new { statusId, instanceId }) == 0)
					return;
				cn.Execute("DELETE FROM StatusCategories WHERE StatusID=@statusId", new { statusId });
				// Tickets still in the removed status move to In Progress, so none points at a
				// missing status row.
				cn.Execute("UPDATE hdIssues SET StatusID=@inProgress WHERE StatusID=@statusId AND InstanceID=@instanceId",
					new { inProgress = TicketStatus.InProgress, statusId, instanceId });
			}
			ResetCaches(instanceId);
		}

		public static void ChangeOrderAfterDragAndDrop(int[] orderedStatusIds, int instanceId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// Positions are 1-based in array order. Ids left out of the array keep their old
				// OrderByNumber, and ids of another instance match no row.
				for (int i = 0; i < orderedStatusIds.Length; i++)
					cn.Execute("UPDATE hdStatus SET OrderByNumber=@order WHERE StatusID=@statusId AND InstanceID=@instanceId",
						new { order = i + 1, statusId = orderedStatusIds[i], instanceId });
			}
			ResetCaches(instanceId);
		}

		public static void ResetCaches(int instanceId)
		{
			// Both caches go together because GetStatuses reads both of them.
			_statusCache.Remove(instanceId);
			_statusCategoriesCache.Remove(instanceId);
		}
	}
}
