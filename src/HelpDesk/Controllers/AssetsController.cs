/*
 * Serves the asset inventory pages: a filtered list, create and edit forms, bulk actions, CSV
 * import and export, lookup lists for autocomplete, and tagging. OnActionExecuting gates every
 * action. Actions marked AllowNonTechs go straight to the base check. All others pass only when
 * assets are not restricted to admins, or when the user is an admin. Index saves its query string
 * in session, and POST Edit reads and removes it so it can redirect back to the same filtered
 * list. Bulk disable, enable and clone run their ids through GetInstanceAssetIds, so only assets
 * of the current instance are changed.
 */
using System.Text;
using Dapper;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using Jitbit.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using nietras.SeparatedValues;

namespace HelpDesk.Controllers;

[TechsOnlyWithExceptions]
public class AssetsController : BaseController
{
	public AssetsController(HdSettingsService hdSettingsService) : base(hdSettingsService) { }

	public override void OnActionExecuting(ActionExecutingContext filterContext)
	{
		ViewBag.ActiveMenu = MenuElements.Assets;

		//non-techs can be here
		if (filterContext.ActionDescriptor.EndpointMetadata.OfType<AllowNonTechs>().Any())
		{
			base.OnActionExecuting(filterContext);
			return;
		}

		// Setting Result to Empty short-circuits the action, so a restricted non-admin gets an
		// empty response instead of the page.
		if (!HdSettings.RestrictAssetsToAdmins || User.IsAdmin())
			base.OnActionExecuting(filterContext);
		else
			filterContext.Result = Empty;
	}

	public IActionResult Index(int sortBy = 2, int page = 1,
		int? assignedToUserId = null, int? assignedToCompanyId = null, int? assignedToDepartmentId = null,
		bool showDisabled = false, bool importError = false, int? tagId = null,
		int? supplierId = null, int? manufacturerId = null, int? typeId = null)
	{
		//save current assets query - we need it when Editing an asset and returning back
		HttpContext.Session.SetString("assetListQuery", Request.QueryString.Value!);

		// A page of -1 is passed to the model as null rather than as a page number.
		var m = new AssetsModel(CurrentInstanceID, page == -1 ? null : page, sortBy, assignedToUserId,
			assignedToCompanyId, assignedToDepartmentId, showDisabled, tagId, false, null, null, supplierId,
			manufacturerId, typeId);
		return View(m);
	}

	[HttpGet]
	public IActionResult New()
	{
		var m = new ViewAssetModel();
		// Object id 0 is used because no asset exists yet, and the Edit view is reused for
		// creation.
		m.Fields = HelpDesk.BusinessLayer.CustomFields.GetFieldValuesForObject(0, true, CurrentInstanceID, CustomFieldUsageType.Asset);
		return View("Edit", m);
	}

	[HttpGet]
	public IActionResult CustomFields()
	{
		var customFields = HelpDesk.BusinessLayer.CustomFields.GetCustomFields(CurrentInstanceID,
			AccessType.ForAdminsOnly, false, 0, CustomFieldUsageType.Asset);
		return View(customFields);
	}

	[HttpGet]
	[AdminsOnly]
	[ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "FieldID", TableName = "hdCustomFields")]
	public IActionResult DeleteCustomField(int id)
	{
		HelpDesk.BusinessLayer.CustomFields.DeleteField(id);
		return RedirectToAction(nameof(CustomFields));
	}

	[HttpGet]
	public IActionResult Edit(int id)
	{
		// Id 0 means a new asset, which is served by New, so GET Edit rejects it.
		if (id == 0)
			return NotFound();

		return View(ViewAssetModel.Create(id, CurrentInstanceID));
	}

	[HttpPost]
	[ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "ItemID", TableName = "hdAssets")]
	public async Task<IActionResult> Edit(ViewAssetModel model, int id = 0)
	{
		// The saved list query is read and removed before any branch runs, so each outcome
		// redirects back to the list the user came from. Clone is the exception: it opens the new
		// copy, and the saved query is already gone by then.
		var previousQuery = HttpContext.Session.GetString("assetListQuery");
		HttpContext.Session.Remove("assetListQuery");

		// The route id overrides any ItemID bound from the form.
		model.ItemID = id;
		if (!string.IsNullOrEmpty(Request.Form["Delete"]))
			await Assets.DeleteAssetAsync(model.ItemID, CurrentInstanceID);
		else if (!string.IsNullOrEmpty(Request.Form["Disable"]))
			Assets.DisableAsset(model.ItemID, User.UserID);

		// Delete and Disable are checked first, then Enable, Clone or Save, as one chain, so
		// only one of these actions runs per post.
		else if (!string.IsNullOrEmpty(Request.Form["Enable"]))
			Assets.EnableAsset(model.ItemID, User.UserID);
		else if (!string.IsNullOrEmpty(Request.Form["Clone"]))
		{
			var newId = Assets.CloneAsset(model.ItemID);
			return RedirectToAction(nameof(Edit), new { id = newId });
		}
		else if (ModelState.IsValid)
		{
			model.SaveToDB(CurrentInstanceID);

			if (id != 0)
			{
				//to add to custom fields change log
				var oldFields = HelpDesk.BusinessLayer.CustomFields.GetFieldValuesForObject(model.ItemID, true, CurrentInstanceID, CustomFieldUsageType.Asset);
				var customFieldValues = HelpDesk.BusinessLayer.CustomFields.UpdateCustomFieldsFromPostBack(this, model.ItemID,
					CustomFieldUsageType.Asset);

				var changes = "";
				foreach (var field in oldFields)
				{
					if (customFieldValues.TryGetValue(field.FieldID, out var value))
					{
						if ((value?.ToString() ?? "") !=
							(field.OptionID?.ToString() ?? field.Value?.ToString() ?? ""))
							changes += field.FieldName + " changed to " +
									   HelpDesk.BusinessLayer.CustomFields.GetFieldOptionValue(field, value) + "<br>";
					}
				}

				// Entries are joined with "<br>", and the trailing separator is trimmed. Nothing
				// is logged when no field changed, and new assets never get this log.
				if (changes != "")
					Assets.AddAssetLogEntry(model.ItemID, User.UserID, changes.TrimEndString("<br>"));
			}
			else
			{
				HelpDesk.BusinessLayer.CustomFields.UpdateCustomFieldsFromPostBack(this, model.ItemID, CustomFieldUsageType.Asset);
			}

			// Uploads wait in session and are attached only after a valid save. On an invalid post
			// they stay in session.
			var attachments = await GetAndClearAttachmentFromSession();
			foreach (var attachmentInfo in attachments)
				await Attachments.AddAttachmentAsync(0, UserUtils.CurrentUserID, attachmentInfo, 0,
					assetId: model.ItemID);


			JitbitOutputCache.ClearCacheForHostname("Assets", Request.Host.Value);
		}

		// previousQuery holds the raw query string including its "?", or null when Index was not
		// visited first. In that case nothing is appended.
		return Redirect(Url.Action(nameof(Index)) + previousQuery);
	}

	[ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "ItemID", TableName = "hdAssets")]
	public IActionResult AssignToUser(int id, int userId)
	{
		Assets.AssignAssetToUser(id, userId, UserUtils.CurrentUserID);
		// Returns the refreshed assigned-users partial so the page can replace its list in place.
		return PartialView("_AssignedUsers", ViewAssetModel.Create(id, CurrentInstanceID));
	}

	[ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "ItemID", TableName = "hdAssets")]
	public void UnassignToUser(int id, int userId)
	{
		Assets.UnAssignAssetToUser(id, userId, UserUtils.CurrentUserID);
	}

	[HttpPost]
	[AdminsOnly]
	public async Task DeleteAssets(int[] ids)
	{
		// Ids go straight to the business layer with the instance id. They are not filtered
		// through GetInstanceAssetIds here.
		await Assets.DeleteAssetsAsync(ids, CurrentInstanceID);
	}
	[HttpPost]
	public void DisableAssets(int[] ids)
	{
		foreach (var assetId in GetInstanceAssetIds(ids))
			Assets.DisableAsset(assetId,User.UserID);
	}
	[HttpPost]
	public void EnableAssets(int[] ids)
	{
		foreach (var assetId in GetInstanceAssetIds(ids))
			Assets.EnableAsset(assetId,User.UserID);
	}

	[HttpPost]
	public void CloneAssets(int[] ids)
	{
		// Batches of 50 or more ids are ignored with no response or error.
		if (ids.Length < 50)
		{
			foreach (var assetId in GetInstanceAssetIds(ids))
				Assets.CloneAsset(assetId);
		}
	}

	/// <summary>
	/// Returns the requested ids that exist in the current instance, with duplicates removed.
	/// Unknown or foreign ids are dropped. Ids are queried in chunks of 1000 to keep Dapper's
	/// expanded IN list small: 2500 ids make three queries of 1000, 1000 and 500.
	/// </summary>
	private List<int> GetInstanceAssetIds(int[] ids)
	{
		var result = new List<int>();
		if (ids == null || ids.Length == 0)
			return result;

		using var c = DBUtils.GetNewOpenConnection();
		foreach (var chunk in ids.Distinct().Chunk(1000))
			result.AddRange(c.Query<int>(
				"SELECT ItemID FROM hdAssets WHERE InstanceID=@InstanceID AND ItemID IN @ids",
				new { InstanceID = CurrentInstanceID, ids = chunk }));
		return result;
	}

	[AdminsOnly]
	[HttpPost]
	public IActionResult DeleteAllAssets()
	{
		Assets.DeleteAllAssets(CurrentInstanceID);
		return RedirectToAction(nameof(Index));
	}

	[HttpPost]
	public async Task DeleteAttachment(int fileId)
	{
		//get file from database
		var fileToDelete = await Attachments.GetAttachmentAsync(fileId, CurrentInstanceID);
		// The lookup is scoped to the current instance, so a file id from another instance or an
		// unknown id does nothing.
		if (fileToDelete != null)
			await Attachments.DeleteAttachmentAsync(fileToDelete, UserUtils.CurrentUserID);
	}

	[HttpGet]
	public IActionResult Search()
	{
		var model = new SearchAssetsModel();
		model.Grid = new(CurrentInstanceID);
		return View(model);
	}

	[HttpPost]
	public IActionResult Search(SearchAssetsModel model)
	{
		// Custom-field filters are read from the form before searching. With ResultsInCsv the same
		// result grid is returned as a file instead of a view.
		model.CustomFieldValues = HelpDesk.BusinessLayer.CustomFields.ReadCustomFieldsFromPostBack(this, false, CustomFieldUsageType.Asset,null);
		model.Search(CurrentInstanceID);
		if (model.ResultsInCsv)
		{
			var csv = model.Grid.GetCSV();
			return File(csv, "text/csv", "assets.csv");
		}
		return View(model);
	}

	public IActionResult GetTypes(string q)
	{
		// Prefix match ignoring case, one "Name|ID\n" line per match: q "lap" can return
		// "Laptop|12\n". The manufacturer and supplier lookups below use the same format.
		var types = Assets.GetAssetTypes(CurrentInstanceID)
			.Where(t => ((string)t.Name).StartsWith(q, StringComparison.OrdinalIgnoreCase));
		var result = string.Empty;
		foreach (var t in types)
			result += $"{t.Name}|{t.TypeID}\n";

		return Content(result);
	}
	public IActionResult GetManufacturers(string q)
	{
		var manufacturers = Assets.GetAssetManufacturers(CurrentInstanceID)
			.Where(t => ((string)t.Name).StartsWith(q, StringComparison.OrdinalIgnoreCase));
		var result = string.Empty;
		foreach (var t in manufacturers)
			result += $"{t.Name}|{t.ManufacturerID}\n";

		return Content(result);
	}

	public IActionResult GetSuppliers(string q)
	{
		var suppliers = Assets.GetAssetSuppliers(CurrentInstanceID)
			.Where(t => ((string)t.Name).StartsWith(q, StringComparison.OrdinalIgnoreCase));
		var result = string.Empty;
		foreach (var t in suppliers)
			result += $"{t.Name}|{t.SupplierID}\n";

		return Content(result);
	}

	public IActionResult ExportCsv()
	{
		// The export includes every custom field, not only the columns shown in the list.
		var m = new AssetsModel(CurrentInstanceID, includeAllCustomFields: true);

		var csv = m.Grid.GetCSV();
		return File(csv, "text/csv; charset=UTF-8", "assets.csv");
	}

	public async Task<IActionResult> ImportCsv(bool cbUpdate = false, bool ignoreEmpty = false)
	{
		var errors = false;
		var count = -1;
		if (Request.Form.Files.Count > 0)
		{
			// HasHeader is off, so the header arrives as row zero and is skipped further down.
			// DisableColCountCheck lets short rows through to the length check.
			using var parser = Sep.New(',')
				.Reader(o => o with { Unescape = true, HasHeader = false, DisableColCountCheck = true })
				.From(Request.Form.Files[0].OpenReadStream());
			var cfields = HelpDesk.BusinessLayer.CustomFields.GetCustomFields(CurrentInstanceID,
				AccessType.ForAdminsOnly, false, 0, CustomFieldUsageType.Asset);

			foreach(var row in parser.Enumerate(ImportUtils.SepRowToStringArray))
			{
				count++;
				try
				{
					// Columns 0 to 9 are fixed by position: model, inventory number, serial,
					// comment, purchase date, manufacturer, supplier, type, user name and
					// department.
					if (row.Length < 10)
					{
						if (!row[0].ToLower().StartsWith("sep="))
							errors = true;
						else
							count--; // the "sep=" line is no row: the header after it is row zero

						continue;
					}

					var modelName = row[0];
					var ifInventory = row[1];
					var serialNumber = row[2];
					var comment = row[3];
					var dateBought = row[4];
					var manufacturer = row[5];
					var supplier = row[6];
					var type = row[7];
					var userName = row[8];
					var department = row[9];

					// A non-numeric inventory number marks row zero as the header. On any later
					// row, TryParse leaves inventoryNumber at 0 and the row is still imported.
					if (!int.TryParse(ifInventory, out var inventoryNumber) && count == 0)
						continue;

					var typeId = Assets.GetOrCreateType(type, CurrentInstanceID);
					var manufacturerID = Assets.GetOrCreateManufacturer(manufacturer, CurrentInstanceID);
					var supplierId = Assets.GetOrCreateSupplier(supplier, CurrentInstanceID);
					var userId = UserUtils.GetUserIDByUsername(userName, CurrentInstanceID);
					// An unknown user name that is a valid email creates a user with that email as
					// both login and email and a random password. If creation throws, userId stays
					// 0 and no assignment happens.
					if (userId == 0 && Jitbit.Utils.EmailProcessingHelpers.IsValidEmail(userName))
						try
						{
							userId = UserUtils.AddNewUser(
								userName,
								Jitbit.Utils.CryptoUtils.GenerateRandomCode(),
								userName,
								"", "", "", "", "", CurrentInstanceID);
						}
						catch
						{ }//exists

					var companyId = UserUtils.GetOrCreateCompanyByName(CurrentInstanceID, department);

					int id;
					// Without cbUpdate, every row inserts a new asset, even when the model name
					// already exists. With cbUpdate, the match is by model name, and unmatched
					// rows are inserted.
					if (!cbUpdate)
						id = Assets.AddAssetItem(modelName, manufacturerID, typeId, supplierId, inventoryNumber,
							serialNumber, comment, dateBought,
							CurrentInstanceID, companyId);

					else
					{
						id = Assets.GetAssetIDbyModelName(modelName, CurrentInstanceID);
						if (id != 0)
							Assets.UpdateAssetItem(id,
								modelName,
								ignoreEmpty && string.IsNullOrEmpty(manufacturer) ? 0 : manufacturerID,
								ignoreEmpty && string.IsNullOrEmpty(type) ? 0 : typeId,
								ignoreEmpty && string.IsNullOrEmpty(supplier) ? 0 : supplierId,
								inventoryNumber,
								ignoreEmpty && string.IsNullOrEmpty(serialNumber) ? null : serialNumber,
								ignoreEmpty && string.IsNullOrEmpty(comment) ? null : comment,
								ignoreEmpty && string.IsNullOrEmpty(dateBought) ? null : dateBought,
								companyId
							);
						else
							id = Assets.AddAssetItem(modelName, manufacturerID, typeId, supplierId, inventoryNumber,
								serialNumber, comment, dateBought, CurrentInstanceID, companyId);
					}

					if (userId != 0)
						Assets.AssignAssetToUser(id, userId, User.UserID);

					// Columns from 10 on map by position to the custom fields in GetCustomFields
					// order. With 13 columns and 2 fields, columns 10 and 11 are set and column 12
					// is ignored.
					if (row.Length > 10 && cfields.Count > 0)
					{
						for (var i = 10; i < row.Length && i - 10 < cfields.Count; i++)
						{
							var value = row[i];
							var field = cfields[i - 10];
							if (ignoreEmpty && string.IsNullOrEmpty(value)) continue;

							HelpDesk.BusinessLayer.CustomFields.SetFieldValue(id, field.FieldID, value, field.Type,
								CustomFieldUsageType.Asset);
						}
					}
					// Each row waits 300 ms, so 200 rows take at least a minute.
					await Task.Delay(300);
				}
				catch { errors = true; }
			}
		}

		// A failing row only sets a flag, and the loop goes on. Work already done for that row
		// stays in place.
		return RedirectToAction("Index", new { importError = errors });
	}

	public IActionResult DeleteType(int typeId)
	{
		// A false result from the business layer is shown to the user as a browser alert.
		if (!Assets.DeleteAssetType(typeId, CurrentInstanceID))
			return JavaScript("alert('Cannot delete the type: there are assets using it')");

		return Empty;
	}
	public IActionResult DeleteManufacturer(int manufacturerId)
	{
		if (!Assets.DeleteAssetManufacturer(manufacturerId, CurrentInstanceID))
			return JavaScript("alert('Cannot delete the manufacturer: there are assets using it')");


		return Empty;
	}

	public IActionResult DeleteSupplier(int supplierId)
	{
		if (!Assets.DeleteAssetSupplier(supplierId, CurrentInstanceID))
			return JavaScript("alert('Cannot delete the supplier: there are assets using it')");


		return Empty;
	}



	/// <summary>
	/// Non-techs pass the gate in OnActionExecuting, but the caller must still be signed in.
	/// </summary>
	[AllowNonTechs]
	[Authorize]
	public IActionResult AutoComplete(string q, int userId = 0, int companyId = 0)
	{
		if (string.IsNullOrEmpty(q))
			return Empty;

		q = q.Trim();

		// Queries shorter than two characters after trimming return nothing.
		if (q.Length < 2)
			return Empty;


		using var c = DBUtils.GetNewOpenConnection();

		// For a non-admin with a userId, that user's assignments are left-joined. Sorting UserID
		// descending puts their assigned assets first. A companyId further limits results to
		// assets with no company, that company, or assigned to the user. Admins, or calls without
		// a userId, get every enabled match.
		var tickets = userId != 0 && !UserUtils.IsCurrentUserAdmin()
			? c.Query(
				"SELECT hdAssets.ItemID, ModelName as Name, SerialNumber, hdAssetUsers.UserID\r\n" +
				"FROM hdAssets\r\n" +
				"LEFT JOIN hdAssetUsers ON hdAssetUsers.ItemID=hdAssets.ItemID AND hdAssetUsers.UserID=@userID\r\n" +
				"WHERE InstanceID=@InstanceID AND ModelName LIKE @Name AND Disabled=0 " +
				(companyId == 0 ? "" : " AND (CompanyID is NULL OR CompanyID=@companyId OR UserID IS NOT NULL) ") +
				"\r\nORDER BY UserID DESC",
				new { InstanceID = CurrentInstanceID, Name = $"%{q}%", userId, companyId })
			: c.Query(
				"SELECT ItemID, ModelName as Name, SerialNumber FROM hdAssets WHERE InstanceID=@InstanceID AND ModelName LIKE @Name AND Disabled=0",
				new { InstanceID = CurrentInstanceID, Name = $"%{q}%", });

		c.Close();

		// Each line is "Name Serial|ItemID\r\n", such as "Dell XPS ABC123|42".
		var result = new StringBuilder(20 * tickets.Count());
		foreach (var x in tickets)
			result.Append(x.Name as string).Append(' ').Append(x.SerialNumber as string).Append('|').Append(x.ItemID)
				.Append("\r\n");

		return Content(result.ToString(), "text/plain");
	}


	[HttpPost]
	public IActionResult IsNameTaken(string modelname)
	{
		var isTaken = Assets.GetAssetIDbyModelName(modelname, CurrentInstanceID) != 0;
		// The body is bool.ToString, so "True" or "False".
		return Content(isTaken.ToString());
	}



	[TechsOnly]
	public void AddTag(int[] assetId, int tagId, string tagName)
	{
		// Either an id or a name is enough, and TagAsset receives both.
		if (String.IsNullOrEmpty(tagName) && (tagId == 0))
			return;

		if (assetId != null && assetId.Length > 0)
			foreach (var id in assetId)
				TagUtils.TagAsset(tagId, tagName, id, CurrentInstanceID);
	}

	//removes selected tag from selected assets
	[TechsOnly]
	public void RemoveTag(int[] assetId, int? tagId)
	{
		// Removing a tag needs its id. A name alone does nothing.
		if (tagId is null || assetId == null || assetId.Length <= 0)
			return;

		foreach (var id in assetId)
			TagUtils.UnTagAsset(id, (int)tagId, CurrentInstanceID);
	}
}
