/*
 * Gathers what the options editor for one custom field needs: its options, name, usage type and
 * field type, plus the parent field's options when the field depends on another dropdown.
 * Everything is loaded in the constructor through CustomFields.
 */
using HelpDesk.BusinessLayer;
using System.Linq;
using System.Collections.Generic;

namespace HelpDesk.Models
{
    public class CustomFieldOptionsModel
    {
        public int FieldId { get; private set; }
        public IEnumerable<CustomFieldOption> Options { get; set; }

        public bool ShowDefaultSortBtn { get; set; }

        public string FieldName { get; set; }

        //for dependent dropdown fields
        public int? ParentFieldID { get; private set; }

        public CustomFieldUsageType UsageType { get; private set; }

        public CustomFieldType Type { get; }

        //for dependent dropdown fields
        public IEnumerable<CustomFieldOption> ParentFieldOptions { get; set; }

        public CustomFieldOptionsModel(int fieldId)
        {
            FieldId = fieldId;
            Options = CustomFields.GetFieldOptions(fieldId);

            // True as soon as any option's OrderByNumber differs from 1. A field with no options
            // gives false.
            ShowDefaultSortBtn = Options.Where(o => o.OrderByNumber != 1).Any();

            var fieldInfo = CustomFields.GetFieldInfo(fieldId);
            ParentFieldID = fieldInfo.ParentFieldID;
            FieldName = fieldInfo.FieldName;
            UsageType = fieldInfo.UsageType;
            Type = fieldInfo.Type;

            // ParentFieldOptions stays null for a field without a parent.
            if (ParentFieldID != null)
                ParentFieldOptions = CustomFields.GetFieldOptions((int)ParentFieldID);
        }
    }
}
