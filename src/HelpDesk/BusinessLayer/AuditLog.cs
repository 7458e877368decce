/*
 * Stores and reads per-instance audit entries through Dapper. Reads share SelectSql, which joins
 * usernames and limits to a date range. Each read adds its own filter and returns the newest
 * entries first. PurgeLog deletes entries older than 180 days for all instances at once.
 */
using Dapper;
using Jitbit.Utils;
using System;
using System.Collections.Generic;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// Admin-visible log of what users (or the app itself, with no user) did, kept for 180 days.
	/// </summary>
	public static class AuditLog
	{
		public class Entry
		{
			public DateTime Date { get; set; }
			public int? UserID { get; set; }
			public string Username { get; set; }
			public string Description { get; set; }
		}

		/// <summary>
		/// The trailing space lets callers append "AND …" directly. The LEFT JOIN keeps entries
		/// with no user, whose Username is null.
		/// </summary>
		private const string SelectSql = @"SELECT AuditLog.Date, AuditLog.UserID, hdUsers.Username, AuditLog.Description FROM AuditLog
							LEFT JOIN hdUsers ON hdUsers.UserID = AuditLog.UserID
							WHERE AuditLog.InstanceID = @instanceId AND AuditLog.Date BETWEEN @dateFrom AND @dateTo ";

		/// <summary>
		/// Without a userId the current user is logged (none in background jobs).
		/// </summary>
		public static void Log(string text, int instanceId, int? userId = null)
		{
			// A user id of 0, as when no user is current, is stored as NULL below.
			userId ??= UserUtils.CurrentUserID;

			using var conn = DBUtils.GetNewOpenConnection();
			// The time stored is the instance's current time from DateTimeUtils.
			conn.Execute("INSERT INTO AuditLog (InstanceID, UserID, Description, Date) VALUES (@instanceId, @userId, @text, @date)",
				new { instanceId, userId = userId == 0 ? null : userId, text, date = DateTimeUtils.GetCurrTime(instanceId) });
		}

		public static IEnumerable<Entry> GetEntries(DateTime dateFrom, DateTime dateTo, int? userId, int instanceId)
		{
			using var conn = DBUtils.GetNewOpenConnection();
			// A null userId turns the user filter off and returns every user's entries.
			return conn.Query<Entry>(SelectSql + "AND (@userId IS NULL OR AuditLog.UserID = @userId) ORDER BY AuditLog.LogID DESC",
				new { instanceId, dateFrom, dateTo, userId });
		}

		public static IEnumerable<Entry> Search(string query, DateTime dateFrom, DateTime dateTo, int instanceId)
		{
			using var conn = DBUtils.GetNewOpenConnection();
			// The query is wrapped in "%", so "pass" matches "Password changed" in the description
			// or in a username.
			return conn.Query<Entry>(SelectSql + "AND (AuditLog.Description LIKE @query OR hdUsers.Username LIKE @query) ORDER BY AuditLog.LogID DESC",
				new { instanceId, dateFrom, dateTo, query = "%" + query + "%" });
		}

		public static void PurgeLog()
		{
			using var conn = DBUtils.GetNewOpenConnection();
			// The 300-second timeout allows large deletes across all instances.
			conn.Execute("DELETE FROM AuditLog WHERE Date < @date", new { date = DateTime.Now.AddDays(-180) }, commandTimeout: 300);
		}
	}
}
