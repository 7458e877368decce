/*
 * Carries a ticket's ID, its category's ID and a flag that turns editing off.
 */
namespace HelpDesk.Models
{
	public class TicketCustomFieldsModel
	{
		public int TicketID { get; set; }
		public int CategoryID { get; set; }
		public bool DisableEditing { get; set; }
	}
}
