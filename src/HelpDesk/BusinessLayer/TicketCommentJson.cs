namespace HelpDesk.BusinessLayer
{
	//the parts of a ticket comment that the API returns
	public interface ITicketCommentLiteJson
	{
		int CommentID { get; }
		int IssueID { get; }
		int? UserID { get; }
		string UserName { get; }
		string Email { get; }
		string FirstName { get; }
		string LastName { get; }
		bool IsSystem { get; }
		DateTime CommentDate { get; }
		bool ForTechsOnly { get; }
		string Body { get; }
		string Recipients { get; }
		IEnumerable<FileAttachment> Attachments { get; }
	}
}
