/*
 * Merges the ticket with the same user's most recent earlier ticket in the same instance, then
 * sets TicketID to 0 on the shared object.
 */
using Dapper;
using HelpDesk.Models;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{

	///<summary>
	///merges ticket into a previous from the same user
	///</summary>
	[Description("Merge with previous ticket from this user...")]
	public class MergePreviousAction : AutomationAction
	{
		protected override async Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// Finds the highest IssueID below the current one for this user that has StatusID
				// above -1. Dapper's ExecuteScalar<int> gives 0 when no row matches.
				var previousTicketId = cn.ExecuteScalar<int>(
					@"SELECT TOP 1 IssueID FROM hdIssues WHERE InstanceID=@InstanceID AND UserID=@UserID AND IssueID<@IssueID AND StatusID>-1 ORDER BY IssueID DESC", 
					new { ticket.InstanceID, ticket.UserID, IssueID = ticket.TicketID });

				if (previousTicketId != 0) //no previous ticket found
				{
					// The current ticket is listed first and the earlier ticket second, and userId
					// is passed as 0.
					await TicketUtils.MergeTickets(new List<int>() { ticket.TicketID, previousTicketId }, userId: 0, ticket.InstanceID).ConfigureAwait(false);
					ticket.TicketID = 0;
				}
			}
		}
	}
}
