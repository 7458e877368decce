/*
 * Reads and maintains a help desk's asset inventory in SQL Server through Dapper. This covers
 * asset items, their lookup lists of types, manufacturers and suppliers, their links to users and
 * tickets, and a per-asset activity log. Every method opens its own connection from
 * DBUtils.GetNewOpenConnection and disposes it before returning, so no state is kept between
 * calls. Lookup reads seed default rows when an instance has none, the GetOrCreate methods reuse a
 * name or add it, and assignment and enable/disable changes append text to AssetLog through
 * AddAssetLogEntry. Lookup deletes refuse while any asset still refers to the entry.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using HelpDesk.Models;
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer
{
    public static class Assets
    {
        /// <summary>
        /// Get type of assets
        /// (type = Computer, a couple of different workstations, tablet, etc)
        /// </summary>
        public static IEnumerable<dynamic> GetAssetTypes(int instanceId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                // Dapper buffers Query results by default, so the returned sequence is already
                // read and stays usable after the using block disposes the connection.
                var types = cn.Query("SELECT TypeID, Name FROM hdAssetTypes WHERE InstanceID=@instanceId ORDER BY Name", new { instanceId = instanceId });

                //adding defaults Laptop, Workstation and Software
                if (!types.Any())
                {
                    // An instance with no types gets three starting rows, then the list is read
                    // again so the caller receives their new TypeIDs; if every type is later
                    // deleted, the next call seeds them again.
                    cn.Execute("INSERT INTO hdAssetTypes (Name, InstanceID) VALUES ('Laptop', " + instanceId + ")");
                    cn.Execute("INSERT INTO hdAssetTypes (Name, InstanceID) VALUES ('Workstation', " + instanceId + ")");
                    cn.Execute("INSERT INTO hdAssetTypes (Name, InstanceID) VALUES ('Software', " + instanceId + ")");

                    types = cn.Query("SELECT TypeID, Name FROM hdAssetTypes WHERE InstanceID=@instanceId", new { instanceId = instanceId });
                }

                return types;
            }
        }

        /// <summary>
        /// Get the list of manufacturers (HP, Dell, etc)
        /// </summary>
        public static IEnumerable<dynamic> GetAssetManufacturers(int instanceId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                // Same seed-on-empty pattern as GetAssetTypes, with three sample manufacturers
                // inserted and then read back.
                var results = cn.Query("SELECT ManufacturerID, Name FROM hdAssetManufacturers WHERE InstanceID=@instanceId ORDER BY Name", new { instanceId = instanceId });

                //adding samples HP, Dell
                if (!results.Any())
                {
                    cn.Execute("INSERT INTO hdAssetManufacturers (Name, InstanceID) VALUES ('HP', " + instanceId + ")");
                    cn.Execute("INSERT INTO hdAssetManufacturers (Name, InstanceID) VALUES ('Apple', " + instanceId + ")");
                    cn.Execute("INSERT INTO hdAssetManufacturers (Name, InstanceID) VALUES ('Dell', " + instanceId + ")");

                    results = cn.Query("SELECT ManufacturerID, Name FROM hdAssetManufacturers WHERE InstanceID=" + instanceId);
                }

                return results;
            }
        }

        /// <summary>
        /// Get list of assets suppliers (where is the asset purchased from)
        /// [none] by default
        /// </summary>
        public static IEnumerable<dynamic> GetAssetSuppliers(int instanceId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                // A single supplier named 'none' is seeded, so an instance that had no suppliers
                // gets one selectable row.
                var suppliers = cn.Query("SELECT SupplierID, Name FROM hdAssetSuppliers WHERE InstanceID=@instanceId ORDER BY Name", new { instanceId = instanceId });

                //adding [none] to the list
                if (!suppliers.Any())
                {
                    cn.Execute("INSERT INTO hdAssetSuppliers (Name, InstanceID) VALUES ('none', " + instanceId + ")");
                    suppliers = cn.Query("SELECT SupplierID, Name FROM hdAssetSuppliers WHERE InstanceID=" + instanceId);
                }

                return suppliers;
            }
        }

        /// <summary>
        /// Inserts a type name for the instance and returns its new key; no duplicate check happens
        /// here, while GetOrCreateType looks the name up first.
        /// </summary>
        public static int AddType(string name, int instanceId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                // SQL Server returns @@IDENTITY as numeric, which Dapper reads as decimal, hence
                // ExecuteScalar<decimal> followed by the cast to int; the other insert methods
                // below use the same pattern.
                return (int)cn.ExecuteScalar<decimal>($@"INSERT INTO hdAssetTypes (Name, InstanceID) VALUES (@name, @instanceId)
					SELECT @@IDENTITY", new { name = name, instanceId = instanceId });
            }
        }

        /// <summary>
        /// Duplicates an asset on one connection: an INSERT ... SELECT copies the hdAssets row with
        /// ' (copy)' appended to ModelName, e.g. 'ThinkPad' becomes 'ThinkPad (copy)', and the new
        /// ItemID is then used to copy every custom field value of the source. CompanyID and
        /// Disabled are not in the column list, and user assignments, tags, tickets, log and
        /// attachments are not copied.
        /// </summary>
        public static int CloneAsset(int itemId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                //1. copy the core hdAssets record
                var newAssetID = (int)cn.ExecuteScalar<decimal>($@"INSERT INTO hdAssets (ModelName, Quantity, ManufacturerID, TypeID, SupplierID, InstanceID, SerialNumber, Location, Comments)
					SELECT ModelName + ' (copy)', Quantity, ManufacturerID, TypeID, SupplierID, InstanceID, SerialNumber, Location, Comments
					FROM hdAssets WHERE ItemID=@itemId
					SELECT @@IDENTITY", new { itemId });

                //2. copy asset-specific custom field values
                cn.Execute(
                    $@"INSERT INTO hdCustomFieldValuesForAssets (ItemID, FieldID, Value, OptionID)
					SELECT @newAssetID AS ItemID, FieldID, Value, OptionID FROM hdCustomFieldValuesForAssets WHERE ItemID=@itemId",
                    new { newAssetID, itemId });

                // Returns the ItemID produced by the first statement.
                return newAssetID;
            }
        }

        /// <summary>
        /// Links a user to an asset and logs it under the originator. The IF NOT EXISTS guard makes
        /// a repeated assignment insert nothing, but the log entry is still written each time.
        /// </summary>
        public static void AssignAssetToUser(int itemId, int userId, int originatorUserId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                cn.Execute($@"if not exists (SELECT UserID FROM hdAssetUsers WHERE UserID=@UserID and ItemID=@ItemID)
					INSERT INTO hdAssetUsers (UserID, ItemID) VALUES (@UserID, @ItemID)", new { UserID = userId, ItemID = itemId });
            }

            // The log step runs after this connection is disposed and opens its own; the text uses
            // the name returned by UserUtils.GetUserNameById.
            AddAssetLogEntry(itemId, originatorUserId, "assigned to " + UserUtils.GetUserNameById(userId, true));
        }

        /// <summary>
        /// Removes the user link, if any, and logs the unassignment whether or not a row was
        /// deleted.
        /// </summary>
        public static void UnAssignAssetToUser(int itemId, int userId, int originatorUserId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                cn.Execute("DELETE FROM hdAssetUsers WHERE UserID=@UserID AND ItemID=@ItemID", new { UserID = userId, ItemID = itemId });
            }

            AddAssetLogEntry(itemId, originatorUserId, "unassigned from " + UserUtils.GetUserNameById(userId, true));
        }

        /// <summary>
        /// Same insert-and-return-identity pattern as AddType, for suppliers.
        /// </summary>
        public static int AddSupplier(string name, int instanceId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                return (int)cn.ExecuteScalar<decimal>($@"INSERT INTO hdAssetSuppliers (Name, InstanceID) VALUES (@name, @instanceId)
					SELECT @@IDENTITY", new { name = name, instanceId = instanceId });
            }
        }

        /// <summary>
        /// Same insert-and-return-identity pattern as AddType, for manufacturers.
        /// </summary>
        public static int AddManufacturer(string name, int instanceId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                return (int)cn.ExecuteScalar<decimal>($@"INSERT INTO hdAssetManufacturers (Name, InstanceID) VALUES (@name, @instanceId)
					SELECT @@IDENTITY", new { name = name, instanceId = instanceId });
            }
        }

        /// <summary>
        /// Inserts one asset and returns its ItemID. modelName must not be null because Trim is
        /// called on it. Empty serial number, location or comments are stored as NULL, and
        /// non-empty ones pass through Left with 200, 500 and 1000; companyId may be null.
        /// </summary>
        public static int AddAssetItem(string modelName, int manufacturerId, int typeId, int supplierId, int quantity, string serialNumber, string location, string comments, int instanceId, int? companyId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                var result =
                    (int)
                        cn.ExecuteScalar<decimal>(
                            @"INSERT INTO hdAssets (ModelName, Quantity, ManufacturerID, TypeID, SupplierID, InstanceID, SerialNumber, Location, Comments, CompanyID)
					VALUES (@ModelName, @Quantity, @ManufacturerID, @TypeID, @SupplierID, @InstanceID, @SerialNumber, @Location, @Comments, @CompanyID)
					SELECT @@identity",
                            new
                            {
                                ModelName = modelName.Trim().Left(1000),
                                Quantity = quantity,
                                ManufacturerID = manufacturerId,
                                TypeID = typeId,
                                SupplierID = supplierId,
                                SerialNumber = string.IsNullOrEmpty(serialNumber) ? null : serialNumber.Left(200),
                                Location = string.IsNullOrEmpty(location) ? null : location.Left(500),
                                Comments = string.IsNullOrEmpty(comments) ? null : comments.Left(1000),
                                InstanceID = instanceId,
                                CompanyID = companyId
                            });

                return result;
            }
        }

        /// <summary>
        /// Builds an UPDATE that always sets ModelName and Quantity and adds each other column only
        /// when its argument carries a value: a null string or a zero id leaves that column as it
        /// is. An empty string is not null, so it overwrites the text column with ''. Example:
        /// UpdateAssetItem(5, "Mac", 0, 3, 0, 1, null, "", null, 0) sets only ModelName, Quantity,
        /// Location='' and TypeID=3.
        /// </summary>
        public static void UpdateAssetItem(int itemId, string modelName, int manufacturerId, int typeId, int supplierId, int quantity, string serialNumber, string location, string comments, int? companyId)
        {
            // DynamicParameters lets each value be added next to the SQL fragment that names it,
            // so every appended column has a matching parameter.
            var parameters = new DynamicParameters();

            var sql = new StringBuilder("UPDATE hdAssets SET ModelName=@ModelName, Quantity=@Quantity ");

            parameters.Add("@ModelName", modelName.Trim().Left(1000));
            parameters.Add("@Quantity", quantity);

            if (comments != null)
            {
                sql.Append(", Comments=@Comments ");
                parameters.Add("@Comments", comments.Left(1000));
            }
            if (location != null)
            {
                sql.Append(", Location=@Location ");
                parameters.Add("@Location", location.Left(500));
            }
            if (serialNumber != null)
            {
                sql.Append(", SerialNumber=@SerialNumber ");
                parameters.Add("@SerialNumber", serialNumber.Left(200));
            }
            if (manufacturerId != 0)
            {
                sql.Append(", ManufacturerID=@ManufacturerID ");
                parameters.Add("@ManufacturerID", manufacturerId);
            }
            if (typeId != 0)
            {
                sql.Append(", TypeID=@TypeID ");
                parameters.Add("@TypeID", typeId);
            }
            if (supplierId != 0)
            {
                sql.Append(", SupplierID=@SupplierID ");
                parameters.Add("@SupplierID", supplierId);
            }
            // companyId is nullable: null is not equal to 0, so a null is added and sets CompanyID
            // to NULL; only an explicit 0 leaves the company unchanged.
            if (companyId != 0)
            {
                sql.Append(", CompanyID=@CompanyID ");
                parameters.Add("@CompanyID", companyId);
            }

            sql.Append(" WHERE ItemID=@ItemID");
            parameters.Add("@ItemID", itemId);

            using (var cn = DBUtils.GetNewOpenConnection())
            {
                cn.Execute(sql.ToString(), parameters);
            }
        }

        /// <summary>
        /// Deletes the given assets one after another, awaiting each before the next; an id outside
        /// the instance is passed over by DeleteAssetAsync without error.
        /// </summary>
        public static async Task DeleteAssetsAsync(int[] itemIds, int instanceId)
        {
            foreach (var itemId in itemIds)
            {
                await Assets.DeleteAssetAsync(itemId, instanceId);
            }
        }

        /// <summary>
        /// The method is not async: the database work runs synchronously on the caller's thread,
        /// and only the attachment removal is returned as a task.
        /// </summary>
        public static Task DeleteAssetAsync(int itemId, int instanceId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                // The InstanceID filter means an id from another instance deletes nothing, and the
                // zero row count returns before any dependent rows or attachments are touched.
                if (cn.Execute("DELETE FROM hdAssets WHERE ItemID=@itemId AND InstanceID=@instanceId", new { itemId = itemId, instanceId = instanceId }) == 0)
                    return Task.CompletedTask; //asset belongs to another "instance", wrong id

                // Dependent rows are removed only after the asset row was confirmed deleted; the
                // five DELETE statements go to the server as one batch.
                cn.Execute(
                    $@"DELETE FROM hdAssetUsers WHERE ItemID=@itemId
					DELETE FROM hdCustomFieldValuesForAssets WHERE ItemID=@itemId
					DELETE FROM AssetTags WHERE AssetID=@itemId
					DELETE FROM AssetLog WHERE ItemID=@itemId
					DELETE FROM hdAssetsIssues WHERE AssetID=@itemId", new { itemId });
            }

            // Attachments are deleted after the connection is disposed; callers that await the
            // returned task wait for this step too.
            return Attachments.DeleteAllAssetAttachmentsAsync(itemId);
        }

        /// <summary>
        /// Sets the Disabled flag, which hides the asset from GetAssetsForTicket, then logs the
        /// change.
        /// </summary>
        public static void DisableAsset(int itemId, int userId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                cn.Execute(
                    "UPDATE hdAssets SET Disabled=1 WHERE ItemID=@itemId",
                    new { itemId });
            }

            AddAssetLogEntry(itemId, userId, "disabled the asset");
        }

        /// <summary>
        /// Clears the Disabled flag and logs it. Both methods call the logger even if no row
        /// matched, and AddAssetLogEntry then skips ids that have no asset row.
        /// </summary>
        public static void EnableAsset(int itemId, int userId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                cn.Execute(
                    "UPDATE hdAssets SET Disabled=0 WHERE ItemID=@itemId",
                    new { itemId });
            }

            AddAssetLogEntry(itemId, userId, "enabled the asset");
        }

        /// <summary>
        /// Removes every asset of an instance with its dependent rows in one batch. The child
        /// tables are emptied through subqueries on hdAssets, so hdAssets must be deleted last;
        /// deleting it first would leave the subqueries nothing to match and the child rows would
        /// stay.
        /// </summary>
        public static void DeleteAllAssets(int instanceId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                cn.Execute(
                    $@"DELETE FROM hdAssetsIssues WHERE AssetID IN (SELECT ItemID FROM hdAssets WHERE InstanceID=@InstanceID)
					DELETE FROM hdAssetUsers WHERE ItemID IN (SELECT ItemID FROM hdAssets WHERE InstanceID=@InstanceID)
					DELETE FROM hdCustomFieldValuesForAssets WHERE ItemID IN (SELECT ItemID FROM hdAssets WHERE InstanceID=@InstanceID)
					DELETE FROM hdAssetUsers WHERE ItemID IN (SELECT ItemID FROM hdAssets WHERE InstanceID=@InstanceID)
					DELETE FROM AssetTags WHERE AssetID IN (SELECT ItemID FROM hdAssets WHERE InstanceID=@InstanceID)
					DELETE FROM AssetLog WHERE ItemID IN (SELECT ItemID FROM hdAssets WHERE InstanceID=@InstanceID)
					DELETE FROM hdAssets WHERE InstanceID=@InstanceID", new { InstanceID = instanceId });
            }
        }

        /// <summary>
        /// Deletes a type only when no asset uses it, returning false and changing nothing
        /// otherwise; true is returned even when the DELETE matched no row.
        /// </summary>
        public static bool DeleteAssetType(int typeId, int instanceId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                // The rows are loaded only to test whether any exist.
                var results = cn.Query("SELECT * FROM hdAssets WHERE TypeID=@typeId", new { typeId = typeId });

                //check consistency
                if (results.Any())
                    return false;

                //remove
                cn.Execute("DELETE FROM hdAssetTypes WHERE TypeID=@typeId AND InstanceID=@instanceId", new { typeId = typeId, instanceId = instanceId });

                return true;
            }
        }

        /// <summary>
        /// Same in-use check as DeleteAssetType, applied to suppliers.
        /// </summary>
        public static bool DeleteAssetSupplier(int supplierId, int instanceId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                //check consistency
                var results = cn.Query("SELECT * FROM hdAssets WHERE SupplierID=@supplierId", new { supplierId = supplierId });

                if (results.Any())
                    return false;

                cn.Execute("DELETE FROM hdAssetSuppliers WHERE SupplierID=@supplierId AND InstanceID=@instanceId", new { supplierId = supplierId, instanceId = instanceId });

                return true;
            }
        }

        /// <summary>
        /// Same in-use check as DeleteAssetType, applied to manufacturers.
        /// </summary>
        public static bool DeleteAssetManufacturer(int manufacturerId, int instanceId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                //check consistency
                var results = cn.Query("SELECT * FROM hdAssets WHERE ManufacturerID=@manufacturerId", new { manufacturerId = manufacturerId });

                if (results.Any())
                    return false;

                cn.Execute("DELETE FROM hdAssetManufacturers WHERE ManufacturerID=@manufacturerId AND InstanceID=@instanceId", new { manufacturerId = manufacturerId, instanceId = instanceId });

                return true;
            }
        }

        /// <summary>
        /// Links an asset to a ticket, with ticketID stored as IssueID. When assetID is 0 the asset
        /// is found by exact ModelName within the instance; if no asset matches, that lookup also
        /// yields 0 and that value is linked.
        /// </summary>
        public static void AddAssetToTicket(int assetID, string assetName, int ticketID, int instanceID)
        {
            if (assetID == 0)
            {
                assetID = GetAssetIDbyModelName(assetName, instanceID);
            }
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                // The NOT EXISTS guard makes a repeated call leave a single link row.
                cn.Execute("IF(NOT EXISTS(SELECT * FROM hdAssetsIssues WHERE AssetID = @assetID AND IssueID = @issueID)) INSERT INTO hdAssetsIssues (AssetID, IssueID) VALUES (@assetID, @issueID)",
                    new { assetID = assetID, issueID = ticketID });
            }
        }

        /// <summary>
        /// Removes the asset-ticket link; nothing happens when none exists.
        /// </summary>
        public static void RemoveAssetFromTicket(int assetID, int ticketID, int instanceID)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                cn.Execute("DELETE FROM hdAssetsIssues WHERE AssetID = @assetID AND IssueID =  @issueID",
                    new { assetID = assetID, issueID = ticketID });
            }
        }

        /// <summary>
        /// ExecuteScalar&lt;int&gt; returns 0 when no row matches, and the first row's ItemID when
        /// several assets share the model name.
        /// </summary>
        public static int GetAssetIDbyModelName(string modelName, int instanceID)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                return cn.ExecuteScalar<int>("SELECT ItemID FROM hdAssets WHERE ModelName = @modelName AND InstanceID = @instanceID", new { modelName = modelName, instanceID = instanceID });
            }
        }

        /// <summary>
        /// Returns null when the asset does not exist in that instance.
        /// </summary>
        public static string GetModelNameByAssetID(int assetId, int instanceID)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                return cn.ExecuteScalar<string>("SELECT ModelName FROM hdAssets WHERE ItemID = @assetId AND InstanceID = @instanceID", new { assetId = assetId, instanceID = instanceID });
            }
        }

        /// <summary>
        /// Ticket side of hdAssetsIssues: lists the linked assets as AssetInfo, leaving out
        /// disabled ones, through DBUtils.Query with a Params dictionary.
        /// </summary>
        public static List<AssetInfo> GetAssetsForTicket(int ticketID)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                var query = @"SELECT hdAssets.ItemID, hdAssets.ModelName
					FROM hdAssets
					INNER JOIN hdAssetsIssues ON hdAssetsIssues.AssetID=hdAssets.ItemID
					WHERE hdAssetsIssues.IssueID=@IssueID AND hdAssets.Disabled=0";

                return DBUtils.Query<AssetInfo>(
                    cn,
                    query,
                    new Params { ["IssueID"] = ticketID });
            }
        }

        /// <summary>
        /// Asset side of the same link table: every ticket linked to the asset, newest LastUpdated
        /// first, with the ticket user's name and id.
        /// </summary>
        public static IEnumerable<dynamic> GetTicketsForAsset(int assetID)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                // Category reads 'Section / Category' when the category has a section, e.g. 'IT /
                // Printers'. When the LEFT JOIN finds no section it is just 'Printers', because
                // NULL + ' / ' gives NULL and ISNULL turns it into ''.
                var query = @"SELECT hdIssues.IssueID, hdIssues.Subject, hdUsers.UserName, hdUsers.UserID,
							ISNULL(hdSections.Name + ' / ', '') + hdCategories.Name as Category, LastUpdated
							FROM hdIssues WITH(NOLOCK)
							INNER JOIN hdUsers ON hdIssues.UserID = hdUsers.UserID
							INNER JOIN hdCategories ON hdIssues.CategoryID=hdCategories.CategoryID
							INNER JOIN hdAssetsIssues on hdAssetsIssues.IssueID = hdIssues.IssueID
							LEFT OUTER JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
							WHERE AssetID = @AssetID ORDER BY hdIssues.LastUpdated DESC";

                return cn.Query(query, new { AssetID = assetID });
            }
        }

        /// <summary>
        /// Returns the TypeID of the exact name in the instance, adding it through AddType when the
        /// lookup yields 0; e.g. a first 'Printer' creates the row and a second call returns the
        /// same id.
        /// </summary>
        public static int GetOrCreateType(string type, int instanceId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                // Dapper's ExecuteScalar<int> maps a missing row to 0, which is the not-found
                // signal tested below.
                int typeid = cn.ExecuteScalar<int>("SELECT TypeID FROM hdAssetTypes WHERE Name = @type AND InstanceID = @instanceId",
                    new { type = type, instanceId = instanceId });

                if (typeid == 0)
                {
                    // AddType opens a second connection while this one is still open.
                    typeid = Assets.AddType(type, instanceId);
                }
                return typeid;
            }
        }

        /// <summary>
        /// Same lookup-or-add as GetOrCreateType, for manufacturers through AddManufacturer.
        /// </summary>
        public static int GetOrCreateManufacturer(string manufacturer, int instanceId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                int manufacturerid = cn.ExecuteScalar<int>("SELECT manufacturerId FROM hdAssetManufacturers WHERE Name = @manufacturer AND InstanceID = @instanceId",
                    new { manufacturer = manufacturer, instanceId = instanceId });

                if (manufacturerid == 0)
                {
                    manufacturerid = Assets.AddManufacturer(manufacturer, instanceId);
                }
                return manufacturerid;
            }
        }

        /// <summary>
        /// Same lookup-or-add as GetOrCreateType, for suppliers through AddSupplier.
        /// </summary>
        public static int GetOrCreateSupplier(string supplier, int instanceId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                int supplierid = cn.ExecuteScalar<int>("SELECT SupplierID FROM hdAssetSuppliers WHERE Name = @supplier AND InstanceID = @instanceId",
                    new { supplier = supplier, instanceId = instanceId });

                if (supplierid == 0)
                {
                    supplierid = Assets.AddSupplier(supplier, instanceId);
                }
                return supplierid;
            }
        }

        /// <summary>
        /// Returns the type name, or null when the id has no row.
        /// </summary>
        public static string GetType(int typeId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                string type = cn.ExecuteScalar<string>("SELECT Name FROM hdAssetTypes WHERE TypeID = @typeId", new { typeId = typeId });
                return type;
            }
        }

        /// <summary>
        /// Returns the supplier name, or null when the id has no row.
        /// </summary>
        public static string GetSupplier(int supplierId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                string supplier = cn.ExecuteScalar<string>("SELECT Name FROM hdAssetSuppliers WHERE SupplierID = @supplierId", new { supplierId = supplierId });
                return supplier;
            }
        }

        /// <summary>
        /// Returns the manufacturer name, or null when the id has no row.
        /// </summary>
        public static string GetManufacturer(int manufacturerId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                string manufacturer = cn.ExecuteScalar<string>("SELECT Name FROM hdAssetManufacturers WHERE ManufacturerID = @manufacturerId", new { manufacturerId = manufacturerId });
                return manufacturer;
            }
        }

        /// <summary>
        /// Appends a text entry to AssetLog with the originator and a timestamp taken for the
        /// asset's instance.
        /// </summary>
        public static void AddAssetLogEntry(int itemId, int originatorUserId, string text)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                // The asset's InstanceID is read first because DateTimeUtils.GetCurrTime takes an
                // instance id, and the entry is dated with its result.
                var instanceId = DBUtils.Query<int>(cn, "SELECT InstanceID FROM hdAssets WHERE ItemID=@itemId", new { itemId = itemId });
                // No hdAssets row means no log entry, so calls for deleted or wrong ids end
                // silently here.
                if (instanceId.Count == 0) return;

                cn.Execute("INSERT INTO AssetLog (ItemID, OriginatorID, Description, EntryDate) VALUES(@itemId, @originatorUserId, @text, @entryDate)", new { itemId = itemId, originatorUserId = originatorUserId, text = text, entryDate = DateTimeUtils.GetCurrTime(instanceId[0]) });
            }
        }
    }
}
