/*
 * Holds one ticket comment as loaded from hdComments joined to hdUsers, and derives display
 * decisions from it: whether the current user gets an edit link, which CSS class the comment box
 * uses, and whether the author counts as a tech. Tech status comes from UserUtils.IsTech through a
 * static cache shared by all instances, which ClearTechsCache invalidates per user.
 */
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System.ComponentModel.DataAnnotations.Schema;

namespace HelpDesk.Models
{
	public class TicketComment : ITicketCommentLiteJson
	{
		public int CommentID { get; set; }
		public int IssueID { get; set; }
		public int? UserID { get; set; }
		public string UserName { get; set; }
		public string Email { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public bool IsSystem { get; set; }
		public DateTime CommentDate { get; set; }
		public bool ForTechsOnly { get; set; }
		public string Body { get; set; }
		public string TicketSubject { get; set; }
		public string Recipients { get; set; }
		public string BouncedRecipients { get; set; }
		public string BounceReason { get; set; }
		public string EmailHeaders { get; set; }
		public int InstanceID { get; set; }
		public IEnumerable<FileAttachment> Attachments { get; set; } = new List<FileAttachment>();

		/// <summary>
		/// Static, so it is shared across all comments; each entry expires after one hour (see
		/// IsTechUser) unless ClearTechsCache drops it sooner.
		/// </summary>
		private static FastCache<int, bool> _isTechCache = new FastCache<int, bool>(10000);

		/// <summary>
		/// Returns a JavaScript call only when the comment has a non-zero author and the current
		/// user is a tech or that author; for example, CommentID 15 on IssueID 7 gives
		/// "EditComment(15, 7);". Otherwise the result is an empty string.
		/// </summary>
		public string GetCommentEditLink()
		{
			if (!UserID.HasValue || IsSystem) return "";

			var result = "";

			if (UserID != 0 && (UserUtils.IsCurrentUserTech() || UserID == UserUtils.CurrentUserID))
			{
				result = String.Format("EditComment({0}, {1});", CommentID, IssueID);
			}

			return result;
		}

		/// <summary>
		/// Checks run in priority order: system comments get no class, then the ticket author's own
		/// comments win over the tech-only flag, then private notes, then tech authors. A null
		/// UserID is treated as 0, which skips the tech lookup.
		/// </summary>
		public string GetCommentBoxCSSClass(int ticketFromUserId)
		{
			if (IsSystem) return "";
			var userId = UserID.GetValueOrDefault();
			if (userId == ticketFromUserId) return "usercomment";
			if (ForTechsOnly) return "fortechcomment";
			if (userId != 0 && IsTechUser(userId)) return "techcomment";
			return "lightbg";

		}

		public string FirstNameOrUsername => String.IsNullOrEmpty(FirstName) ? UserName : FirstName;
		/// <summary>
		/// The ticket author is never treated as a tech here, the assignee always is without a
		/// lookup, and anyone else goes through the cached check.
		/// </summary>
		public bool IsFromTechUser(int ticketFromUserId, int? ticketAsssignedToUserId)
		{
			if (UserID == ticketFromUserId)
			{
				//comment is from the customer
				return false;
			}

			if (UserID != null && UserID == ticketAsssignedToUserId)
			{
				//comment IS from the assigned tech.
				return true;
			}

			return IsFromTechUser();
		}

		public bool IsFromTechUser()
		{
			if (UserID.HasValue)
			{
				if (UserID.Value != 0)
				{
					return IsTechUser(UserID.Value);
				}
			}

			return false;
		}

		public static bool IsTechUser(int userId)
		{
			return _isTechCache.GetOrAdd(userId, UserUtils.IsTech, TimeSpan.FromHours(1));
		}

		public static void ClearTechsCache(int userId)
		{
			_isTechCache.Remove(userId);
		}

		/// <summary>
		/// Returns null when no comment has that ID. The LEFT OUTER JOIN keeps comments whose user
		/// row is missing, leaving the user fields null, and unselected columns such as InstanceID
		/// keep their defaults.
		/// </summary>
		public static TicketComment GetCommentById(int commentId)
		{
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				return DBUtils.Query<TicketComment>(conn, @"SELECT hdComments.IssueID, hdComments.CommentID, hdComments.CommentDate, hdComments.Body, hdComments.ForTechsOnly,
						hdUsers.UserName, hdComments.UserID, hdUsers.FirstName, hdUsers.LastName, hdComments.IsSystem, hdUsers.Email,
						hdComments.Recipients, hdComments.EmailHeaders, hdComments.BouncedRecipients, hdComments.BounceReason
					FROM hdComments WITH (NOLOCK)
					LEFT OUTER JOIN hdUsers ON hdComments.UserID = hdUsers.UserID
					WHERE hdComments.CommentID=@commentId", new { commentId }).FirstOrDefault();
			}
		}
	}
}
