/*
 * Holds what a ticket grid view needs: ticket rows as dynamic objects, the custom field
 * definitions, display options and a flat category list loaded for one instance by the
 * constructor. Each row is treated as a string-keyed dictionary, and the static helpers look up a
 * custom field's value by the field ID's string form. The instance helpers use the sorting
 * settings and the colour palettes to build a column's sort arrow and the inline CSS colour for a
 * selection-combo value.
 */
using HelpDesk.BusinessLayer;

namespace HelpDesk.Models
{
    [Serializable]
    public class TicketGridModel
    {
        [System.Xml.Serialization.XmlIgnore]//XmlIgnore for soaptickets because they are Dapper's ExpandoObj
        public List<dynamic> Tickets { get; set; }
        public List<CustomFieldInfo> CustomFields { get; set; }
        public bool ShowLastComments { get; set; }
        public int NumberOfCommentsToShow { get; set; }
        public bool AllowSorting { get; set; }
        public HashSet<string> HiddenColumns { get; set; }
        public int OrderByColumn { get; set; }

        /// <summary>
        /// Returns ALL categories in form of flat list, for displaying ticket.category
        /// </summary>
        public List<TicketCategory> AllCategories { get; private set; }

        /// <summary>
        /// Colors for custom fields, we chose the base HEX colors and pick the right one using modulo
        /// </summary>
        private readonly static string[] _cfColors = new string[] { "#4A662C", "#6F9A43", "#417197", "#6C8197", "#486348", "#48635A", "#485A63", "#626348",
            "#363528", "#93976C", "#6C7997", "#6C978B", "#6C9772", "#7D976C" };

        /// <summary>
        /// Has the same 14 entries as _cfColors, so a given value gets the same index in both
        /// palettes and only the shade changes with dark mode.
        /// </summary>
        private readonly static string[] _cfDarkColors = new string[] { "#6B8B4D", "#8ABF5E", "#6291B8", "#8CA1B8", "#6A8570", "#6A8582", "#6A7E8A", "#84876A",
            "#57554A", "#B0B48D", "#8C9FB8", "#8CB8AC", "#8CB89A", "#9EB88C" };

        /// <summary>
        /// Sets defaults: no last comments, two comments when they are shown, and no hidden
        /// columns.
        /// </summary>
        public TicketGridModel(int instanceId)
        {
            ShowLastComments = false;
            NumberOfCommentsToShow = 2;
            HiddenColumns = new HashSet<string>();

            AllCategories = TicketCategories.GetCategories(instanceId);
        }

        public static string GetCustomFieldValue(object dataObject, CustomFieldInfo field)
        {
            //dictionary of custom fields
            var ticketFieldValues = ((IDictionary<string, object>)dataObject);

            //find our custom field values by ID
            string fieldId = field.FieldID.ToString();
            // A missing key gives "" just like a null value, so the caller cannot tell the two
            // apart.
            if (ticketFieldValues.TryGetValue(fieldId, out var value))
            {
                //null values?
                if (value == null)
                    return "";

                switch (field.Type)
                {
                    case CustomFieldType.Date:
                    case CustomFieldType.DateAndTime:
                        // "g" formats with the current culture's short date and short time, and
                        // "d" with its short date. Text that does not parse as a date is returned
                        // unchanged.
                        var format = field.Type == CustomFieldType.DateAndTime ? "g" : "d";
                        if (DateTime.TryParse(value.ToString(), out var dateValue))
                            return dateValue.ToString(format);

                        return value.ToString();

                    default:
                        return value.ToString();
                }
            }

            return "";
        }

        public static TicketCustomField GetTicketCustomField(object dataObject, CustomFieldInfo field)
        {
            var ticketFieldValues = ((IDictionary<string, object>)dataObject);

            //find our custom field values by ID
            string fieldId = field.FieldID.ToString();

            // Unlike GetCustomFieldValue, a missing key leaves Value null instead of "", and the
            // raw object is kept unformatted.
            return new TicketCustomField()
            {
                FieldID = field.FieldID,
                Type = field.Type,
                FieldName = field.FieldName,
                Value = ticketFieldValues.TryGetValue(fieldId, out object value) ? value : null
            };
        }

        public string GetSortArrow(int colNum)
        {
            if (AllowSorting)
            {
                // The sign of OrderByColumn carries the direction: 3 means column 3 ascending and
                // -3 means column 3 descending.
                if (OrderByColumn == (colNum))//ASC
                    return " ▴";
                else if (OrderByColumn == (-colNum))//DESC
                    return " ▾";
            }

            return "";
        }

        public string GetCssForCustomFieldValue(object dataObject, CustomFieldInfo field, bool isDarkMode)
        {

            // Only selection-combo fields are coloured, so every other field type gets no style.
            if (field.Type != CustomFieldType.SelectionCombo)
                return "";

            //dictionary of custom fields
            var ticketFieldValues = ((IDictionary<string, object>)dataObject);

            //find our custom field valiues by ID
            string fieldId = field.FieldID.ToString();
            if (ticketFieldValues.TryGetValue(fieldId, out var value))
            {
                //null values get no color
                if (value == null || value.ToString() == "")
                    return "";

                var colors = isDarkMode ? _cfDarkColors : _cfColors;
                // Abs is applied after the modulo, so a negative hash still gives an index from 0
                // to 13. For example, a hash of -30 gives -30 % 14 = -2, which becomes index 2.
                // Equal values share a colour within one process.
                var color = colors[Math.Abs(value.GetHashCode() % (colors.Length))];

                return $"color:{color}";
            }

            return "";
        }
    }
}
