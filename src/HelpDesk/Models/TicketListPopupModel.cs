/*
 * Holds the tickets shown in a popup list, plus a new-ticket link.
 */
namespace HelpDesk.Models
{
	public class TicketListPopupModel
	{
		public IEnumerable<dynamic> Tickets { get; set; }
		public string NewTicketLink { get; set; }
	}
}
