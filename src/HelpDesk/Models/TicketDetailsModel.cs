using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;

namespace HelpDesk.Models
{
	/// <summary>
	/// The ticket sidebar (_TicketDetails): the ticket as ViewTicketModel loads it (PropMapper.CopyTo fills it), with its submitter, tags
	/// and the user who logged it on the submitter's behalf.
	/// </summary>
	public class TicketDetailsModel : ViewTicketModel
	{
		public UserInfo SubmitterUserInfo { get; set; }
		public List<Tag> Tags { get; set; }
		public string OnBehalfUserName { get; set; }

		public class TechWithTicketCount
		{
			public int UserID { get; set; }
			public string FullName { get; set; }
			public bool IsAdministrator { get; set; }
			public bool OutOfOffice { get; set; }
			public int TicketsAssigned { get; set; }
		}

		internal static string GetOnBehalfUserName(int ticketId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				return cn.QueryFirstOrDefault<string>(@"SELECT hdUsers.Username FROM hdOnBehalfIssues
					JOIN hdUsers ON hdUsers.UserID = hdOnBehalfIssues.SubmittedByUserID WHERE hdOnBehalfIssues.IssueID = @ticketId", new { ticketId });
		}

		/// <summary>
		/// The category's techs with the number of open tickets assigned to each (least busy first when sorted by it).
		/// </summary>
		public static List<TechWithTicketCount> GetTechUsersForCategoryWithTicketCounts(int categoryId, int instanceId, bool includeAdmins)
		{
			Dictionary<int, int> counts;
			using (var cn = DBUtils.GetNewOpenConnection())
				counts = cn.Query<(int UserID, int Count)>(@"SELECT AssignedToUserID, COUNT(*) FROM hdIssues WITH(NOLOCK)
					WHERE InstanceID = @instanceId AND StatusID > -1 AND StatusID <> 3 AND AssignedToUserID IS NOT NULL
					GROUP BY AssignedToUserID", new { instanceId }).ToDictionary(x => x.UserID, x => x.Count);

			return UserUtils.GetTechUsersForCategory(instanceId, categoryId, null, !includeAdmins)
				.Select(u => new TechWithTicketCount
				{
					UserID = u.UserID,
					FullName = u.FullName,
					IsAdministrator = u.IsAdministrator,
					OutOfOffice = u.OutOfOffice,
					TicketsAssigned = counts.GetValueOrDefault(u.UserID)
				}).ToList();
		}

		/// <summary>
		/// Sets the time spent from "hh:mm:ss" (hours may pass 24) and returns it formatted the same way.
		/// </summary>
		public static string SaveTimeSpent(int ticketId, string time)
		{
			var parts = (time ?? "").Split(':').Select(p => int.TryParse(p.Trim(), out var n) ? n : 0).ToArray();
			var seconds = parts.Aggregate(0, (total, part) => total * 60 + part);
			if (parts.Length < 3)
				seconds *= parts.Length == 2 ? 60 : 3600; //"hh:mm" or "hh"
			TicketUtils.ChangeTimeSpent(ticketId, seconds);
			return DateTimeUtils.ToTimeString(seconds);
		}

		/// <summary>
		/// Sets the ticket's date from the user's input (in the user's time zone). Throws FormatException on input that is no date.
		/// </summary>
		public static string SaveTicketDate(int ticketId, string date)
		{
			var parsedDate = DateTime.Parse(date);
			TicketUtils.ChangeTicketDate(ticketId, parsedDate.FromU());
			return parsedDate.ToString("yyyy-MM-dd HH:mm");
		}
	}
}
