/*
 * Stores, reads and renders custom field values for tickets, assets, users and companies, and
 * manages the field and option definitions behind them. GetTableNames maps each usage type to its
 * value table and ID column, which the read, write and delete methods put into their SQL.
 * SetFieldValue converts an incoming value by field type and upserts it, or deletes the row when
 * the value is empty; SetFieldValueForTicket adds a LastUpdated write, a system comment, a SignalR
 * notice and automation rules. Ticket field definitions are cached per instance, and AddField,
 * UpdateCustomField and DeleteField clear that cache. RenderCustomFieldInput emits inputs named
 * "cf{id}", which ReadCustomFieldsFromPostBack reads back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Dapper;
using HelpDesk.Controllers;
using HelpDesk.Resources;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;

namespace HelpDesk.BusinessLayer
{
    public static partial class CustomFields 
    {
        /// <summary>
        /// Ticket tables are the defaults, so a usage type not listed below also uses
        /// hdCustomFieldValues and IssueID.
        /// </summary>
        static void GetTableNames(CustomFieldUsageType usageType, out string tableName, out string idColumnName)
        {
            tableName = "hdCustomFieldValues";
            idColumnName = "IssueID";
            switch (usageType)
            {
                case CustomFieldUsageType.Ticket:
                    tableName = "hdCustomFieldValues";
                    idColumnName = "IssueID";
                    break;
                case CustomFieldUsageType.Asset:
                    tableName = "hdCustomFieldValuesForAssets";
                    idColumnName = "ItemID";
                    break;
                case CustomFieldUsageType.User:
                    tableName = "hdCustomFieldValuesForUsers";
                    idColumnName = "UserID";
                    break;
                case CustomFieldUsageType.Company:
                    tableName = "hdCustomFieldValuesForCompanies";
                    idColumnName = "CompanyID";
                    break;
            }
        }


        //sets a value of custom field, additionally can be set to automatically "upgrade" to the field value
        public static TicketCustomField SetFieldValue(int entityId, int fieldId, object value, CustomFieldType? type = null, CustomFieldUsageType usageType = CustomFieldUsageType.Ticket, int? optionId = null)
        {
            if (entityId == 0 || fieldId == 0)
                return null;

            GetTableNames(usageType, out var tableName, out var idColumnName);

            //after removing a value, it is saved as empty string
            if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
            {
                //determine field type by fetching it from DB, if not given explicitly
                type = type ?? GetFieldType(fieldId);

                // type always has a value from here on because of the lookup above; types with no
                // case below, such as Address, keep AnsiString and the value unchanged.
                var dbType = DbType.AnsiString;

                //convert value, if it's one of the special types
                if (type.HasValue)
                    switch (type.Value)
                    {
                        case CustomFieldType.Text:
                        case CustomFieldType.MultilineText:
                        case CustomFieldType.Multiselect:
                            dbType = DbType.String;
                            // The value is cast to string before sanitizing, so these types need a
                            // string value.
                            value = StringUtils.SanitizeHtml((string)value);
                            break;

                        case CustomFieldType.Number:
                            //test if it's a number
                            if (StringUtils.IsNumeric(value.ToString()))
                            {
                                // When IsNumeric accepts the text, int.TryParse picks Int32 for
                                // values that fit an int and Int64 otherwise; the value itself is
                                // passed on unchanged.
                                if (int.TryParse(value.ToString(), out var i))
                                    dbType = DbType.Int32;
                                else
                                    dbType = DbType.Int64;
                            }
                            else
                            {
                                // Other text is parsed as a float with the invariant culture, so a
                                // dot is the decimal separator, e.g. "2.75" becomes 2.75f stored
                                // as Single; text that fails here saves nothing and returns null.
                                if (float.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var f))
                                {
                                    dbType = DbType.Single;
                                    value = f;
                                }
                                else
                                    return null;
                            }

                            break;

                        // Drop-down values are stored as option text with OptionID beside it. A
                        // given optionId keeps the value as passed; non-numeric text is matched
                        // exactly against option texts to find its ID; a numeric value is taken as
                        // an option ID and replaced by that option's text, e.g. "12" becomes the
                        // text of option 12, or null is returned if option 12 does not exist.
                        case CustomFieldType.SelectionCombo:
                            dbType = DbType.String;

                            //if its NOT numeric - try to resolve the value string into the ID
                            if (optionId.HasValue || !StringUtils.IsNumeric(value.ToString()))
                            {
                                if (optionId.HasValue)
                                    break;
                                else
                                {
                                    //can't convert

                                    var optId = GetFieldOptions(fieldId).Where(o => o.OptionValue == value.ToString()).FirstOrDefault();
                                    // No matching option leaves optionId null but still saves the
                                    // text.
                                    if (optId != null)
                                        optionId = optId.OptionID;
                                    break;   
                                }
                            }

                            // Reached only for numeric text when no optionId was passed.
                            optionId = Convert.ToInt32(value);
                            value = GetFieldOptionValue(optionId.Value);
                            if (value == null)
                                return null;
                            
                            break;

                        case CustomFieldType.Date:
                        case CustomFieldType.DateAndTime:
                            // Tries culture-dependent parsing first, then two fixed ISO-style
                            // formats.
                            if (!DateTime.TryParse(value.ToString(), out var dateTime) && !DateTime.TryParseExact(value.ToString(), new[] { "yyyy-MM-dd", "yyyy-MM-ddThh:mm" }, null, DateTimeStyles.None, out dateTime))
                            {
                                // With N space-separated parts the first N-2 are kept, so text
                                // made of date, time, AM/PM marker and zone keeps date and time;
                                // with fewer than three parts nothing is kept, the parse fails and
                                // null is returned.
                                var parts = value.ToString().Split(' ');
                                value = string.Join(" ", parts.Take(parts.Length - 2)); //drop timezone and AM/PM

                                if (!DateTime.TryParse(value.ToString(), out dateTime)) //date part only
                                    return null;
                            }
                            // The parsed DateTime replaces the text so the parameter goes out as
                            // DateTime.
                            value = dateTime;
                            dbType = DbType.DateTime;
                            break;

                        case CustomFieldType.Checkbox:
                            dbType = DbType.Boolean; //convert to boolean

                            // Strings "1" and "true" in any case become true and any other string
                            // false; non-string values such as bool pass through unchanged.
                            if (value is string)
                                value = value.ToString() == "1" || value.ToString().ToLower() == "true";

                            break;

                    }

                var p = new DynamicParameters();
                p.Add("@EntityID", entityId);
                p.Add("@FieldID", fieldId);
                p.Add("@Value", value, dbType);
                p.Add("@OptionID", optionId);

                try
                {
                    // The UPDATE runs first; when it touched no row, @@ROWCOUNT is 0 and the
                    // INSERT adds one for this entity and field.
                    using (var cn = DBUtils.GetNewOpenConnection())
                        cn.Execute($@"UPDATE {tableName} SET Value=@Value, OptionID=@OptionID WHERE {idColumnName}=@EntityID and FieldID=@FieldID
								if @@ROWCOUNT=0
									INSERT INTO {tableName} ({idColumnName}, FieldID, Value, OptionID) VALUES (@EntityID, @FieldID, @Value, @OptionID)", p);
                }
                catch (Exception ex)
                {
                    // Wraps the database error with the value being saved.
                    throw new Exception($"error saving CF value: {value?.ToString()}", ex);
                }

                return new TicketCustomField()
                {
                    FieldID = fieldId,
                    Value = value,
                    OptionID = optionId,
                    UsageType = usageType,
                    Type = type.Value
                };
            }
            else
            {
                // Null, empty or whitespace-only values delete the row instead of storing blank
                // text.
                DeleteFieldValue(fieldId, entityId, usageType);
                return null;
            }
        }

        /// <summary>
        /// Saves a ticket field value, then performs the side effects of a user edit: LastUpdated,
        /// reset of the cached value, a system comment for fields not limited to admins, a SignalR
        /// notice to ticket subscribers and each automation rule of the instance triggered by
        /// custom field edits, run one after another with the field ID.
        /// </summary>
        public static async Task SetFieldValueForTicket(int ticketId, int fieldId, int userId, object value, AutomationTicketInfo ticketInfo = null, CustomFieldInfo field = null)
        {
            if (fieldId == 0 && ticketId == 0)
                return;

            // The definition is loaded when not passed; an unknown field ID ends without saving.
            if (field == null)
                field = GetFieldInfo(fieldId);
            if (field == null)
                return;

            if(ticketInfo == null)
                ticketInfo = AutomationTicketInfo.Create(TicketUtils.GetTicketBasicInfo(ticketId));

            if (ticketInfo == null)
                return;

            if (field.Type == CustomFieldType.Text || field.Type == CustomFieldType.MultilineText)
                //strip all HTML
                value = StringUtils.SanitizeHtml((string)value);

            // Passing the field type means SetFieldValue does not look it up again; usage is
            // Ticket by default.
            SetFieldValue(ticketId, fieldId, value, field.Type);

            // ticketInfo gets the new time at once, while the database write below is debounced
            // under key "upd"+ticketId with a 500 ms delay.
            ticketInfo.LastUpdated = DateTimeUtils.GetCurrTime(ticketInfo.InstanceID);
            
            // change and update Last Updated tag (debounce to prevent constant updates)
            Debouncer.Debounce("upd" + ticketId, () => {
				// Reads ticketInfo.LastUpdated when the debounced action runs, not when it was
				// queued.
				using (var cn = DBUtils.GetNewOpenConnection())
					cn.Execute("UPDATE hdIssues SET LastUpdated=@LastUpdated  WHERE IssueID=@ticketId", new
					{
						LastUpdated = ticketInfo.LastUpdated,
						ticketId = ticketId
					});
				return Task.CompletedTask;
			}, 500);


            // Clears ticketInfo's cached entry for this field after the new value is saved.
            ticketInfo.ClearCustomFieldCache(fieldId);

            if (field.AccessType != AccessType.ForAdminsOnly)
            {
                var fieldName = field.FieldName;
                // The text is the localized strings for keys "CustomFields" and "Edit", the field
                // name and the shown value, where a drop-down option ID becomes its text;
                // CommentBuffer merges edits by the same user on this ticket made within about two
                // seconds into one comment.
                CommentBuffer.AddSystemComment(ticketInfo, userId,
                    LangStringsUtils.Get(LangStrings.ResourceManager, "CustomFields", ticketInfo.InstanceID) + " - " +
                    LangStringsUtils.Get(LangStrings.ResourceManager, "Edit", ticketInfo.InstanceID)
                    + " " + fieldName + " - " + GetFieldOptionValue(field, value));
            }

            
            // Sends "updatedCustomField" to the ticket's subscribers without awaiting.
            WebHelpers.SendAndForgetAsync(HelpdeskSignalrHub.GetTicketSubs(ticketId,false,true), "updatedCustomField");


            var rules = AutomationRule.GetRulesByInstanceId(ticketInfo.InstanceID).Where(x => x.Type ==
                TriggerType.CustomFieldEdited);
            foreach (var rule in rules)
                await rule.ProcessRuleAsync(ticketInfo, userId, new() { FieldId = fieldId });

        }

        /// <summary>
        /// Sets default custom field values
        /// </summary>
        public static void SetDefaultFieldValues(int ticketId, int instanceId, int ticketCategoryId)
        {
            IEnumerable<int> cfIDs = new int[] { };
            // Only drop-down ticket fields of the instance that apply to the category (tied to no
            // category, or tied to this one) are considered.
            using (var cn = DBUtils.GetNewOpenConnection())
                cfIDs = cn.Query<int>(@"SELECT FieldID FROM hdCustomFields WHERE Type=@type AND InstanceID=@instanceId AND UsageType=@usage
								AND (hdCustomFields.FieldID NOT IN (SELECT FieldID FROM CustomFieldCategories) OR hdCustomFields.FieldID IN (SELECT FieldID FROM CustomFieldCategories WHERE CategoryID=@ticketCategoryId))",
                    new { instanceId, type = CustomFieldType.SelectionCombo, ticketCategoryId , usage = CustomFieldUsageType.Ticket});


            // Fields with no option marked IsDefault stay unset; passing the option ID makes
            // SetFieldValue keep the text without another lookup.
            foreach (var fId in cfIDs)
            {
                var defaultOption = GetDefaultOption(fId);
                if (defaultOption != null)
                {
                    //save the option as default
                    SetFieldValue(ticketId, fId, defaultOption.OptionValue, CustomFieldType.SelectionCombo,
                        optionId: defaultOption.OptionID);
                }
            }

        }

        /// <summary>
        /// If no value provided, then the field value is deleted
        /// </summary>
        private static void DeleteFieldValue(int fieldId, int entityId, CustomFieldUsageType usageType = CustomFieldUsageType.Ticket)
        {
            // Removes the row from the value table for the usage type; a missing row is not an
            // error.
            GetTableNames(usageType, out var tableName, out var idColumnName);

            using (var cn = DBUtils.GetNewOpenConnection())
                cn.Execute($"DELETE FROM {tableName} WHERE {idColumnName}=@entityId and FieldID=@fieldId", new { entityId, fieldId});

        }


        /// <summary>
        /// Reads ticket values only. With returnUnsetFields every applicable field of the instance
        /// is listed, with Value null when unset, filtered by categoryIdForUnsetFields; otherwise
        /// only fields with a stored row for this ticket are returned, without an instance or
        /// category filter.
        /// </summary>
        public static List<TicketCustomField> GetFieldValues(int issueId, int instanceId, bool returnUnsetFields, int categoryIdForUnsetFields, AccessType minAccessType = AccessType.ForAdminsOnly)
        {
            // An empty cached field list up to minAccessType lets the query be skipped.
            if (GetCustomFields(instanceId, minAccessType).Count == 0)//no need for DB call
                return new List<TicketCustomField>();

            var p = new DynamicParameters();
            
            sbyte ticketCfUsage = 1;
            StringBuilder sbSQL = new StringBuilder($@"SELECT hdCustomFields.FieldName, hdCustomFields.FieldID, hdCustomFields.Type, hdCustomFields.Mandatory, hdCustomFields.UsageType, hdCustomFields.AccessType, hdCustomFields.ShowInGrid, hdCustomFields.OrderByNumber, hdCustomFieldValues.Value, hdCustomFieldValues.OptionID, hdCustomFields.ParentFieldID
					FROM hdCustomFields ");

            if (returnUnsetFields)
                sbSQL.Append($" LEFT JOIN hdCustomFieldValues WITH(NOLOCK) ON hdCustomFields.FieldID=hdCustomFieldValues.FieldID AND hdCustomFieldValues.IssueID = @IssueID");
            else
                sbSQL.Append($" INNER JOIN hdCustomFieldValues WITH(NOLOCK) ON hdCustomFields.FieldID=hdCustomFieldValues.FieldID AND hdCustomFieldValues.IssueID = @IssueID");

            p.Add("@IssueID", issueId);

            sbSQL.Append($" WHERE hdCustomFields.UsageType={ticketCfUsage} ");

            if (returnUnsetFields)
            {
                sbSQL.Append($@" AND hdCustomFields.InstanceID=@InstanceID
						AND (hdCustomFields.FieldID NOT IN (SELECT FieldID FROM CustomFieldCategories) OR hdCustomFields.FieldID IN (SELECT FieldID FROM CustomFieldCategories WHERE CategoryID=@categoryId)) ");

                p.Add("@InstanceID", instanceId);
                p.Add("@categoryId", categoryIdForUnsetFields);
            }


            // Keeps fields whose AccessType number is at most minAccessType.
            sbSQL.Append($" AND hdCustomFields.AccessType <= {(int)minAccessType}");

            sbSQL.Append(" ORDER BY hdCustomFields.OrderByNumber");

            using (var cn = DBUtils.GetNewOpenConnection())
                return cn.Query<TicketCustomField>(sbSQL.ToString(), p);
        }
        /// <summary>
        /// Clearing the parent also clears ParentOptionID on all of this field's options; setting a
        /// new parent leaves option links as they are.
        /// </summary>
        public static void SetParentField(int fieldId, int? parentFieldID)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                cn.Execute("UPDATE hdCustomFields SET ParentFieldID=@parentFieldID WHERE FieldID=@fieldId", new { fieldId, parentFieldID});

                if (!parentFieldID.HasValue) //remove parent options
                    cn.Execute("UPDATE hdCustomFieldOptions SET ParentOptionID=NULL WHERE FieldID=@fieldId", new { fieldId });
            }
        }

        /// <summary>
        /// Returns the definition with the item's value, Value and OptionID null when none is
        /// stored; null when itemId is 0 or the field does not exist.
        /// </summary>
        public static TicketCustomField GetFieldValue(int itemId, int fieldId, CustomFieldUsageType usageType = CustomFieldUsageType.Ticket)
        {
            if (itemId == 0)
                return null;

            GetTableNames(usageType, out var tableName, out var idColumnName);

            var sql = $@"SELECT hdCustomFields.FieldName, hdCustomFields.FieldID, hdCustomFields.Type, hdCustomFields.Mandatory, hdCustomFields.UsageType, hdCustomFields.AccessType, hdCustomFields.ShowInGrid, hdCustomFields.OrderByNumber,
						{tableName}.Value, {tableName}.OptionID
					FROM hdCustomFields
					LEFT JOIN {tableName} WITH(NOLOCK) ON hdCustomFields.FieldID={tableName}.FieldID AND {tableName}.{idColumnName} = @itemId
					WHERE hdCustomFields.FieldID = @fieldId";

            using (var cn = DBUtils.GetNewOpenConnection())
                return cn.Query<TicketCustomField>(sql, new Params() { { "itemId", itemId }, { "fieldId", fieldId } }).FirstOrDefault();
        }


        /// <summary>
        /// Unlike GetFieldValues this works for any usage type and applies no category or access
        /// filter; the value table is aliased t.
        /// </summary>
        public static IEnumerable<TicketCustomField> GetFieldValuesForObject(int itemId, bool returnUnsetFields, int instanceId, CustomFieldUsageType usageType)
        {
            GetTableNames(usageType, out var tableName, out var idColumnName);

            using (var cn = DBUtils.GetNewOpenConnection())
            {
                var sql = new StringBuilder($@"SELECT hdCustomFields.FieldName, hdCustomFields.FieldID, hdCustomFields.Type, hdCustomFields.Mandatory, hdCustomFields.UsageType, hdCustomFields.AccessType, hdCustomFields.ShowInGrid, hdCustomFields.OrderByNumber, t.Value, t.OptionID, hdCustomFields.ParentFieldID 
					FROM hdCustomFields ");

                if (returnUnsetFields)
                    sql.Append($" LEFT JOIN {tableName} t ON hdCustomFields.FieldID=t.FieldID AND t.{idColumnName} = @ItemID");
                else
                    sql.Append($" INNER JOIN {tableName} t ON hdCustomFields.FieldID=t.FieldID AND t.{idColumnName} = @ItemID");
                
                sql.Append($" WHERE hdCustomFields.InstanceID=@InstanceID AND hdCustomFields.UsageType={(int)usageType} ");
                sql.Append(" ORDER BY hdCustomFields.OrderByNumber");

                return cn.Query<TicketCustomField>(sql.ToString(), new Params() { { "ItemID", itemId }, { "InstanceID", instanceId } });
            }


        }


        /// <summary>
        /// True when some existing field is tied to fromCategoryId but not to toCategoryid; fields
        /// tied to no category are never counted.
        /// </summary>
        public static bool LostFieldsCheck(int fromCategoryId, int toCategoryid)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
                return cn.Query(@"SELECT FieldID FROM CustomFieldCategories WHERE CategoryID=@fromCategoryId AND FieldID in (SELECT FieldID FROM hdCustomFields) AND FieldID NOT IN (SELECT FieldID FROM CustomFieldCategories WHERE CategoryID=@toCategoryid)",
                    new { fromCategoryId, toCategoryid }).Any();
        }

        /// <summary>
        /// Returns null when the option ID does not exist.
        /// </summary>
        static string GetFieldOptionValue(int optionId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
                return cn.ExecuteScalar<string>("SELECT OptionValue FROM hdCustomFieldOptions WHERE OptionID=@OptionID", new { OptionID = optionId });
        }

        /// <summary>
        /// For drop-down fields a numeric value is read as an option ID and replaced by its text;
        /// anything else is returned as its string, and null stays null.
        /// </summary>
        public static string GetFieldOptionValue(CustomFieldInfo field, object? value)
        {
            if (field.Type == CustomFieldType.SelectionCombo && value != null && StringUtils.IsNumeric(value))
                return GetFieldOptionValue(Convert.ToInt32(value));

            if (value == null)
                return null;
            else
                return value.ToString();
        }
        public static int AddField(string fieldName, CustomFieldType fieldType, int instanceId, AccessType accessType, bool mandatory, bool showInGrid, CustomFieldUsageType usage = CustomFieldUsageType.Ticket)
        {
            ClearCache(instanceId);

            using (var cn = DBUtils.GetNewOpenConnection())
                return (int)cn.ExecuteScalar<decimal>("INSERT INTO hdCustomFields (InstanceID, Type, FieldName, AccessType, Mandatory, OrderByNumber, ShowInGrid, UsageType) VALUES (@InstanceID, @Type, @FieldName, @AccessType, @Mandatory, @OrderByNumber, @ShowInGrid, @UsageType) SELECT @@IDENTITY",
                    new { instanceId, Type = fieldType, fieldName, accessType, mandatory, showInGrid, OrderByNumber = 1000, UsageType = usage });
        }

        /// <summary>
        /// Uses the caller's connection, opening it only when it is not open and closing it only in
        /// that case, so an open connection stays open. Fails when any mandatory ticket field that
        /// applies to the category has no row or an empty value; with no mandatory fields it
        /// passes.
        /// </summary>
        public static bool CheckMandatoryFieldsForTicket(int ticketId, int instanceId, int categoryId, SqlConnection cn)
        {
            bool opened = false;

            bool passed = true;

            if (cn.State != ConnectionState.Open)
            {
                opened = true;
                cn.Open();
            }

            var sql = $@"SELECT hdCustomFieldValues.Value
				FROM hdCustomFields
				LEFT JOIN hdCustomFieldValues WITH(NOLOCK) ON hdCustomFields.FieldID=hdCustomFieldValues.FieldID AND hdCustomFieldValues.IssueID = @IssueID
				WHERE hdCustomFields.Mandatory=1 AND hdCustomFields.InstanceID=@InstanceID AND hdCustomFields.UsageType=1";

            sql += @" AND (hdCustomFields.FieldID NOT IN (SELECT FieldID FROM CustomFieldCategories)
					OR hdCustomFields.FieldID IN (SELECT FieldID FROM CustomFieldCategories WHERE CategoryID=@categoryId)) ";

            var values = cn.Query<dynamic>(sql, new { IssueID = ticketId, InstanceID = instanceId, categoryId });

            foreach (var v in values)
                if (v.Value == null || v.Value.ToString() == "")
                {
                    passed = false;
                    break;
                }

            if (opened)
                cn.Close();

            return passed;
        }

        public static void EditFieldOption(int optionId, string optionText, bool isDefault, bool isDisabled, int? parentOptionId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                var cfId = cn.Query<int>($"SELECT FieldID FROM hdCustomFieldOptions WHERE OptionID=@optionId", new { optionId });

                // When the option becomes default, only other options of the field with the same
                // parent option or no parent lose their flag, so each parent option can have its
                // own default.
                cn.Execute("UPDATE hdCustomFieldOptions SET OptionValue=@OptionValue, IsDefault=@isDefault, IsDisabled=@isDisabled, ParentOptionID=@parentOptionId WHERE OptionID=@optionId",
                    new { OptionValue = optionText, optionId,  isDefault, isDisabled, parentOptionId});

                //in the interest of correct data we remove default values from all other options:
                if (isDefault)
                    cn.Execute("UPDATE hdCustomFieldOptions SET IsDefault=0 WHERE FieldID=@fieldId AND OptionID<>@optionId AND (ParentOptionID=@parentOptionId OR ParentOptionID IS NULL)",
                        new { fieldId = cfId, optionId, parentOptionId});

                //reflect new text value in issues
                cn.Execute("UPDATE hdCustomFieldValues SET Value=@optionText WHERE FieldID=@fieldId AND OptionID=@optionId",
                    new { optionText, fieldId = cfId, optionId });
                // Stored values keep option text beside OptionID, so renaming rewrites Value in
                // all four value tables.
                cn.Execute("UPDATE hdCustomFieldValuesForAssets SET Value=@optionText WHERE FieldID=@fieldId AND OptionID=@optionId",
                    new { optionText, fieldId = cfId, optionId });
                cn.Execute("UPDATE hdCustomFieldValuesForUsers SET Value=@optionText WHERE FieldID=@fieldId AND OptionID=@optionId",
                    new { optionText, fieldId = cfId, optionId });
                cn.Execute("UPDATE hdCustomFieldValuesForCompanies SET Value=@optionText WHERE FieldID=@fieldId AND OptionID=@optionId",
                    new { optionText, fieldId = cfId, optionId });
            }
        }

        //returns new id of the added option
        public static int AddFieldOption(int fieldId, string optionText, bool isDefault, int? parentOptionID = null)
        {
            // Blank text adds nothing and returns 0.
            if (String.IsNullOrWhiteSpace(optionText))
                return 0;

            using (var cn = DBUtils.GetNewOpenConnection())
            {
                //remove default value from all other options if any
                if (isDefault)
                    cn.Execute("UPDATE hdCustomFieldOptions SET IsDefault=0 WHERE FieldID=@fieldId", new { fieldId });

                // Text is cut to 500 characters; a new default clears IsDefault on every other
                // option of the field regardless of parent, unlike EditFieldOption.
                return (int)cn.ExecuteScalar<decimal>("INSERT INTO hdCustomFieldOptions (FieldID, OptionValue, IsDefault, ParentOptionID) VALUES (@FieldID, @OptionValue, @IsDefault, @ParentOptionID) SELECT @@IDENTITY",
                        new { fieldId, OptionValue = StringUtils.Left(optionText, 500), isDefault, parentOptionID});
            }
        }

        public static void DeleteFieldOption(int optionId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                // Child options lose their link to this option first, as DeleteField does before
                // removing options.
                cn.Execute("UPDATE hdCustomFieldOptions SET ParentOptionID = NULL WHERE ParentOptionID=@optionId", new { optionId });

                cn.Execute("DELETE FROM hdCustomFieldOptions WHERE OptionID=@optionId", new { optionId });
            }
        }

        public static void DeleteField(int fieldId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                // Reading InstanceID doubles as an existence check; an unknown ID does nothing.
                var instanceId = cn.ExecuteScalar<int?>("SELECT InstanceID FROM hdCustomFields WHERE FieldID=@fieldId", new { fieldId });
                if (!instanceId.HasValue)
                    return;

                // Logged before deletion, while GetFieldInfo can still read the field's name.
                AuditLog.Log($"deleted {GetFieldInfo(fieldId).FieldName} custom field", instanceId.Value);

                //remove parent options - otherwise we get foreign constraint error while removing options
                cn.Execute($@"UPDATE hdCustomFieldOptions SET ParentOptionID = NULL WHERE ParentOptionID IN (SELECT OptionID FROM hdCustomFieldOptions WHERE FieldID=@fieldId)", new { fieldId });

                //remove all values
                cn.Execute("DELETE FROM hdCustomFieldOptions WHERE FieldID=@fieldId", new { fieldId });
                // Only the ticket value delete gets a 60-second command timeout.
                cn.Execute("DELETE FROM hdCustomFieldValues WHERE FieldID=@fieldId", new { fieldId }, commandTimeout: 60);
                cn.Execute("DELETE FROM hdCustomFieldValuesForAssets WHERE FieldID=@fieldId", new { fieldId });
                cn.Execute("DELETE FROM hdCustomFieldValuesForUsers WHERE FieldID=@fieldId", new { fieldId });
                cn.Execute("DELETE FROM hdCustomFieldValuesForCompanies WHERE FieldID=@fieldId", new { fieldId });
                
                // Category links, then the field row, then parent references from other fields are
                // removed, and the instance's cached list is cleared last.
                cn.Execute("DELETE FROM CustomFieldCategories WHERE FieldID=@fieldId", new { fieldId });

                //and the field itself
                cn.Execute("DELETE FROM hdCustomFields WHERE FieldID=@fieldId", new { fieldId });

                // also remove references to this field in parentFieldId
                cn.Execute($@"UPDATE hdCustomFields SET ParentFieldID = NULL WHERE ParentFieldID=@fieldId", new { fieldId });

                ClearCache(instanceId.Value);
            }
        }

        /// <summary>
        /// Ordered by OrderByNumber, then text; returnDisabled false drops disabled options, as the
        /// renderer asks.
        /// </summary>
        public static List<CustomFieldOption> GetFieldOptions(int fieldId, bool returnDisabled = true)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                return cn.Query<CustomFieldOption>($@"SELECT OptionID, OptionValue, IsDefault, OrderByNumber, IsDisabled, ParentOptionID
					FROM hdCustomFieldOptions WITH(FORCESEEK) WHERE FieldID=@FieldID {(returnDisabled ? "" : "AND IsDisabled=0")} ORDER BY OrderByNumber, OptionValue", new { FieldID = fieldId });
            }
        }


        /// <summary>
        /// Takes the first option marked IsDefault; only OptionID and OptionValue are filled.
        /// </summary>
        static CustomFieldOption GetDefaultOption(int fieldId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
                
                return cn.Query<CustomFieldOption>("SELECT OptionID, OptionValue FROM hdCustomFieldOptions WHERE FieldID=@FieldID AND IsDefault=1", new { FieldID = fieldId }).FirstOrDefault();
            
        }

        /// <summary>
        /// With an array, options get OrderByNumber 1, 2, 3… in array order, limited to this field
        /// and sent as one batch; without it every option gets 1, so GetFieldOptions falls back to
        /// sorting by text.
        /// </summary>
        public static void ReorderCustomFieldOptions(int fieldId, int[] orderedOptions = null)
        {
            var sql = "";

            if (orderedOptions == null)
                sql = "UPDATE hdCustomFieldOptions SET OrderByNumber=1 WHERE FieldID=@fieldId ";
            else
                for (int i = 0; i < orderedOptions.Length; i++)
                    sql += $" UPDATE hdCustomFieldOptions SET OrderByNumber={(i + 1)} WHERE OptionID={orderedOptions[i]} AND FieldID=@fieldId ";

            using (var cn = DBUtils.GetNewOpenConnection())
                cn.Execute(sql, new { fieldId = fieldId });
        }

        /// <summary>
        /// Field ID 0 returns the enum's zero value without a query; an unknown ID also yields the
        /// zero value.
        /// </summary>
        public static CustomFieldType GetFieldType(int fieldId)
        {
            if (fieldId == 0)
                return 0;

            using (var cn = DBUtils.GetNewOpenConnection())
                return cn.ExecuteScalar<CustomFieldType>("SELECT Type FROM hdCustomFields WHERE FieldID=@fieldId", new { fieldId = fieldId });
        }

        /// <summary>
        /// Per-instance list of all ticket fields up to ForAdminsOnly, filled by GetCustomFields
        /// for 20 minutes and emptied by ClearCache.
        /// </summary>
        static FastCache<int, List<CustomFieldInfo>> _cfCache = new(20_000);

        /// <summary>
        /// With no category, no section and Ticket usage, the cached list is filtered in memory by
        /// type, grid visibility and access level; other calls query each time, e.g. categoryId 5
        /// returns fields tied to category 5 plus those tied to none.
        /// </summary>
        public static List<CustomFieldInfo> GetCustomFields(int instanceId, AccessType minAccessType, bool considerGridVisibility = false,
            int categoryId = 0, CustomFieldUsageType usage = CustomFieldUsageType.Ticket,
            CustomFieldType? fieldType = null, int? sectionId = null)
        {
            if (categoryId == 0 && !sectionId.HasValue && usage == CustomFieldUsageType.Ticket)
            {
                //trying to cache if there is no category restriction
                return _cfCache.GetOrAdd(instanceId, i => GetCustomFieldsFromDB(i, AccessType.ForAdminsOnly, false, new[] { CustomFieldUsageType.Ticket }), TimeSpan.FromMinutes(20))
                        .Where(c => (!fieldType.HasValue || c.Type == fieldType.Value)
                            && (!considerGridVisibility || c.ShowInGrid)
                            && c.AccessType <= minAccessType)
                        .ToList();
            }

            return GetCustomFieldsFromDB(instanceId, minAccessType, considerGridVisibility, new[] { usage }, categoryId == 0 ? null : new int[] { categoryId }, fieldType, sectionId);
        }

        public static List<CustomFieldInfo> GetCustomFieldsFromDB(int instanceId, AccessType minAccessType, bool considerGridVisibility, CustomFieldUsageType[] usage,
            int[] categoryIds = null, CustomFieldType? fieldType = null, int? sectionId = null)
        {
            var sbSQL = new StringBuilder("SELECT FieldID, Type, FieldName, AccessType, Mandatory, OrderByNumber, ShowInGrid, UsageType, ParentFieldID FROM hdCustomFields WHERE InstanceID=@InstanceID");

            if (considerGridVisibility)
                sbSQL.Append($" AND ShowInGrid = 1");

            sbSQL.Append($" AND AccessType<={(int)minAccessType}");

            sbSQL.Append(" AND UsageType in @usage");
            
            if (fieldType != null)
                sbSQL.Append($" AND Type={(int)fieldType}");

            if (categoryIds != null) //-1 for NO category
            {
                if (categoryIds.Length == 1 && categoryIds[0] == -1)
                    sbSQL.Append(" AND FieldID NOT IN (SELECT FieldID FROM CustomFieldCategories) ");
                else
                    sbSQL.Append(" AND (FieldID NOT IN (SELECT FieldID FROM CustomFieldCategories) OR FieldID IN (SELECT FieldID FROM CustomFieldCategories WHERE CategoryID in @categoryIds)) ");
            }
            else
            if (sectionId.HasValue)
            {
                sbSQL.Append(" AND (FieldID NOT IN (SELECT FieldID FROM CustomFieldCategories) OR FieldID IN (SELECT FieldID FROM CustomFieldCategories WHERE CategoryID IN (SELECT CategoryID FROM hdCategories WHERE SectionID=@sectionId)) ) ");
            }

            sbSQL.Append(" ORDER BY OrderByNumber");

            using (var cn = DBUtils.GetNewOpenConnection())
                return cn.Query<CustomFieldInfo>(sbSQL.ToString(), new Params()
                {
                    {"InstanceID", instanceId },
                    {"categoryIds", categoryIds },
                    {"sectionId", sectionId },
                    {"usage", usage.Cast<int>() }
                }).AsList();
        }

        public static void ClearCache(int instanceId) //use when custom fields are changed
        {
            _cfCache.Remove(instanceId);
        }

        /// <summary>
        /// Returns HTML for one field's input named "cf{fieldId}", or "cfFrom"/"cfTo" for date
        /// ranges, the names ReadCustomFieldsFromPostBack reads. A given value wins; when value is
        /// null on a POST, the posted form value is shown again.
        /// </summary>
        public static string RenderCustomFieldInput(CustomFieldType type, int fieldId, object value,
            bool showEmptyOptionForDropDowns, bool showDateRangeInsteadOfSingle = false, Dictionary<string /*name*/, string /*value*/> htmlAttributes = null,
            bool forceSingleLine = true, bool preselectDefault = true, string? fieldName = "", int? parentFieldId = null, bool renderMutiselect=false)
        {
            if (htmlAttributes == null)
                htmlAttributes = new Dictionary<string, string>();

            // The empty first option carries the field name and is shown grey; the first mousedown
            // blanks its text and resets the colour, with any caller's onmousedown and style
            // appended after.
            if (type == CustomFieldType.SelectionCombo & showEmptyOptionForDropDowns)
            {
                htmlAttributes["onmousedown"] = "if(this.options[0].text) { this.options[0].text = ''; } this.style.color = '';" + htmlAttributes.GetValueOrDefault("onmousedown");
                htmlAttributes["style"] = "color:#aaa;" + htmlAttributes.GetValueOrDefault("style");
            }

            string sHTMLAttribsJoined = "";
            string sClass = "";
            // The class value is kept apart because the date inputs build their own class
            // attribute.
            if (htmlAttributes.Count > 0)
            {
                foreach (var htmlAttribute in htmlAttributes)
                    sHTMLAttribsJoined += " " + htmlAttribute.Key + "=\"" + htmlAttribute.Value + "\"";
                htmlAttributes.TryGetValue("class", out sClass);
            }

            var sb = new StringBuilder();
            
            // Multiline fields render as a single-line text box unless forceSingleLine is false.
            if (type == CustomFieldType.MultilineText && forceSingleLine)
                type = CustomFieldType.Text;

            var isPostBack = HttpContextHelper.Current != null && HttpContextHelper.Current.Request.Method == "POST";
            var request = HttpContextHelper.Current.Request;
            switch (type)
            {
                case CustomFieldType.Text:
                case CustomFieldType.Address:
                case CustomFieldType.Number:
                    // Number values show commas as dots, e.g. "3,5" becomes "3.5", the decimal
                    // form number inputs accept.
                    sb.Append($"<input {(type == CustomFieldType.Number ? "type='number' step='0.01'" : "type='text'")} name='cf{fieldId}' id='CustomFieldValue{fieldId}' placeholder='{HttpUtility.HtmlEncode(fieldName)}' {sHTMLAttribsJoined} ");
                    if (value != null)
                        if (type == CustomFieldType.Number)
                            sb.Append($" value='{HttpUtility.HtmlEncode(value.ToString().Replace(',', '.'))}' ");
                        else
                            sb.Append($" value='{HttpUtility.HtmlEncode(value)}' ");
                    else
                        if (isPostBack && WebHelpers.Form(request, $"cf{fieldId}") != null)
                        sb.Append($" value='{HttpUtility.HtmlEncode(WebHelpers.Form(request, $"cf{fieldId}"))}' ");

                    if (type == CustomFieldType.Address)
                        sb.Append($" class='locationCF' ");

                    sb.Append("/>");
                    break;

                case CustomFieldType.MultilineText:
                    sb.Append($"<textarea name='cf{fieldId}' id='CustomFieldValue{fieldId}' rows='3' cols='40' style='width:100%' {sHTMLAttribsJoined} placeholder='{HttpUtility.HtmlEncode(fieldName)}' >");

                    if (value != null)
                        sb.Append(HttpUtility.HtmlEncode(value));
                    else
                        if (isPostBack && WebHelpers.Form(request, $"cf{fieldId}") != null)
                        sb.Append(HttpUtility.HtmlEncode(WebHelpers.Form(request, $"cf{fieldId}")));

                    sb.Append("</textarea>");
                    break;

                case CustomFieldType.Date:
                case CustomFieldType.DateAndTime:
                    // Range mode expects value to be a DateRange, as ReadCustomFieldsFromPostBack
                    // builds, and uses only the class from htmlAttributes.
                    if (showDateRangeInsteadOfSingle)
                    {
                        //append datepickers
                        sb.Append("<span style='white-space:nowrap'>");
                        sb.Append($"<input placeholder='from' type='date' name='cfFrom{fieldId}' id='CustomFieldValueFrom{fieldId}' class='cfDateRange {sClass}' ");
                        if (value != null && value is not DBNull && value.ToString() != "")
                            sb.Append($" value='{(Convert.ToDateTime(((DateRange)value).From)).ToString("yyyy-MM-dd")}' ");
                        sb.Append("/>");

                        sb.Append($"<input placeholder='to' type='date' name='cfTo{fieldId}' id='CustomFieldValueTo{fieldId}' class='cfDateRange {sClass}' ");
                        if (value != null && value is not DBNull && value.ToString() != "")
                            sb.Append($" value='{(Convert.ToDateTime(((DateRange)value).To)).ToString("yyyy-MM-dd")}' ");
                        sb.Append("/>");
                        sb.Append("</span>");
                    }
                    else
                    {
                        // min 1753-01-01 is the lower bound of SQL Server's datetime type.
                        sb.Append($"<input type='{(type == CustomFieldType.DateAndTime ? "datetime-local" : "date")}' name='cf{fieldId}' id='CustomFieldValue{fieldId}' class='{sClass}' min='1753-01-01' title='{HttpUtility.HtmlEncode(fieldName)}' {sHTMLAttribsJoined} ");
                        // Stored values are reformatted to yyyy-MM-dd or yyyy-MM-dd HH:mm;
                        // unparseable ones fall back to the posted value.
                        if (value != null && !(value is DBNull) && value.ToString() != "" && DateTime.TryParse(value.ToString(), out var dtVal))
                            sb.Append($" value='{dtVal.ToString(type == CustomFieldType.DateAndTime ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd")}' ");
                        else
                            if (isPostBack && WebHelpers.Form(request, $"cf{fieldId}") != null)
                            sb.Append($" value='{HttpUtility.HtmlEncode(WebHelpers.Form(request, $"cf{fieldId}"))}' ");

                        sb.Append("/>");
                    }
                    break;

                case CustomFieldType.SelectionCombo:
                    sb.Append($"<select name='cf{fieldId}' id='CustomFieldValue{fieldId}' {sHTMLAttribsJoined} ");
                    // The parent field and each option's parent option are written as data
                    // attributes in the markup.
                    if (parentFieldId.HasValue && parentFieldId != 0)
                        sb.Append($" data-parentId='{parentFieldId}' ");
                    sb.Append('>');

                    if (showEmptyOptionForDropDowns)
                        sb.Append($"<option value=''>{HttpUtility.HtmlEncode(fieldName)}</option>");

                    // Option values are option IDs, and an option is selected when value equals
                    // its ID or its text (trimmed, case-insensitive). Without a value, the posted
                    // ID wins, then the default option when preselectDefault; disabled options are
                    // left out.
                    foreach (var option in GetFieldOptions(Convert.ToInt32(fieldId), false))
                    {
                        sb.Append($"<option value='{option.OptionID}' ");

                        if (value != null)
                        {
                            if (option.OptionID.ToString() == value.ToString() || option.OptionValue.EqualsTrimmed(value.ToString(), StringComparison.OrdinalIgnoreCase))
                                sb.Append(" selected ");
                        }
                        else
                        {
                            if (isPostBack && WebHelpers.Form(request, $"cf{fieldId}") == option.OptionID.ToString())
                                sb.Append(" selected ");
                            else if (option.IsDefault && preselectDefault)
                                sb.Append(" selected ");
                        }

                        if (option.ParentOptionID != null)
                            sb.Append($" data-parentOptionId='{option.ParentOptionID}'");

                        sb.Append($">{HttpUtility.HtmlEncode(option.OptionValue)}</option>");
                    }

                    sb.Append("</select>");
                    break;

                case CustomFieldType.Multiselect:
                    sb.Append($"<select name='cf{fieldId}' id='CustomFieldValue{fieldId}' {sHTMLAttribsJoined} ");
                    sb.Append($"class='{renderMutiselect.Then("multiselectCF")} {sClass}' {renderMutiselect.Then("multiple")} >");

                    if (showEmptyOptionForDropDowns && !renderMutiselect)
                        sb.Append("<option value=''></option>");

                    foreach (var option in GetFieldOptions(Convert.ToInt32(fieldId), false))
                    {
                        // Options use their text as value because the stored value is a
                        // comma-separated list of texts.
                        sb.Append($"<option value='{HttpUtility.HtmlEncode(option.OptionValue)}' ");


                        // Example: value "Red, Blue" is tested as ",Red, Blue,", which matches
                        // options Red and Blue, since spaces after a comma are allowed, but not
                        // Re; escaping keeps option text literal.
                        if (value != null)
                        {
                            // if select is multi, keep that in mind:
                            var isSelected = Regex.IsMatch("," + value + ",", ",\\s*" + Regex.Escape(option.OptionValue) + ",");
                            if (isSelected)
                                sb.Append(" selected ");
                        }

                        sb.Append($">{HttpUtility.HtmlEncode(option.OptionValue)}</option>");
                    }

                    sb.Append("</select>");
                    break;


                case CustomFieldType.Checkbox:
                    sb.Append($"<input type='checkbox' value='1' name='cf{fieldId}' id='CustomFieldValue{fieldId}' {sHTMLAttribsJoined} ");
                    if (value != null)
                    {
                        // Checked for "1" or "true" in any case.
                        if (value.ToString() == "1" || bool.TryParse(value.ToString(), out bool b) && b)
                            sb.Append(" checked ");
                    }

                    sb.Append("/>");
                    break;
            }

            return sb.ToString();
        }


        /// <summary>
        /// For each field, reads "cf{id}" from the form first and the query string second, converts
        /// it by type and maps field ID to value. Empty values are left out unless
        /// includeEmptyValues, in which case every field gets an entry, null when absent.
        /// </summary>
        public static Dictionary<int, object> ReadCustomFieldsFromPostBack(BaseController controller,
            bool includeEmptyValues = false,
            CustomFieldUsageType usageType = CustomFieldUsageType.Ticket,
            IEnumerable<CustomFieldInfo> customFieldsToRead = null)
        {
            if (controller == null)
                return new Dictionary<int, object>(0);

            var request = controller.Request;

            // The pattern matches only cf or cfFrom followed by digits, so with no such key in
            // query or form no field list is loaded.
            if (!includeEmptyValues) //do a cheap check
                if (!request.Query.Keys.Concat(request.HasFormContentType ? request.Form.Keys : Array.Empty<string>()).Where(k => k != null && CfRegex().IsMatch(k)).Any())
                    return new Dictionary<int, object>(0); //no point in looking - there are no CF in the request

            // The default list is every field of the usage type at all access levels up to
            // ForAdminsOnly.
            var cfs = customFieldsToRead ?? GetCustomFields(controller.CurrentInstanceID, AccessType.ForAdminsOnly, false, 0, usageType);

            var dict = new Dictionary<int, object>(cfs.Count()); 

            foreach (var cf in cfs)
            {
                object cfValue;
                switch (cf.Type)
                {
                    case CustomFieldType.Date:
                    case CustomFieldType.DateAndTime:
                        cfValue = WebHelpers.Form(request, "cf" + cf.FieldID) ?? WebHelpers.Query(request, "cf" + cf.FieldID);

                        //try DateRange
                        try
                        {
                            // A single date is parsed strictly, and a bad string throws and leaves
                            // null. Otherwise a missing range end defaults to one year ago for
                            // From or now for To, e.g. only cfTo given yields a range from now
                            // minus one year to that date.
                            if (cfValue != null)
                                cfValue = DateTime.Parse((string)cfValue);
                            else if (!String.IsNullOrEmpty(WebHelpers.Form(request, "cfFrom" + cf.FieldID))
                                  || !String.IsNullOrEmpty(WebHelpers.Form(request, "cfTo" + cf.FieldID))
                                  || !String.IsNullOrEmpty(WebHelpers.Query(request, "cfFrom" + cf.FieldID))
                                  || !String.IsNullOrEmpty(WebHelpers.Query(request, "cfTo" + cf.FieldID))
                                  )
                            {
                                DateTime from, to;

                                if (!DateTime.TryParse(WebHelpers.Form(request, "cfFrom" + cf.FieldID) ?? WebHelpers.Query(request, "cfFrom" + cf.FieldID), out from))
                                    from = DateTime.Now.AddYears(-1);

                                if (!DateTime.TryParse(WebHelpers.Form(request, "cfTo" + cf.FieldID) ?? WebHelpers.Query(request, "cfTo" + cf.FieldID), out to))
                                    to = DateTime.Now;

                                cfValue = new DateRange()
                                {
                                    From = from,
                                    To = to,
                                };

                            }
                        }
                        catch { cfValue = null; }
                        break;

                    case CustomFieldType.SelectionCombo:
                        cfValue = WebHelpers.Form(request, "cf" + cf.FieldID) ?? WebHelpers.Query(request, "cf" + cf.FieldID);
                        try
                        {
                            // 0 becomes null, so the empty placeholder option counts as no value;
                            // parsing exceptions also give null.
                            var num = StringUtils.IntParseFast((string)cfValue);
                            cfValue = num == 0 ? null : num;
                        }
                        catch { cfValue = null; }
                        break;

                    // Any present value, even an empty one, means checked; an absent key stays
                    // null.
                    case CustomFieldType.Checkbox:
                        cfValue = WebHelpers.Form(request, "cf" + cf.FieldID) ?? WebHelpers.Query(request, "cf" + cf.FieldID);
                        if (cfValue != null)
                            cfValue = true; //drop-downs set it to 1, formfields set them empty        
                        break;

                    default:
                        var val = WebHelpers.Form(request, "cf" + cf.FieldID) ?? WebHelpers.Query(request, "cf" + cf.FieldID);
                        // Numbers that decimal.TryParse accepts in the current culture become
                        // decimal; other text stays as it is.
                        if (cf.Type == CustomFieldType.Number && decimal.TryParse(val, out var d))
                            cfValue = d;
                        else
                            cfValue = val;
                        break;
                }

                // Empty strings are dropped like nulls unless includeEmptyValues.
                if ((cfValue != null && cfValue.ToString() != "") | includeEmptyValues)
                    dict.Add(cf.FieldID, cfValue);

            }

            return dict;
        }


        /// <summary>
        /// Reads with includeEmptyValues, so fields missing from the request, including unchecked
        /// checkboxes, reach SetFieldValue as null and their stored values are deleted.
        /// </summary>
        public static Dictionary<int, object> UpdateCustomFieldsFromPostBack(BaseController controller, int entityId, CustomFieldUsageType usageType)
        {
            var cFields = ReadCustomFieldsFromPostBack(controller, true, usageType);

            //save the values:
            foreach (var f in cFields)
                CustomFields.SetFieldValue(entityId, f.Key, f.Value, usageType: usageType);

            return cFields;
        }

        public static void UpdateCustomField(int fieldId, string name, CustomFieldType type, AccessType accessType, bool mandatory, bool showInGrid)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                // OUTPUT inserted.InstanceID returns the updated row's instance, so the cache is
                // cleared only when the field exists.
                var instanceId = cn.Query<int?>("UPDATE hdCustomFields SET FieldName=@FieldName, Type=@Type, AccessType=@AccessType, Mandatory=@Mandatory, ShowInGrid=@ShowInGrid OUTPUT inserted.InstanceID WHERE FieldID=" + fieldId.ToString(), new { FieldName = name, Type = type, AccessType = accessType, Mandatory = mandatory, ShowInGrid = showInGrid }).FirstOrDefault();
                if (instanceId != null)
                    ClearCache((int)instanceId);
            }
        }


        /// <summary>
        /// Returns null for an unknown ID.
        /// </summary>
        public static CustomFieldInfo GetFieldInfo(int id)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
                return cn.Query<CustomFieldInfo>("SELECT FieldID, Type, FieldName, AccessType, Mandatory, OrderByNumber, ShowInGrid, UsageType, ParentFieldID FROM hdCustomFields WHERE fieldId = @fieldId", new { fieldId = id }).FirstOrDefault();
        }

        /// <summary>
        /// Matches names such as cf12 and cfFrom12, but not cfTo12.
        /// </summary>
        [GeneratedRegex("^(cf|cfFrom)\\d+$")]
        private static partial Regex CfRegex();
    }
}
