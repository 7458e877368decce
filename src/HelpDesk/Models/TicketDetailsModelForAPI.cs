/*
 * Builds the API's view of a ticket from a ViewTicketModel that is already loaded.
 * PropMapper.CopyTo runs first, and the explicit assignments after it set the remaining members.
 * The constructor then makes four lookups of its own, so building one object costs several reads.
 */
using HelpDesk.BusinessLayer;

namespace HelpDesk.Models
{
	/// <summary>
	/// A ticket as the JSON API returns it (API/Ticket): the ticket row with its body, names and links.
	/// </summary>
	public class TicketDetailsModelForAPI : TicketBasicInfo
	{
		public TicketDetailsModelForAPI(ViewTicketModel baseModel)
		{
			// This runs before the assignments below, so those assignments win for any member that
			// CopyTo also sets.
			Jitbit.Utils.PropMapper.CopyTo(baseModel, this);
			Body = baseModel.Body;
			// Origin and Priority hide the base members with `new`. Origin is sent as its ToString
			// text, and Status carries the status name.
			Origin = baseModel.Origin.ToString();
			Priority = baseModel.Priority;
			Status = baseModel.StatusName;
			Attachments = baseModel.Attachments;
			IsCurrentUserTechInThisCategory = baseModel.IsCurrentUserTechInThisCategory;
			SubmittedByCurrentUser = baseModel.SubmittedByCurrentUser;
			StatusStopTimeSpent = baseModel.StatusStopTimeSpent;
			// Four separate lookups follow: the submitter's user info, the ticket's tags, and the
			// name of the user who logged the ticket on someone's behalf. That name is null when
			// there is none, because the query uses QueryFirstOrDefault. The last lookup is the
			// instance's integration data.
			SubmitterUserInfo = UserUtils.GetUserInfoById(baseModel.UserID);
			Tags = TagUtils.GetTicketTags(baseModel.TicketID);
			OnBehalfUserName = TicketDetailsModel.GetOnBehalfUserName(baseModel.TicketID);
			Integrations = Settings.Get(baseModel.InstanceID).Integration.GetIntegrationsData(baseModel.TicketID);
		}

		public string CategoryName { get; set; }
		public IUserInfoLiteForJson SubmitterUserInfo { get; set; }
		public IUserInfoLiteForJson AssigneeUserInfo { get; set; }
		public string Url { get; set; }
		public string Status { get; set; }
		public string Body { get; set; }
		public List<string> ViewingTechNames { get; set; }
		public new string Origin { get; set; }
		public new int Priority { get; set; }
		public bool IsActiveChat { get; set; }
		public IEnumerable<Tag> Tags { get; set; }
		public string OnBehalfUserName { get; set; }
		public Dictionary<string, string> Integrations { get; set; }
		public bool IsCurrentUserTechInThisCategory { get; set; }
		public bool SubmittedByCurrentUser { get; set; }
		public List<FileAttachment> Attachments { get; set; }
		public bool StatusStopTimeSpent { get; set; }
	}
}
