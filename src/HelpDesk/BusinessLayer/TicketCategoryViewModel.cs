/*
 * TicketCategory rows are filled by a generated data-reader mapper. CategoryTicketCount wraps a
 * category and a count for JSON output: it hides both wrapped members and exposes a flat subset of
 * the category's fields instead.
 */
using MapDataReader;
using System.Data.Common;
using System.Text.Json.Serialization;

namespace HelpDesk.BusinessLayer
{
    [GenerateDataReaderMapper]
    public class TicketCategory
    {
        public int CategoryID { get; set; }
        public string Name { get; set; }
        public int? SectionID { get; set; }
        public string Section { get; set; }
        public string NameWithSection { get; set; }
        public bool ForTechsOnly { get; set; }
        public bool ForSpecificUsers { get; set; }
        public string FromAddress { get; set; }
        public string FromName { get; set; }
        public bool KBOnly { get; set; }
        public string Notes { get; set; }
		public bool FromAddressInReplyTo { get; set; } //if true, will set our emails FROM the same address that recieved the email
		public bool Disabled { get; set; }

		/// <summary>
		/// Equality and hashing rest on CategoryID alone, so two objects with the same ID collapse
		/// to one entry in sets and dictionaries.
		/// </summary>
		public override int GetHashCode()
		{
			return CategoryID;
		}

		/// <summary>
		/// Null or an object of another type yields a null comparison, which is false.
		/// </summary>
		public override bool Equals(object obj)
        {
			// If the passed object is null, return False
            return (obj as TicketCategory)?.CategoryID == CategoryID;
        }
	}

    //for json serialization
    public class CategoryTicketCount
    {
        [JsonIgnore]
        public TicketCategory Category { get; set; }
        [JsonIgnore]
        public int TicketCount { get; set; }
        /// <summary>
        /// These properties read through Category, so it must be set before serializing.
        /// </summary>
        public int CategoryID => Category.CategoryID;
        public string Name => Category.Name;
        public int? SectionID => Category.SectionID;
        public string Section => Category.Section;
        public string NameWithSection => Category.NameWithSection;
        public bool ForTechsOnly => Category.ForTechsOnly;
    }
}
