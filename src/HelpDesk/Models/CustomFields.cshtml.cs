/*
 * Loads the admin-only custom fields for one instance and saves a new field order after a
 * drag-and-drop, then clears the cached field list for that instance.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using System.Collections.Generic;

namespace HelpDesk.Models
{
    public class CustomFieldsModel
    {
        public IEnumerable<CustomFieldInfo> CustomFields { get; set; }

        public CustomFieldsModel(int instanceId)
        {
            CustomFields = HelpDesk.BusinessLayer.CustomFields.GetCustomFields(instanceId, AccessType.ForAdminsOnly);
        }

        public static void ChangeCategoriesOrderAfterDragAndDrop(int[] array, int instanceId)
        {
            var cmdtext = "";

            for (var i = 0; i < array.Length; i++)
            {
                // Array position becomes a 1-based OrderByNumber: for [7, 3], field 7 gets 1 and
                // field 3 gets 2, and every update runs as one batch scoped to the instance.
                cmdtext += $"UPDATE hdCustomFields SET OrderByNumber = {(i + 1)} WHERE FieldId = {array[i]} AND InstanceID = @instanceId ";
            }
            using var conn = Jitbit.Utils.DBUtils.GetNewOpenConnection();
            conn.Execute(cmdtext, new { instanceId });

            // The cache is cleared only after the batch succeeds, so later reads pick up the new
            // order.
            HelpDesk.BusinessLayer.CustomFields.ClearCache(instanceId);
        }
    }
}
