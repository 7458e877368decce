/*
 * Loads one user's details and that user's logon history rows, newest logon first.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System.Collections.Generic;

namespace HelpDesk.Models;

public class LogonHistoryModel
{
	public UserInfo User { get; private set; }

	public IEnumerable<dynamic> History { get; private set; }

	public LogonHistoryModel(int userId, int instanceId)
	{
		User = UserUtils.GetUserInfoById(userId, instanceId);

		using (var conn = DBUtils.GetNewOpenConnection())
		{
			// Rows stay dynamic, so their columns follow whatever hdUserLogonHistory holds.
			History = conn.Query("SELECT * FROM hdUserLogonHistory WHERE UserID=@userId ORDER BY LogonDate DESC", new { userId });
		}
	}
}
