/*
 * Holds the summary columns of one ticket, with no body. Values such as Origin, StatusName and the
 * three Updated… flags are filled from the query that reads the row. TicketBasicInfoWithBody adds
 * the body and can load it back when it was offloaded to an attachment.
 */
namespace HelpDesk.BusinessLayer
{
	//a row of hdIssues without the body (IssueID is read "as TicketID")
	public class TicketBasicInfo
	{
		public string Subject { get; set; }
		/// <summary>
		/// Filled from hdIssues.IssueID, which the query renames, so code that maps rows here
		/// depends on that alias.
		/// </summary>
		public int TicketID { get; set; }
		public int CategoryID { get; set; }
		public DateTime IssueDate { get; set; }
		public DateTime? DueDate { get; set; }
		public DateTime LastUpdated { get; set; }
		public int Priority { get; set; }
		public int InstanceID { get; set; }
		public int UserID { get; set; }
		public int? AssignedToUserID { get; set; }
		public int StatusID { get; set; }
		public int TimeSpentInSeconds { get; set; }
		public string StatusName { get; set; }
		public bool UpdatedByUser { get; set; }
		public bool UpdatedForTechView { get; set; }
		public bool UpdatedByPerformer { get; set; }
		public DateTime? StartDate { get; set; }
		public DateTime? ResolvedDate { get; set; }
		public TicketOrigin Origin { get; set; }
	}
}
