/*
 * Loads the asset list for one instance and exports it as CSV. The constructor fetches the asset
 * custom-field definitions once. GetAssetsFromDB then builds one SQL query from fixed columns,
 * optional custom-field joins, a tag filter, and caller-supplied filter and ordering text. It runs
 * that query along with a query for assigned users, then sets Assets and TotalCount. GetCSV reads
 * Assets, so it only yields rows after GetAssetsFromDB has run.
 */
using Csv;
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace HelpDesk.Models
{
    public class AssetsGridModel
    {
        /// <summary>
        /// Scopes the custom-field lookup and both queries; set once in the constructor.
        /// </summary>
        int _instanceId;
        public IEnumerable<ViewAssetModel> Assets { get; set; }

        public List<CustomFieldInfo> Fields { get; set; }

        public int? CurrentPage { get; set; } //current page

        public int PageCount { get; set; } //how many pages in total?

        public int TotalCount { get; private set; } //how many assets in total

        public int? TagId { get; set; }

        public AssetsGridModel(int instanceId)
        {
            _instanceId = instanceId;
            // Fields keeps every asset custom field returned here. GetAssetsFromDB narrows it to
            // grid columns for the SQL, yet still maps all of it onto each asset.
            Fields = CustomFields.GetCustomFields(instanceId, AccessType.ForAdminsOnly, false, 0, CustomFieldUsageType.Asset);
        }

        /// <summary>
        /// additionalSql is appended as raw text after the WHERE conditions, and orderBy after
        /// ORDER BY. The names this method adds go into the caller's parameters object.
        /// </summary>
        public void GetAssetsFromDB(string additionalSql, string orderBy, DynamicParameters parameters, bool includeAllCustomFields = false)
        {
            //query all assets with info
            string sql =
            @"SELECT hdAssets.ItemID, hdAssets.ModelName, hdAssets.Quantity, hdAssets.SerialNumber, hdAssets.Location, hdAssets.Comments,
				hdAssetManufacturers.Name as Manufacturer, hdAssets.ManufacturerID,
				hdAssetSuppliers.Name as Supplier, hdAssets.SupplierID,
				hdAssetTypes.Name as Type, hdAssets.TypeID, (SELECT COUNT(IssueID) FROM hdAssetsIssues WHERE AssetID=hdAssets.ItemID) AS TicketCount,
				hdCompanies.Name AS Company, hdAssets.CompanyID, hdAssets.Disabled ";
            //left joins for lookup values (f.e. manufacturer)
            string from =
            @" FROM hdAssets
				LEFT JOIN hdAssetManufacturers ON hdAssets.ManufacturerID = hdAssetManufacturers.ManufacturerID
				LEFT JOIN hdAssetSuppliers ON hdAssets.SupplierID = hdAssetSuppliers.SupplierID
				LEFT JOIN hdAssetTypes ON hdAssets.TypeID = hdAssetTypes.TypeID
				LEFT JOIN hdCompanies ON hdAssets.CompanyID = hdCompanies.CompanyID ";

            // With includeAllCustomFields false, only ShowInGrid fields are joined. For example,
            // fields 5 and 7 shown and 9 hidden gives GridCustomFields = [5, 7], which Dapper
            // expands into the IN list.
            var gridFields = Fields.Where(f => includeAllCustomFields || f.ShowInGrid);
            if (gridFields.Any())
            {
                sql += ", hdCustomFieldValuesForAssets.FieldID, hdCustomFieldValuesForAssets.Value as CFValue "; //list the custom field values

                //join the custom field values
                from += " LEFT JOIN hdCustomFieldValuesForAssets ON hdCustomFieldValuesForAssets.ItemID = hdAssets.ItemID AND FieldID IN @GridCustomFields ";
                parameters.Add("GridCustomFields", gridFields.Select(f => f.FieldID).ToArray());
            }

            //append to rows a WHERE statement
            sql = sql + from +
            @" WHERE hdAssets.InstanceID=@InstanceID";

            // A null TagId adds no condition, but @TagID is still added below as a null parameter.
            if (TagId != null)
                sql += " AND hdAssets.ItemID IN (SELECT AssetID FROM AssetTags WHERE TagID = @TagID) ";

            parameters.Add("@InstanceID", _instanceId);
            parameters.Add("@TagID", TagId);

            //if additional WHERE is present (filtering)...
            sql = SummaryReportModel.GetCustomVieldsPivotSqlString(sql + additionalSql, gridFields.Select(f => f.FieldID));
            // ORDER BY is always appended, so orderBy must not be empty.
            sql = sql + " ORDER BY " + orderBy;

            System.Collections.Generic.IEnumerable<dynamic> allRows;
            System.Collections.Generic.IEnumerable<dynamic> allAssignedUsers;
            using (var connection = DBUtils.GetNewOpenConnection())
            {
                //get all rows with all columns that match our filter
                allRows = connection.Query<dynamic>(sql, parameters);

                // Loads every asset-user link in the instance in one query; they are matched to
                // assets by ItemID in memory.
                sql = "SELECT hdUsers.UserID, UserName, FirstName, LastName, ItemID FROM hdUsers JOIN hdAssetUsers ON hdUsers.UserID=hdAssetUsers.UserID WHERE hdUsers.InstanceID=@InstanceID";
                allAssignedUsers = connection.Query<dynamic>(sql, new { InstanceID = _instanceId, TagId });
            }

            //transform dynamic objects in "allRows" to our model
            this.Assets = allRows.Select(a =>
            {
                var asset = new ViewAssetModel();
                asset.ItemID = a.ItemID;
                asset.ModelName = a.ModelName;
                asset.Type = a.Type;
                asset.Manufacturer = a.Manufacturer;
                asset.Disabled = a.Disabled;

                asset.Supplier = a.Supplier;
                asset.Quantity = a.Quantity;
                asset.SerialNumber = a.SerialNumber;
                asset.Location = a.Location;
                asset.Comments = a.Comments;
                asset.TicketCount = a.TicketCount;
                // An asset with no links gets an empty sequence rather than null, which GetCSV
                // relies on when it calls Any.
                asset.AssignedUsers = allAssignedUsers.Where(u => u.ItemID == a.ItemID).Select(u =>
                   new UserInfo() { UserID = u.UserID, Username = u.UserName, FirstName = u.FirstName, LastName = u.LastName }
                   );

                asset.CompanyID = a.CompanyID;
                asset.Company = a.Company;
                // The dynamic row is cast to a dictionary so a column can be read by the field
                // ID's string form, for example the key "5".
                asset.Fields = Fields.Select(f => new TicketCustomField() { FieldID = f.FieldID, FieldName = f.FieldName, Type = f.Type, ShowInGrid = f.ShowInGrid, Value = (a as IDictionary<string, object>)[f.FieldID.ToString()] });
                return asset;
            });

            // Only TotalCount is set here; CurrentPage and PageCount are left to the caller.
            TotalCount = Assets.Count();
        }

        /// <summary>
        /// returns CSV with current filter
        /// </summary>
        /// <returns></returns>
        public byte[] GetCSV()
        {
            var CSV = new CsvExport();

            foreach (var a in Assets)
            {
                // Starts a new row; the indexer assignments that follow fill its columns by header
                // name.
                CSV.AddRow();
                CSV["Name"] = a.ModelName;
                CSV["Quantity"] = a.Quantity;
                CSV["SerialNumber"] = a.SerialNumber;
                CSV["Location"] = a.Location;
                CSV["Comments"] = a.Comments;
                CSV["Manufacturer"] = a.Manufacturer;
                CSV["Supplier"] = a.Supplier;
                CSV["Type"] = a.Type;
                // Full names are joined with commas; an asset with no assigned users gets an empty
                // cell.
                CSV["Assigned To"] = a.AssignedUsers.Any() ? a.AssignedUsers.Select(u => u.FullName).StringJoin(',') : "";
                CSV["Company"] = a.Company;

                //custom fields
                foreach (var field in a.Fields)
                {
                    // Each custom field becomes a column whose header is its name after
                    // MakeValueCsvFriendly.
                    CSV[CsvExport.MakeValueCsvFriendly(field.FieldName)] = field.Value;
                }
            }

            return CSV.ExportToBytes();
        }
    }
}
