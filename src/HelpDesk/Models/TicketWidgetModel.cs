/*
 * Holds one ticket's subject, body, comments and submitter for a widget client.
 */
namespace HelpDesk.Models
{
	public class TicketWidgetModel
	{
		public int TicketID { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
		public string WidgetClientId { get; set; }
		public List<TicketComment> Comments { get; set; }
		public int SubmitterUserID { get; set; }
	}
}
