/*
 * Builds a filtered, sorted and optionally paged list of assets for one instance. The constructor
 * turns each optional argument into a SQL fragment starting with " AND", appended to one filter
 * string, and adds the matching Dapper parameter. It then hands the filter, an ORDER BY column
 * ordinal and the parameters to Grid.GetAssetsFromDB. Paging happens in memory afterwards, and the
 * tags of all assets are loaded for the tag filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HelpDesk.BusinessLayer;
using Dapper;
using Jitbit.Utils;

namespace HelpDesk.Models
{
	public class AssetsModel
	{
		public int? AssignedToUserId { get; private set; }
		public int? AssignedToCompanyId { get; private set; }
		public int? AssignedToDepartmentId { get; private set; }
		public int? AssignedToTicketId { get; private set; }
		public AssetsGridModel Grid { get; set; }
		// legacy filters
		public bool ShowDisabled { get; set; }

		// Change this const if you add/remove columns in the "ALL ITEMS" Administrator Grid
		public const int COLUMN_COUNT = 16;
		/// <summary>
		/// Page size for the in-memory paging at the end of the constructor.
		/// </summary>
		private const int _PAGE_SIZE = 50;

		public IEnumerable<Tag> Tags { get; set; }

		public AssetsModel(int instanceId, int? page = null, int sortBy = 1,
			int? assignedToUserId = null, int? assignedToCompanyId = null, int? assignedToDepartmentId = null,
			bool showDisabled = false, int? tagId = null, bool includeAllCustomFields = false, 
			int? assignedToTicketId = null, string namePrefix = null, int? supplierId = null, int? manufacturerId = null, int? typeId = null)
		{
			// The grid is created first because the sort range check below needs its Fields count.
			Grid = new AssetsGridModel(instanceId) { CurrentPage = page, TagId = tagId };

			var filter = "";
			var parameters = new DynamicParameters();

			AssignedToUserId = assignedToUserId;
			if (assignedToUserId != null)
			{
				// Assets are tied to users through the hdAssetUsers link table.
				filter += " AND hdAssets.ItemID IN (SELECT ItemID FROM hdAssetUsers WHERE UserID=@assignedToUserId)";
				parameters.Add("@assignedToUserId", assignedToUserId.Value);
			}

			AssignedToCompanyId = assignedToCompanyId;
			if (assignedToCompanyId != null)
			{
				// Matches assets owned by the company directly, or assigned to any user of that
				// company in this instance.
				filter += " AND (hdAssets.CompanyID=@assignedToCompanyId OR hdAssets.ItemID IN (SELECT ItemID FROM hdAssetUsers WHERE UserID IN (SELECT UserID FROM hdUsers WHERE InstanceID=@InstanceID AND CompanyID=@assignedToCompanyId))) ";
				parameters.Add("@assignedToCompanyId", assignedToCompanyId.Value);
			}


			AssignedToDepartmentId = assignedToDepartmentId;
			if (assignedToDepartmentId != null)
			{
				filter += " AND hdAssets.ItemID IN (SELECT ItemID FROM hdAssetUsers WHERE UserID IN (SELECT UserID FROM hdUsers WHERE InstanceID=@InstanceID AND DepartmentID=@assignedToDepartmentId) )";
				parameters.Add("@assignedToDepartmentId", assignedToDepartmentId.Value);
			}

			AssignedToTicketId = assignedToTicketId;
			if (assignedToTicketId.HasValue)
			{
				filter += " AND hdAssets.ItemID IN (SELECT AssetID FROM hdAssetsIssues WHERE IssueID=@assignedToTicketId )";
				parameters.Add("@assignedToTicketId", assignedToTicketId.Value);
			}


			if (manufacturerId.HasValue)
			{
				filter += " AND hdAssets.ManufacturerID=@manufacturerId";
				parameters.Add("@manufacturerId", manufacturerId.Value);
			}

			if (supplierId.HasValue)
			{
				filter += " AND hdAssets.SupplierID=@supplierId";
				parameters.Add("@supplierId", supplierId.Value);
			}

			if (typeId.HasValue)
			{
				filter += " AND hdAssets.TypeID=@typeId";
				parameters.Add("@typeId", typeId.Value);
			}

			// Whitespace-only or short prefixes are ignored, so at least three characters are
			// needed; "Del" becomes the pattern "Del%".
			if (!string.IsNullOrWhiteSpace(namePrefix) && namePrefix.Length > 2)
			{
				filter += " AND hdAssets.ModelName LIKE @namePrefix";
				parameters.Add("@namePrefix", namePrefix + "%");
			}


			//legacy filters
			ShowDisabled = showDisabled;
			// This condition is always appended, so the grid shows either only disabled or only
			// enabled assets, never both.
			filter += ShowDisabled ? " AND hdAssets.Disabled=1 " : " AND hdAssets.Disabled=0 ";

			//sort
			var orderBy = "1"; //order by must be APPENDED
			// sortBy is a 1-based column ordinal whose sign gives the direction. With 16 fixed
			// columns and 4 custom fields, -3 gives "3 DESC"; 0 or 21 falls back to "1" ascending.
			if (sortBy != 0 && Math.Abs(sortBy) <= COLUMN_COUNT + Grid.Fields.Count())
			{
				orderBy = (Math.Abs(sortBy)).ToString() + (sortBy < 0 ? " DESC" : "");
			}

			Grid.GetAssetsFromDB(filter, orderBy, parameters, includeAllCustomFields);

			if (page.HasValue)
			{
				// Ceiling division on the full result before it is cut down: 101 assets gives (101
				// + 49) / 50 = 3 pages.
				Grid.PageCount = (Grid.Assets.Count() + _PAGE_SIZE - 1) / _PAGE_SIZE;
				// page is 1-based here, so page 1 is passed as 0.
				Grid.Assets = Grid.Assets.GetPage(_PAGE_SIZE, page.Value - 1);
			}

			// this is for tag filter
			Tags = TagUtils.GetTagsForAllAssets(instanceId);

		}
	}
}
