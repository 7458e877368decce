namespace HelpDesk.Models
{
	/// <summary>
	/// The rows of the new-ticket form in the order an admin lays them out (Tickets/SaveLayout stores them as bytes).
	/// </summary>
	public enum NewTicketRows : byte
	{
		From,
		Category,
		Priority,
		Subject,
		Body,
		Attachments,
		CustomFields,
		Tags,
		Assets,
		Assignee,
		DueDate,
		Subscribers
	}
}
