/*
 * Models for searching, viewing, saving and reporting on help-desk assets, all built on AssetInfo,
 * which holds one asset row. SearchAssetsModel turns its filled-in filter properties into a string
 * of SQL AND conditions with Dapper parameters and hands both to AssetsGridModel.
 * ViewAssetModel.Create loads one asset with its users, custom fields, attachments, log, tags and
 * tickets. SaveToDB either inserts the asset or diffs it against the stored row and writes an HTML
 * change log. AssetReportModel groups active assets by type, manufacturer or supplier and totals
 * their counts, quantities and tickets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Net;
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using MapDataReader;
using Microsoft.Data.SqlClient;

namespace HelpDesk.Models;

public class SearchAssetsModel : AssetInfo
{
	public string Query { get; set; }//search all db fileds
	public int? AssignedToUserID { get; set; }
	public int? AssignedToCompanyID { get; set; }
	public int? AssignedToDepartmentID { get; set; }

	public Dictionary<int, object> CustomFieldValues { get; set; }

	public AssetsGridModel Grid { get; set; }

	public bool ResultsInCsv { get; set; }
	
	/// <summary>
	/// Starts with an empty dictionary, so Search can always loop over the custom field filters
	/// without a null check.
	/// </summary>
	public SearchAssetsModel()
	{
		CustomFieldValues = new Dictionary<int, object>();
	}

	/// <summary>
	/// Builds only a fragment of conditions, each beginning with AND, so the grid can append it to
	/// its own WHERE clause; a property left at 0, null or empty adds no condition.
	/// </summary>
	public void Search(int instanceId)
	{
		Grid = new AssetsGridModel(instanceId);

		var p = new DynamicParameters();
		// Exposes every public property as a parameter; the text filters below re-add their names
		// with wildcard values so LIKE matches anywhere in the column.
		p.AddDynamicParams(this);

		// Always applied: with Disabled left false, only active assets are returned.
		var sql = $" AND hdAssets.Disabled=@Disabled ";

		if (!string.IsNullOrEmpty(Query))
		{
			sql += " AND (hdAssets.ModelName like @Query OR hdAssets.Location like @Query OR hdAssets.SerialNumber like @Query) ";
			p.Add("@Query", "%" + Query + "%");
		}

		if (TypeID != 0)
		{
			sql += " AND hdAssets.TypeID=@TypeID ";
		}

		if (ManufacturerID != 0)
		{
			sql += " AND hdAssets.ManufacturerID=@ManufacturerID ";
		}

		if (SupplierID != 0)
		{
			sql += " AND hdAssets.SupplierID=@SupplierID ";
		}

		if (!string.IsNullOrEmpty(ModelName))
		{
			sql += " AND hdAssets.ModelName like @ModelName ";
			p.Add("@ModelName", "%" + ModelName + "%");
		}

		if (!string.IsNullOrEmpty(Location))
		{
			sql += " AND hdAssets.Location like @Location ";
			p.Add("@Location", "%" + Location + "%");
		}

		if (!string.IsNullOrEmpty(Comments))
		{
			sql += " AND hdAssets.Comments like @Comments ";
			p.Add("@Comments", "%" + Comments + "%");
		}

		// The user, company and department filters match through hdAssetUsers assignments; the
		// company filter also matches assets whose own CompanyID is that company.
		if (AssignedToUserID != null)
		{
			sql +=
				" AND hdAssets.ItemID IN (SELECT ItemID FROM hdAssetUsers WHERE UserID=@AssignedToUserID)";
		}

		if (AssignedToCompanyID != null)
		{
			sql +=
				" AND (hdAssets.CompanyID=@AssignedToCompanyID OR hdAssets.ItemID IN (SELECT ItemID FROM hdAssetUsers WHERE UserID IN (SELECT UserID FROM hdUsers WHERE InstanceID=@InstanceID AND CompanyID=@AssignedToCompanyID))) ";
		}

		if (AssignedToDepartmentID != null)
		{
			sql +=
				" AND hdAssets.ItemID IN (SELECT ItemID FROM hdAssetUsers WHERE UserID IN (SELECT UserID FROM hdUsers WHERE DepartmentID=@AssignedToDepartmentID) )";
		}

		// Each key adds one IN subquery, with parameter names suffixed by the field ID so several
		// fields never collide. For field 7 of type Text with value "abc", this yields "AND
		// hdAssets.ItemID IN (SELECT ItemID ... WHERE FieldID=@FieldID7 AND (CAST(Value as
		// varchar(max)) LIKE @value7))" with @value7 = "%abc%".
		foreach (var fieldId in CustomFieldValues.Keys)
		{
			sql += $"\n AND hdAssets.ItemID IN (SELECT ItemID FROM hdCustomFieldValuesForAssets WHERE FieldID=@FieldID{fieldId} ";

			p.Add("@FieldID" + fieldId, fieldId);

			var fieldType = CustomFields.GetFieldType(fieldId);

			if (fieldType == CustomFieldType.Date || fieldType == CustomFieldType.DateAndTime)
			{
				// The stored value must be a DateRange for date fields and a bool for checkboxes,
				// or these casts throw.
				var value = (DateRange)CustomFieldValues[fieldId];

				//unfortunetelly we store dates in string format... need a better way to query it
				sql +=
					$" AND (cast(hdCustomFieldValuesForAssets.Value as datetime) BETWEEN @dateFrom{fieldId} and @dateTo{fieldId}) ";

				// Both ends are sent as yyyy-MM-dd strings, so they carry no time of day.
				p.Add($"@dateFrom{fieldId}", value.From.ToString("yyyy-MM-dd"));
				p.Add($"@dateTo{fieldId}", value.To.ToString("yyyy-MM-dd"));
			}
			else if (fieldType == CustomFieldType.Checkbox)
			{
				// Only a literal 1 or 0 is inlined, chosen from the bool, so no caller text enters
				// the SQL here.
				sql += " AND (cast(hdCustomFieldValuesForAssets.Value as bit) = " +
				       (((bool)CustomFieldValues[fieldId]) ? "1" : "0") + ") ";
			}
			else if (fieldType == CustomFieldType.MultilineText || fieldType == CustomFieldType.Text)
			{
				sql += $" AND (CAST(hdCustomFieldValuesForAssets.Value as varchar(max)) LIKE @value{fieldId}) ";

				p.Add($"@value{fieldId}", "%" + CustomFieldValues[fieldId]?.ToString() + "%");
			}
			else if (fieldType == CustomFieldType.Number)
			{
				sql += $" AND (hdCustomFieldValuesForAssets.Value=@value{fieldId}) ";
				p.Add($"@value{fieldId}", CustomFieldValues[fieldId], dbType: DbType.Decimal);
			}
			else if (fieldType == CustomFieldType.SelectionCombo)
			{
				// Selection fields are matched by option ID, not by stored text.
				sql += $" AND (hdCustomFieldValuesForAssets.OptionID=@value{fieldId}) ";
				p.Add($"@value{fieldId}", CustomFieldValues[fieldId]);
			}
			else
			{
				sql += $" AND (hdCustomFieldValuesForAssets.Value=@value{fieldId}) ";
				p.Add($"@value{fieldId}", CustomFieldValues[fieldId]);
			}

			// Closes the IN subquery opened at the start of this loop pass.
			sql += ")";
		}

		Grid.GetAssetsFromDB(sql, "ModelName", p, ResultsInCsv);
	}
}

/// <summary>
/// The attribute asks MapDataReader to generate a mapper that fills this class from a data reader.
/// </summary>
[GenerateDataReaderMapper]
public class AssetInfo
{
	public int ItemID { get; set; }
	public string Manufacturer { get; set; }
	public string Supplier { get; set; }
	[Required]
	public string ModelName { get; set; }
	public int TypeID { get; set; }
    public string Type { get; set; }
    public int ManufacturerID { get; set; }
	public int SupplierID { get; set; }

	/// <summary>
	/// Keeps an empty posted value as "" instead of null during model binding.
	/// </summary>
	[DisplayFormat(ConvertEmptyStringToNull = false)]
	public string SerialNumber { get; set; }
	[DisplayFormat(ConvertEmptyStringToNull = false)]
	public string Location { get; set; }
	[DisplayFormat(ConvertEmptyStringToNull = false)]
	public string Comments { get; set; }

	public int Quantity { get; set; }
	public int TicketCount { get; set; }
	public string Company { get; set; }
	public int? CompanyID { get; set; }

	public bool Disabled { get; set; }
}

public class ViewAssetModel : AssetInfo
{
	/// <summary>
	/// Filled by Create from Assets.GetTicketsForAsset.
	/// </summary>
	public IEnumerable<object> Tickets = Enumerable.Empty<object>();
	public IEnumerable<IUserInfoLiteForJson> AssignedUsers { get; set; } = Enumerable.Empty<UserInfo>();
	public IEnumerable<TicketCustomField> Fields { get; set; } = Enumerable.Empty<TicketCustomField>();
	public IEnumerable<FileAttachment> Attachments { get; set; } = Enumerable.Empty<FileAttachment>();
	public IEnumerable<LogEntry> LogEntries { get; set; } = Enumerable.Empty<LogEntry>();
	public IEnumerable<Tag> Tags { get; set; } = Enumerable.Empty<Tag>();
	public ViewAssetModel() { }

	/// <summary>
	/// A Type, Manufacturer or Supplier name given without an ID is first resolved to an existing
	/// or new ID. If any ID is still negative, nothing is saved and no error is raised.
	/// </summary>
	public void SaveToDB(int instanceId)
	{
		if (TypeID <= 0 && !string.IsNullOrEmpty(Type))
		{
			TypeID = Assets.GetOrCreateType(Type, instanceId);
		}

		if (ManufacturerID <= 0 && !string.IsNullOrEmpty(Manufacturer))
		{
			ManufacturerID = Assets.GetOrCreateManufacturer(Manufacturer, instanceId);
		}

		if (SupplierID <= 0 && !string.IsNullOrEmpty(Supplier))
		{
			SupplierID = Assets.GetOrCreateSupplier(Supplier, instanceId);
		}

		if (TypeID < 0 || SupplierID < 0
		               || ManufacturerID < 0)
		{
			return;
		}

		// ItemID 0 means a new asset: insert it, then log its creation under the current user.
		if (ItemID == 0)
		{
			ItemID = Assets.AddAssetItem(ModelName, ManufacturerID, TypeID, SupplierID, Quantity,
					SerialNumber, Location, Comments, instanceId, CompanyID);

			Assets.AddAssetLogEntry(ItemID, UserUtils.CurrentUserID, "created the asset");
		}
		else
		{
			// Loading the stored row scoped to the instance is the only instance check before
			// UpdateAssetItem; an asset not found in this instance is silently left unchanged.
			var initialValues = GetAssetInfoById(ItemID, instanceId);

			if (initialValues == null)
			{
				return;
			}

			// Collects one HTML line per changed field, with user text HTML-encoded. A new name
			// and a quantity of 5 log "edited the asset<br>name changed to 'X'<br>quantity changed
			// to '5'" once the trailing <br> is trimmed.
			var changes = "";

			if (ModelName != initialValues.ModelName)
			{
				changes += "name changed to '" + WebUtility.HtmlEncode(ModelName) + "'<br>";
			}

			if (ManufacturerID != initialValues.ManufacturerID)
			{
				changes += "manufacturer changed to '" + WebUtility.HtmlEncode(Assets.GetManufacturer(ManufacturerID)) + "'<br>";
			}

			if (TypeID != initialValues.TypeID)
			{
				changes += "type changed to '" + WebUtility.HtmlEncode(Assets.GetType(TypeID)) + "'<br>";
			}

			if (SupplierID != initialValues.SupplierID)
			{
				changes += "supplier changed to '" + WebUtility.HtmlEncode(Assets.GetSupplier(SupplierID)) + "'<br>";
			}

			if (Quantity != initialValues.Quantity)
			{
				changes += "quantity changed to '" + Quantity + "'<br>";
			}

			// Null and empty strings count as equal, so an unchanged field bound as "" from a form
			// is not logged as a change.
			if ((SerialNumber ?? "") != (initialValues.SerialNumber ?? ""))
			{
				changes += "serial number changed to '" + WebUtility.HtmlEncode(SerialNumber) + "'<br>";
			}

			if ((Location ?? "") != (initialValues.Location ?? ""))
			{
				changes += "location changed to '" + WebUtility.HtmlEncode(Location) + "'<br>";
			}

			if ((Comments ?? "") != (initialValues.Comments ?? ""))
			{
				changes += "comments changed to '" + WebUtility.HtmlEncode(Comments) + "'<br>";
			}

			if (CompanyID != initialValues.CompanyID)
			{
				changes += "company changed to '" +
				           (CompanyID != null ? WebUtility.HtmlEncode(UserUtils.GetCompanyNameById(CompanyID.Value, instanceId)) : "") +
				           "'<br>";
			}


			Assets.UpdateAssetItem(ItemID, ModelName, ManufacturerID, TypeID, SupplierID, Quantity, SerialNumber,
				Location, Comments, CompanyID);

			// The row is always updated, but a log entry is written only when a compared field
			// changed.
			if (changes != "")
			{
				Assets.AddAssetLogEntry(ItemID, UserUtils.CurrentUserID, "edited the asset<br>" + StringUtils.TrimEndString(changes, "<br>"));
			}
		}
	}

	/// <summary>
	/// One AssetLog row, with the originator's user name joined from hdUsers.
	/// </summary>
	public class LogEntry
	{
		public string Username { get; set; }
		public string Description { get; set; }
		public DateTime EntryDate { get; set; }
	}

	/// <summary>
	/// Returns null both for id 0, which means a new asset, and for an asset not found in this
	/// instance.
	/// </summary>
	public static ViewAssetModel Create(int id, int instanceId)
	{
		if (id == 0)
		{
			return null; //creating a new asset
		}

		var model = new ViewAssetModel { ItemID = id };

		var item = GetAssetInfoById(model.ItemID, instanceId);

		if (item == null) return null;

		PropMapper.CopyTo(item, model);

		// One connection serves the users, attachments and log queries; the log is ordered newest
		// first by LogID.
		using (var conn = DBUtils.GetNewOpenConnection())
		{
			model.AssignedUsers = conn.Query<UserInfo>(
				@"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.LastName, hdUsers.FirstName FROM hdAssetUsers
				INNER JOIN hdUsers ON hdAssetUsers.UserID = hdUsers.UserID
				WHERE hdAssetUsers.ItemID=@ItemID ORDER BY hdUsers.UserName", new { ItemID = model.ItemID });

			model.Fields =
				CustomFields.GetFieldValuesForObject(model.ItemID, true, instanceId, CustomFieldUsageType.Asset);

			model.Attachments = conn.Query<FileAttachment>(@"SELECT UserID, FileID, FileName, GoogleDriveUrl, AssetID, InstanceID
				FROM hdFileAttachments WITH(FORCESEEK) WHERE AssetID=@AssetID ORDER BY FileName",
				new { AssetID = model.ItemID });

			model.LogEntries = conn.Query<LogEntry>(@"SELECT Username, Description, EntryDate
										FROM AssetLog
										JOIN hdUsers ON hdUsers.UserID = AssetLog.OriginatorID
										WHERE ItemID = @itemId
										ORDER BY LogID desc", new { itemId = model.ItemID });
		}

		model.Tags = TagUtils.GetAssetTags(model.ItemID);
		model.Tickets = Assets.GetTicketsForAsset(model.ItemID);

		return model;
	}


	/// <summary>
	/// Returns an empty AssetInfo for id 0 and null when no row matches in the instance. Only the
	/// Manufacturer and Company names are joined, so Supplier and Type stay null.
	/// </summary>
	private static AssetInfo GetAssetInfoById(int itemId, int instanceId)
	{
		if (itemId == 0) return new AssetInfo();

		using (var conn = DBUtils.GetNewOpenConnection())
		{
			return conn.Query<AssetInfo>(@"SELECT hdAssets.ItemID, hdAssets.ModelName, hdAssetManufacturers.Name as Manufacturer,
						hdAssets.TypeID, hdAssets.ManufacturerID, hdAssets.SupplierID, hdAssets.SerialNumber, hdAssets.Location,
						hdAssets.Comments, hdAssets.Quantity,
						hdCompanies.Name AS Company, hdAssets.CompanyID, hdAssets.Disabled
					FROM hdAssets
					LEFT JOIN hdAssetManufacturers ON hdAssetManufacturers.ManufacturerID=hdAssets.ManufacturerID
					LEFT JOIN hdCompanies ON hdAssets.CompanyID = hdCompanies.CompanyID
					WHERE ItemID=@itemId AND hdAssets.InstanceID=@instanceId",
				new { itemId, instanceId }).FirstOrDefault();
		}
	}
}

public class AssetReportModel
{
	/// <summary>
	/// The Description texts are display labels; the member names match the hdAssets columns
	/// grouped on.
	/// </summary>
	public enum GroupByType
	{
		[Description("Type")] TypeID,
		[Description("Manufacturer")] ManufacturerID,
		[Description("Supplier")] SupplierID,
	}

	/// <summary>
	/// One report group: DataName and DataID come from the chosen grouping, Count is the number of
	/// assets, TotalQuantity sums their Quantity and TicketCount sums their per-asset ticket
	/// counts.
	/// </summary>
	public class AssetReportRow
	{
		public string DataName;
		public int DataID;
		public int Count;
		public int TotalQuantity;
		public int TicketCount;
	}

	public GroupByType GroupBy { get; set; }

	public List<AssetReportRow> Results { get; private set; } = new();

	/// <summary>
	/// Picks the name and ID columns plus the join for the grouping. The INNER JOIN leaves out
	/// assets whose group ID has no matching row.
	/// </summary>
	public void BuildReport(int instanceId)
	{
		var from = "";
		var cols = "";

		switch (GroupBy)
		{
			case GroupByType.TypeID:
				cols = " hdAssetTypes.Name AS DataName, hdAssets.TypeID AS DataID ";
				from = " INNER JOIN hdAssetTypes ON hdAssets.TypeID=hdAssetTypes.TypeID ";
				break;
			case GroupByType.ManufacturerID:
				cols += " hdAssetManufacturers.Name AS DataName, hdAssets.ManufacturerID AS DataID ";
				from = " INNER JOIN hdAssetManufacturers ON hdAssets.ManufacturerID=hdAssetManufacturers.ManufacturerID ";
				break;
			case GroupByType.SupplierID:
				cols = " hdAssetSuppliers.Name AS DataName, hdAssets.SupplierID AS DataID ";
				from = " INNER JOIN hdAssetSuppliers ON hdAssets.SupplierID=hdAssetSuppliers.SupplierID ";
				break;
		}

		// The CTE counts tickets per asset across hdAssetsIssues and is LEFT JOINed, so assets
		// without tickets still count. GROUP BY reuses cols with the aliases removed; for TypeID
		// it becomes "hdAssetTypes.Name , hdAssets.TypeID".
		var sql = $@"
				WITH TicketCounts (ItemID, Count)
				AS (
					SELECT AssetID, COUNT(IssueID) FROM hdAssetsIssues GROUP BY AssetID
				)

				SELECT {cols}, COUNT(hdAssets.ItemID) AS Count, SUM(hdAssets.Quantity) AS TotalQuantity, SUM(TicketCounts.Count) AS TicketCount
				FROM hdAssets {from}
				LEFT JOIN TicketCounts ON TicketCounts.ItemID=hdAssets.ItemID
				WHERE hdAssets.InstanceID=@InstanceID AND Disabled=0 GROUP BY {cols.Replace("AS DataName", "").Replace("AS DataID", "")}";


		using (var conn = DBUtils.GetNewOpenConnection())
		{
			Results = conn.Query<AssetReportRow>(sql, new { InstanceID = instanceId });
		}
	}
}
