/*
 * Reads and changes hdIssueSubscribers, the link between tickets and the users who follow them.
 * Each method opens its own connection, except that AddSubscriber uses one handed in, which
 * AddMultiple does to share one connection across its inserts. Adding a subscriber can start a
 * notification e-mail that runs on without being awaited.
 */
using System.Net;
using Dapper;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;

namespace HelpDesk.BusinessLayer
{
	//hdIssueSubscribers: the users who follow a ticket
	public static class TicketSubscribers
	{
		public static List<UserInfo> GetTicketSubscribers(int ticketId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// Full user rows through DBUtils.Query; GetTicketSubscribersWithTechStatus reads fewer
			// columns plus IsTech.
			return DBUtils.Query<UserInfo>(cn, @"SELECT hdUsers.* FROM hdUsers
				INNER JOIN hdIssueSubscribers ON hdIssueSubscribers.UserID = hdUsers.UserID
				WHERE hdIssueSubscribers.IssueID=@ticketId", new { ticketId });
		}

		public static List<int> GetTicketSubscribersIds(int ticketId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			return cn.Query<int>("SELECT UserID FROM hdIssueSubscribers WHERE IssueID=@ticketId", new { ticketId }).AsList();
		}

		//IsTech tells an admin or a tech of the ticket's category
		public static List<UserInfo> GetTicketSubscribersWithTechStatus(int ticketId, int categoryId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// IsTech is worked out per row as a bit, so it maps to a bool: 1 for an administrator
			// or for a user with a hdCategoryPermissions row for categoryId.
			return cn.Query<UserInfo>(@"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName, hdUsers.Email, hdUsers.IsAdministrator, hdUsers.Disabled, hdUsers.InstanceID,
					CASE WHEN hdUsers.IsAdministrator=1 OR hdUsers.UserID IN (SELECT UserID FROM hdCategoryPermissions WHERE CategoryID=@categoryId) THEN CONVERT(bit, 1) ELSE CONVERT(bit, 0) END AS IsTech
				FROM hdUsers
				INNER JOIN hdIssueSubscribers ON hdIssueSubscribers.UserID = hdUsers.UserID
				WHERE hdIssueSubscribers.IssueID=@ticketId", new { ticketId, categoryId }).AsList();
		}

		public static bool IsUserSubscriber(int ticketId, int userId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// CASE over EXISTS always gives 1 or 0, so the scalar is never null.
			return cn.ExecuteScalar<bool>("SELECT CASE WHEN EXISTS (SELECT * FROM hdIssueSubscribers WHERE IssueID=@ticketId AND UserID=@userId) THEN 1 ELSE 0 END", new { ticketId, userId });
		}

		/// <summary>
		/// Adds the user once (on the caller's open connection if given). With notifyByEmail the new subscriber
		/// (from: the subscriber's info if the caller has it) is told by email.
		/// </summary>
		public static void AddSubscriber(int ticketId, int userId, SqlConnection cn = null, bool notifyByEmail = false, UserInfo from = null)
		{
			// A zero ticket or user id is ignored, so callers can pass an unset id.
			if (ticketId == 0 || userId == 0)
				return;

			// Only a connection opened here is disposed in finally; a caller's connection stays
			// open for its further use.
			var conn = cn ?? DBUtils.GetNewOpenConnection();
			int added;
			try
			{
				// The NOT EXISTS guard makes a repeated add insert nothing, and the row count then
				// tells whether the user is new.
				added = conn.Execute(@"INSERT INTO hdIssueSubscribers (IssueID, UserID) SELECT @ticketId, @userId
					WHERE NOT EXISTS (SELECT * FROM hdIssueSubscribers WHERE IssueID=@ticketId AND UserID=@userId)", new { ticketId, userId });
			}
			finally
			{
				if (cn == null)
					conn.Dispose();
			}

			// Mail goes only for a new row. The task is discarded, so AddSubscriber returns before
			// sending ends and errors in it never reach the caller; a given from spares the
			// database look-up.
			if (added > 0 && notifyByEmail)
				_ = NotifyNewSubscriberAsync(ticketId, from ?? UserUtils.GetUserInfoById(userId));
		}

		static async Task NotifyNewSubscriberAsync(int ticketId, UserInfo user)
		{
			// Disabled users, users with e-mail turned off and users without an address get
			// nothing.
			if (user == null || user.Disabled || !user.SendEmail || string.IsNullOrEmpty(user.Email))
				return;

			var ticket = TicketUtils.GetTicketBasicInfo(ticketId);
			if (ticket == null)
				return;

			var url = TicketUtils.GetIssueUrl(ticketId, ticket.InstanceID);
			// The subject is HTML-encoded inside the link text and passed raw as the mail subject.
			await SendMail.SendAsync([user.Email], ticket.Subject,
				$"You have been added to the subscribers of ticket #{ticketId} <a href='{url}'>{WebUtility.HtmlEncode(ticket.Subject)}</a>",
				ticket.InstanceID, ticketInfo: ticket);
		}

		public static void AddMultiple(int ticketId, IEnumerable<int> userIds)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// Distinct drops repeated ids before the inserts; this path sends no notifications.
			foreach (var userId in userIds.Distinct())
				AddSubscriber(ticketId, userId, cn);
		}

		public static void RemoveSubscriber(int ticketId, int userId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			cn.Execute("DELETE FROM hdIssueSubscribers WHERE IssueID=@ticketId AND UserID=@userId", new { ticketId, userId });
		}

		public static void RemoveAllSubscribers(int ticketId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			cn.Execute("DELETE FROM hdIssueSubscribers WHERE IssueID=@ticketId", new { ticketId });
		}
	}
}
