/*
 * Plain data holder for one idea: its text, upvote count, date, status, author's user ID and
 * owning instance ID.
 */
using System;

namespace HelpDesk.BusinessLayer;

public class IdeaInfo
{
	public int IdeaID { get; set; }
	public string Subject { get; set; }
	public string Body { get; set; }
	public int Upvotes { get; set; }
	public DateTime IdeaDate { get; set; }
	public IdeaStatus Status { get; set; }
	public int UserID { get; set; }
	public int InstanceID { get; set; }
}
