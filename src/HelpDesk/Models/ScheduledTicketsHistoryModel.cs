/*
 * Builds a ticket grid for a history view, showing one ticket together with the tickets scheduled
 * from it. The constructor creates a TicketGridModel with an empty custom field list. It then
 * queries issue rows joined with submitter, technician, category, section and status, and stores
 * them in Grid.Tickets, highest issue id first.
 */
using System.Collections.Generic;
using Dapper;
using Microsoft.Data.SqlClient;
using HelpDesk.BusinessLayer;

namespace HelpDesk.Models
{
	public class ScheduledTicketsHistoryModel
	{

		public TicketGridModel Grid { get; private set; }

		public ScheduledTicketsHistoryModel(int ticketId, int instanceId)
		{

			Grid = new TicketGridModel(instanceId);
			// Left empty because the query below returns no custom field values.
			Grid.CustomFields = new List<CustomFieldInfo>();

			using (var sqlConnection = Jitbit.Utils.DBUtils.GetNewOpenConnection())
			{
				// AND binds tighter than OR, so the ticket itself matches whatever its status,
				// while scheduled tickets need StatusID > -1. A missing section makes the
				// concatenation NULL, so Category falls back to the bare category name. Otherwise
				// it reads like "Hardware / Printers". Unassigned tickets still appear, with a
				// null Technician. AsList materializes the dynamic rows before the connection is
				// disposed.
				Grid.Tickets = sqlConnection.Query(
					@"SELECT hdIssues.IssueID, hdIssues.Priority, hdIssues.StatusID, hdIssues.IssueDate,
					hdIssues.Subject, hdStatus.Name AS Status, hdIssues.UpdatedByUser, hdIssues.UpdatedByPerformer, hdIssues.CategoryID,
					hdUsers.UserName, hdUsers_1.UserName as Technician, hdUsers.FirstName, hdUsers.LastName, DueDate, 
					hdUsers_1.FirstName as TechFirstName, hdUsers_1.LastName as TechLastName, hdIssues.LastUpdated, hdIssues.UpdatedForTechView,
					hdIssues.UserID, hdIssues.AssignedToUserID,
					ISNULL(hdSections.Name + ' / ', '') + hdCategories.Name as Category
					FROM hdIssues WITH(NOLOCK)
					JOIN hdUsers ON hdUsers.UserID = hdIssues.UserID
					LEFT JOIN hdUsers hdUsers_1 ON hdUsers_1.UserID = hdIssues.AssignedToUserID
					JOIN hdCategories ON hdCategories.CategoryID = hdIssues.CategoryID
					JOIN hdStatus ON hdStatus.StatusID = hdIssues.StatusID
					LEFT JOIN hdSections ON hdSections.SectionID = hdCategories.SectionID

					WHERE hdIssues.StatusID>-1 AND hdIssues.IssueID IN (SELECT ScheduledIssueID FROM hdScheduledIssues WHERE OriginalIssueID = @ticketId) OR hdIssues.IssueID=@ticketId ORDER BY hdIssues.IssueID DESC", new { ticketId }
				).AsList();
			}
		}
	}
}
