/*
 * Stores deletion descriptions with the current instance, user and instance-local time in the
 * DeletionLog table. It reads them back with user names for a date range. Calls made outside an
 * HTTP request are not logged.
 */
using Dapper;
using Jitbit.Utils;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace HelpDesk.BusinessLayer
{
	public class DeletionLog
	{
		public static void Log(string description)
		{
			//log only user actions
			if (HttpContextHelper.Current == null) return;

			// Passed through StringUtils.Left with 500 before the insert.
			description = StringUtils.Left(description, 500);

			using (var conn = DBUtils.GetNewOpenConnection())
				conn.Execute("INSERT INTO DeletionLog (InstanceID, UserID, Description, Date) VALUES(@instanceId, @userId, @description, @date)",
					new { instanceId = Jitbit.Utils.Instance.CurrentInstanceID, userId = UserUtils.CurrentUserID, description = description, date = DateTimeUtils.GetCurrTime(Jitbit.Utils.Instance.CurrentInstanceID) });
		}


		public static IEnumerable<dynamic> GetEntries(DateTime dateFrom, DateTime dateTo)
		{
			// Both date bounds are exclusive. Rows are newest first by LogID, and the inner join
			// drops entries whose UserId has no hdUsers row.
			const string sql = @"select Username, Description, Date from DeletionLog 
							JOIN hdUsers ON hdUsers.UserId = DeletionLog.UserId 
							WHERE DeletionLog.InstanceID = @instanceId AND Date > @dateFrom  AND Date < @dateTo
							ORDER BY LogID desc";

			// Dapper buffers query results by default, so the rows are already read when the
			// connection is disposed.
			using (var conn = DBUtils.GetNewOpenConnection())
				return conn.Query(sql, new { instanceId = Jitbit.Utils.Instance.CurrentInstanceID, dateFrom, dateTo });
		}
	}
}
