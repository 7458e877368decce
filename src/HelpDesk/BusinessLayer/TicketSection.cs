/*
 * Plain holder of a section's ID, name and ticket count, with no logic.
 */
using MapDataReader;
using System.Data.Common;
namespace HelpDesk.BusinessLayer
{
    //section needed for TicketSearch, .DTO
    public class TicketSection
    {
        public int SectionID { get; set; }
        public string Name { get; set; }
        public int TicketCount { get; set; }
    }
}
