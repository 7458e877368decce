/*
 * Data shapes for custom field definitions, their drop-down options and a ticket's field value,
 * plus HTML rendering of that value for ticket views. The first two classes are filled from
 * database rows by a generated data-reader mapper, and TicketCustomField adds the stored value and
 * option ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Xml.Serialization;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Html;
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer
{
	[MapDataReader.GenerateDataReaderMapper]
	public class CustomFieldInfo
	{
        [Required]
		public string FieldName { get; set; }

        public int FieldID { get; set; }

        [Required]
        public CustomFieldType Type { get; set; }

        /// <summary>
        /// Hidden from JSON output, like AccessType and ParentFieldID below.
        /// </summary>
        [JsonIgnore]
        public CustomFieldUsageType UsageType { get; set; }

        [JsonIgnore]
        public AccessType AccessType { get; set; }

		public bool Mandatory { get; set; }

		public bool ShowInGrid { get; set; }

		public List<CustomFieldOption> SelectionComboOptions { get; set; }

        [JsonIgnore]
		public int? ParentFieldID { get; set; }
    }

	[MapDataReader.GenerateDataReaderMapper]
	public class CustomFieldOption
	{
        public int OptionID { get; set; }

		public string OptionValue { get; set; }

        public bool IsDefault { get; set; }

        public bool IsDisabled { get; set; }

        public int OrderByNumber { get; set; }

		public int? ParentOptionID { get; set; }

    }

	//used to display ticket's custom field values in ticket-view
	public class TicketCustomField : CustomFieldInfo
	{
		//value could be of type:	object
		public object Value { get; set; }

		public int? OptionID { get; set; }

		/// <summary>
		/// Address values become an encoded map link only when trimTo is 0; DateTime values use the
		/// current culture's short date ("d") or general date-time ("g") format; a true checkbox
		/// becomes a check icon; everything else is trimmed when trimTo is non-zero, HTML-encoded,
		/// and has newlines turned into &lt;br&gt;.
		/// </summary>
		public HtmlString GetHtmlValue(int trimTo = 0)
		{
			//special case: address
			if (Type == CustomFieldType.Address && trimTo == 0)//do not linkify when trimming is enabled
				return new HtmlString($"<a target='_blank' href='http://maps.google.com/?q={HttpUtility.HtmlEncode(Value as string)}'>{HttpUtility.HtmlEncode(Value?.ToString())}</a>");

			if (Value is DateTime)
				return new HtmlString(((DateTime)Value).ToString(Type == CustomFieldType.DateAndTime ? "g" : "d"));
			// A false or non-bool checkbox value falls through and renders as its text.
			if (Type == CustomFieldType.Checkbox && Value is bool && (bool)Value)
				return new HtmlString($"<i class='fa fa-check'></i>");

			var htmlString = Value?.ToString() ?? "";

			if (trimTo != 0)   //simply trim
				htmlString = htmlString.SmartTrim(trimTo, ' ', "...");

			// Encoding runs after trimming, so trimTo counts original characters, not HTML
			// entities.
			htmlString = HttpUtility.HtmlEncode(htmlString);
 
			if (Type == CustomFieldType.MultilineText)
				htmlString = htmlString.MarkdownTaskListToHtml();

			//replace new lines with BRs
            return new HtmlString(htmlString.Replace("\n", "<br>"));
		}
	}
}
