/*
 * Edits a custom field definition together with the ticket categories it applies to. CreateModel
 * reads the field row and its CustomFieldCategories links. SaveToDb inserts or updates the field,
 * then rewrites those links on one connection. Selecting every category stores no link rows, the
 * same as selecting none.
 */
using System.Linq;
using System.Collections.Generic;
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;

namespace HelpDesk.Models
{
    public class EditCustomFieldModel : CustomFieldInfo
    {
        /// <summary>
        /// IDs of the categories the field is limited to; filled by CreateModel or by the caller
        /// before saving.
        /// </summary>
        public List<int> Categories { get; set; }

        public EditCustomFieldModel()
        {
            Categories = new List<int>();
        }

        public void SaveToDb(int instanceId)
        {
            this.FieldName = FieldName.StripHTMLFast();

            // A FieldID of 0 means a new field. AddField returns the new id, which the link rows
            // below need.
            if (FieldID != 0)
            {
                CustomFields.UpdateCustomField(FieldID, FieldName, Type, AccessType, Mandatory, ShowInGrid);
            }
            else
            {
                FieldID = CustomFields.AddField(FieldName, Type, instanceId, AccessType, Mandatory, ShowInGrid, UsageType);
            }

            CustomFields.UpdateCustomField(this.FieldID, this.FieldName, this.Type, this.AccessType, this.Mandatory, this.ShowInGrid);

            using (var conn = DBUtils.GetNewOpenConnection())
            {
                // Existing links are dropped first so the stored set ends up matching Categories
                // exactly.
                conn.Execute("DELETE FROM CustomFieldCategories WHERE FieldID=" + FieldID);
                // Only the counts are compared. A list as long as the instance's category list is
                // taken to mean all categories, and no links are inserted.
                if (Categories.Count != TicketCategories.GetCategories(instanceId).Count)
                {
                    foreach (var catId in Categories)
                    {
                        conn.Execute("INSERT INTO CustomFieldCategories (CategoryID, FieldID) VALUES (@c, @FieldID)",
                            new
                            {
                                c = catId,
                                FieldID
                            });
                    }

                    //user just uncheked category
                    //we need to purge hdCustomFieldValues from any extra records, since we don't really need them anymore
                    if (Categories.Any())
                    {
                        // Runs only for a non-empty subset, so an empty list never deletes values.
                        // The statement keeps values only for this instance's tickets whose
                        // category is among the links just written, with a 60-second timeout.
                        conn.Execute(
                        "DELETE FROM hdCustomFieldValues WHERE FieldID=@FieldID AND IssueID NOT IN (SELECT IssueID FROM hdIssues WHERE InstanceID=@InstanceID AND CategoryID IN (SELECT CategoryID FROM CustomFieldCategories WHERE FieldID=@FieldID))",
                        new { FieldID, InstanceID = instanceId }, commandTimeout: 60);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the field columns by id, then its category links. Categories is an empty list when
        /// the field has no links.
        /// </summary>
        public static EditCustomFieldModel CreateModel(int fieldId)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                var model = conn.Query<EditCustomFieldModel>($"SELECT FieldID, Type, FieldName, AccessType, Mandatory, OrderByNumber, ShowInGrid, UsageType FROM hdCustomFields WHERE FieldID={fieldId}").FirstOrDefault();

                model.Categories = conn.Query<int>($"SELECT CategoryID FROM CustomFieldCategories WHERE FieldID={fieldId}").AsList();

                return model;
            }
        }
    }
}
