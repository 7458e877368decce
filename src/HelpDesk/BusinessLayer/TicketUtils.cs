/*
 * Reads and changes help-desk tickets stored in hdIssues and its related tables through Dapper,
 * and follows each change with the side effects the rest of the app depends on: a system comment
 * via CommentBuffer, updates to global and per-session counters in TicketStats, notifications
 * through SendNotifications, and the automation rules registered for the matching trigger. Most
 * mutators accept an already loaded TicketBasicInfoWithBody so they can skip a second read. They
 * write to the database first and then copy the new values onto that object, so the automation
 * snapshot and the notifications see the current state. Two process-wide caches record which
 * tickets exist and which are shared, and a locked set stops the same ticket from being merged
 * twice at once. Deletion has two stages: the first call marks a ticket with status -1, and a
 * later call on the marked ticket, or a call with the permanent flag, removes it together with its
 * dependent rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Caching;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using HelpDesk.Models;
using HelpDesk.Resources;
using HtmlAgilityPack;
using Jitbit.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace HelpDesk.BusinessLayer;
/// <summary>
/// The class is static, so its caches and its merge guard are shared by every caller in the
/// process.
/// </summary>
public static class TicketUtils
{
	/// <summary>
	/// Holds (ticket id, instance id) pairs that TicketExists has confirmed exist and are not
	/// deleted. A hit skips the database query. DeleteTicketAsync removes a ticket's pair, so a
	/// deleted ticket is not reported as existing from this cache.
	/// </summary>
	private static LRUList<Tuple<int, int>> _existingTicketsCache = new(10000);
	/// <summary>
	/// Holds a shared flag per ticket for IsTicketShared. ShareTicket and UnShareTicket overwrite
	/// the entry right after they change hdSharedIssues, so readers see the new state without
	/// waiting for the one-hour expiry.
	/// </summary>
	private static FastCache<int, bool> _isSharedCache = new(300000);
	/// <summary>
	/// Longest body, in characters, that is stored in hdIssues.Body. For a longer body,
	/// AddNewTicketAsync stores an empty string. When files are saved to disk or S3, it keeps the
	/// full text in a hidden attachment named BODY_OFFLOAD_FILENAME.
	/// </summary>
	public const int MAX_BODY_SIZE = 45000;
	public const string BODY_OFFLOAD_FILENAME = "OffloadedTicketBody.htm";
	/// <summary>
	/// Subject given to the last welcome ticket that CreateWelcomeTicketsAsync creates.
	/// </summary>
	public const string WelcomeTicketSubj = "This is your first ticket - start here";

	/// <summary>
	/// Loads the ticket row without its body and maps IssueID onto TicketID. Returns null for id 0
	/// or when no row matches. Because of NOLOCK, the read runs at read-uncommitted isolation.
	/// </summary>
	public static TicketBasicInfo GetTicketBasicInfo(int ticketId)
	{
		if (ticketId == 0)
			return null;//otherwise non-existent reply ticketId could return issueInfo with ticketId 0
		using var cn = DBUtils.GetNewOpenConnection();
		return cn.Query<TicketBasicInfo>("SELECT Subject, IssueID as TicketID, CategoryID, IssueDate, DueDate, LastUpdated,"
				+ " Priority, InstanceID, UserID, StatusID, AssignedToUserID, UpdatedByUser, UpdatedForTechView, StartDate, UpdatedByPerformer,"
				+ " ResolvedDate, TimeSpentInSeconds, Origin FROM hdIssues WITH(NOLOCK) WHERE IssueID=@IssueID",
			new { IssueID = ticketId }).FirstOrDefault();
	}

	/// <summary>
	/// Reads the same columns as GetTicketBasicInfo plus Body. A connection passed by the caller is
	/// reused and left open. Otherwise the method opens its own connection and disposes it in
	/// finally, which lets methods that already hold a connection (category change, assignment,
	/// deletion, reopen, close) avoid opening a second one.
	/// </summary>
	public static TicketBasicInfoWithBody GetTicketInfoWithBody(int ticketId, SqlConnection openConnection = null)
	{
		if (ticketId == 0)
			return null;//otherwise non-existent reply ticketId could return issueInfo with ticketId 0
		SqlConnection cn = (openConnection ?? DBUtils.GetNewOpenConnection());
		try
		{
			return cn.Query<TicketBasicInfoWithBody>("SELECT Subject, IssueID as TicketID, CategoryID, IssueDate, DueDate," +
									" LastUpdated, Priority, InstanceID, UserID, AssignedToUserID, StatusID," +
									" TimeSpentInSeconds, UpdatedByUser, UpdatedForTechView, UpdatedByPerformer, StartDate, ResolvedDate, Origin, Body"
									+ " FROM hdIssues WITH(NOLOCK) WHERE IssueID=@IssueID", new { IssueID = ticketId }).FirstOrDefault();
		}
		finally
		{
			// Dispose only a connection this method opened itself. The caller's connection must
			// stay usable for the commands that follow.
			if (openConnection == null)
				cn.Dispose();
		}
	}


	//WARNING, this method WON'T CHECK FOR TICKET BODY LENGTH - so if you need to update ticket bodies longer than MAX_BODY_SIZE - this method won't work
	public static string GetTicketBody(int ticketId, int instanceId)
	{
		// Filtering on InstanceID as well as IssueID means an id that belongs to another instance
		// returns null instead of that ticket's body.
		using (var cn = DBUtils.GetNewOpenConnection())
			return cn.ExecuteScalar<string>("SELECT Body FROM hdIssues WITH(NOLOCK) WHERE IssueID=@ticketId AND InstanceID=@instanceId", new { ticketId, instanceId });
	}

	/// <summary>
	/// Unless skipStatusCategoryCheck is set, checks that the status is allowed in the ticket's
	/// category. The closed status is handed to CloseIssue. Any other status is written together
	/// with LastUpdated, logged as a "Status 🠚 name" system comment, and followed by the
	/// TicketStatusChanged rules. The method returns without doing anything if the ticket is
	/// missing, the status is not allowed, or the status has no name.
	/// </summary>
	public static async Task ChangeStatus(int ticketId, int newStatusId, int changerUserId, TicketBasicInfoWithBody ticket = null, bool skipStatusCategoryCheck = false)
	{
		if (ticket == null)
		{
			ticket = GetTicketInfoWithBody(ticketId, null);
			if (ticket == null)
				return;
		}
		if (!skipStatusCategoryCheck && !TicketStatuses.IsStatusAllowed(newStatusId, ticket.CategoryID, ticket.InstanceID))
			return;
		// Closing goes through CloseIssue, which also sets ResolvedDate, adjusts counters, checks
		// the changer's permission and mandatory fields, and runs the TicketClosed rules. Here
		// notifications stay on and the mandatory-field check is not skipped.
		if (newStatusId == TicketStatus.Closed)
		{
			await CloseIssue(ticketId, UserUtils.GetUserInfoById(changerUserId), false, false, null, false, false, ticket);
			return;
		}
		// A status id with no status object, or with an empty name, for this instance counts as
		// invalid, and nothing is written.
		var newStatusName = TicketStatuses.GetStatus(newStatusId, ticket.InstanceID)?.Name;
		if (string.IsNullOrEmpty(newStatusName))
			return;

		// LastUpdated is set on the in-memory ticket first, so the database and the automation
		// snapshot built below get the same timestamp.
		ticket.LastUpdated = DateTimeUtils.GetCurrTime(ticket.InstanceID);
		using (var cn = DBUtils.GetNewOpenConnection())
		{
			cn.Execute("UPDATE hdIssues SET StatusID = @statusID, LastUpdated=@LastUpdated WHERE IssueId = @ticketID",
						new { statusID = newStatusId, ticketID = ticketId, ticket.LastUpdated });
			// The status has to be copied onto the object because AutomationTicketInfo.Create
			// reads from it. Without this line, the rules would see the old status.
			ticket.StatusID = newStatusId;
		}
		CommentBuffer.AddSystemComment(ticket, changerUserId, LangStringsUtils.Get(LangStrings.ResourceManager, "Status", ticket.InstanceID) + " 🠚 " + newStatusName);
		var at = AutomationTicketInfo.Create(ticket);
		foreach (var triggerRule in AutomationRule.GetRulesByInstanceId(ticket.InstanceID).Where(x => x.Type == TriggerType.TicketStatusChanged))
			await triggerRule.ProcessRuleAsync(at, changerUserId);
	}

	//convert to comment: moves a comment and its attachments from one ticket to another, updates ticket subject etc
	public static async Task ConvertToComment(int userId, int ticketId, int ticketToId)
	{
		// Converting a ticket into itself would add the reply and then delete the ticket that
		// holds it, so equal ids are ignored.
		if (ticketId == ticketToId)
			return;
		var ticket = GetTicketInfoWithBody(ticketId, null);
		if (ticket == null)
			return;

		var commentBody = "<!--html--><b>" + ticket.Subject + "</b><br><br>\n" + StringUtils.BBCode2HTML(ticket.Body, "", false);

		// The reply is credited to the source ticket's submitter (ticket.UserID), not to userId.
		// userId only appears in the audit log entry. If no comment is returned, the method stops
		// before moving attachments or deleting anything.
		var commentToUpdate = await TicketComments.AddCommentToTicketAsync(ticketToId, ticket.UserID, commentBody, false, false, null, false);
		if (commentToUpdate == null)
			return;
		AuditLog.Log(LangStringsUtils.Get(LangStrings.ResourceManager, "ConvertToReply", ticket.InstanceID) + ": ##" + ticketId, ticket.InstanceID, userId);

		// The attachments are re-pointed to the target ticket, and the new comment's id is passed
		// with them so they are tied to that reply.
		await Attachments.MoveAttchmentsBetweenTickets(ticketId, ticketToId, ticket.InstanceID, commentToUpdate.CommentID).ConfigureAwait(false);

		// Soft-deletes the source ticket (status -1) with dontLog set. Passing the ticket that is
		// already loaded avoids reading it again.
		await DeleteTicketAsync(ticketId, true, false, 0, ticket);
	}

	/// <summary>
	/// Returns null both when the ticket has no assignee and when no ticket row matches.
	/// </summary>
	public static int? GetTicketAssigneeId(int ticketId)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			return cn.ExecuteScalar<int?>("SELECT AssignedToUserID FROM hdIssues WITH(NOLOCK) WHERE IssueID=@ticketId", new { ticketId });
	}

	/// <summary>
	/// Replaces the stored total. AddTimeSpentAsync adds to it instead.
	/// </summary>
	public static void ChangeTimeSpent(int ticketId, int timeSpentInSeconds)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			cn.Execute("UPDATE hdIssues SET TimeSpentInSeconds=@TimeSpentInSeconds WHERE IssueID=@issueId", new { TimeSpentInSeconds = timeSpentInSeconds, issueId = ticketId });
	}

	public static async Task AddTimeSpentAsync(int ticketId, int timeSpentInSeconds)
	{
		// Amounts under 10 seconds, including zero and negative values, are ignored. The addition
		// is done inside the UPDATE statement, so two calls for the same ticket each add their own
		// amount instead of one overwriting the other.
		if (timeSpentInSeconds < 10)
			return;
		using (var cn = DBUtils.GetNewOpenConnection())
			await cn.ExecuteAsync("UPDATE hdIssues SET TimeSpentInSeconds=TimeSpentInSeconds+@TimeSpentInSeconds WHERE IssueID=@issueId", new { TimeSpentInSeconds = timeSpentInSeconds, issueId = ticketId });
	}

	/// <summary>
	/// Updates ticket category and changes custom fields if necessary. Adds a system comment to log the change
	/// </summary>
	public static async Task ChangeTicketCategory(int ticketId, int categoryId, int changerUserId, bool skipNotification = false, TicketBasicInfoWithBody ticket = null)
	{
		int instanceId;
		int? oldAssigneeUserId;
		int oldCategoryId;
		string oldCategoryName, newCategoryName;

		// One connection serves the load, the updates, the permission query and the notification
		// query. It stays open until the method returns, including during the awaited notification
		// and automation calls.
		using var cn = DBUtils.GetNewOpenConnection();
		if (ticket == null)
		{
			ticket = GetTicketInfoWithBody(ticketId, cn);
			if (ticket == null)
				return;
		}

		oldAssigneeUserId = ticket.AssignedToUserID;
		instanceId = ticket.InstanceID;
		oldCategoryId = ticket.CategoryID;
		oldCategoryName = TicketCategories.GetCategoryName(instanceId, oldCategoryId);
		newCategoryName = TicketCategories.GetCategoryName(instanceId, categoryId);
		// If the target category has no name in this instance, the method returns before anything
		// is written.
		if (newCategoryName == null)
			return;

		ticket.LastUpdated = DateTimeUtils.GetCurrTime(ticket.InstanceID);
		cn.Execute("UPDATE hdIssues SET CategoryID=@categoryId, LastUpdated=@LastUpdated WHERE IssueID=@ticketId",
			new { categoryId, ticket.LastUpdated, ticketId });
		ticket.CategoryID = categoryId;
		// An assignee who is not an administrator and has no hdCategoryPermissions row for the new
		// category is removed from the ticket. oldAssigneeUserId is cleared too, so the
		// notification block below treats the ticket as unassigned.
		if (oldAssigneeUserId != null)
			if (!UserUtils.IsAdmin(oldAssigneeUserId.Value) && !cn.Query<int>("SELECT UserID FROM hdCategoryPermissions WHERE CategoryID=@categoryId AND UserID=@assignedUser", new { categoryId, assignedUser = oldAssigneeUserId.Value }).Any())
			{
				//assignee doesn't have permissions to this category, un-assign
				cn.Execute("UPDATE hdIssues SET AssignedToUserID=null WHERE IssueID=@ticketId", new { ticketId });

				ticket.AssignedToUserID = null;
				oldAssigneeUserId = null;
			}

		// Deletes this ticket's values for custom fields that belong to the old category but not
		// to the new one. For example, if the old category has fields 1 and 2 and the new one has
		// 2 and 3, the value for field 1 is deleted and the value for field 2 is kept.
		cn.Execute(@"DELETE FROM hdCustomFieldValues WHERE IssueID=@ticketId AND FieldID IN
					(SELECT FieldID FROM CustomFieldCategories
						WHERE CategoryID=@oldCategoryId AND FieldID NOT IN (SELECT FieldID FROM CustomFieldCategories WHERE CategoryID=@categoryId))",
				new { ticketId, oldCategoryId = oldCategoryId, categoryId });


		// suppressLastUpdated is set because LastUpdated was already written with the category
		// update above.
		CommentBuffer.AddSystemComment(ticket, changerUserId, LangStringsUtils.Get(LangStrings.ResourceManager, "ChangeCatMsg", instanceId) + ": \"" + oldCategoryName + "\" ➜ \"" + newCategoryName + "\"", suppressLastUpdated: true);

		//notify support on the new category
		var s = Settings.Get(instanceId);
		// A new-ticket notification goes out only when the ticket has no assignee after the
		// change. The query leaves out technicians who also had permission on the old category, so
		// only users newly given access to the ticket are told, and only those with
		// SendNewTicketTechEmail set.
		if (s.EmailNotificationsEnabled && !skipNotification && s.SendTechniciansEmailOnNewIssue && oldAssigneeUserId == null)
		{
			var techUsers = cn.Query<UserInfo>(@"SELECT hdUsers.UserID, hdUsers.Email, hdUsers.IsAdministrator, hdUsers.PushToken, hdUsers.SendEmail, hdUsers.Disabled
						FROM hdCategoryPermissions JOIN hdUsers ON hdUsers.UserID = hdCategoryPermissions.UserID
						WHERE CategoryID=@categoryId AND hdUsers.SendNewTicketTechEmail=1
						AND hdCategoryPermissions.UserID NOT IN (SELECT UserID FROM hdCategoryPermissions WHERE CategoryID=@oldCategoryId)",
						new { categoryId, oldCategoryId = oldCategoryId });
			var eventMessage = TicketEventDescription.GetEventDescription(TicketEvents.CategoryChange, instanceId);
			await SendNotifications.SendAsync(ticket, eventMessage, NotificationType.NewTicketCreated, changerUserId, false, techUsers);
		}

		//---automation
		var at = AutomationTicketInfo.Create(ticket);
		// The category rules run last, on a snapshot that already holds the new category and any
		// removal of the assignee.
		foreach (var triggerRule in AutomationRule.GetRulesByInstanceId(instanceId).Where(x => x.Type == TriggerType.TicketCategoryChanged))
			await triggerRule.ProcessRuleAsync(at, changerUserId);
	}


	/// <summary>
	/// Changes the priority. Allowed for the ticket's submitter, any technician, user id 0, or a
	/// manager in the ticket's instance; anyone else is ignored without an error. Setting the
	/// priority it already has writes nothing, adds no comment and runs no rules.
	/// </summary>
	public static async Task ChangeTicketPriority(int ticketId, int changerUserId, int priority, TicketBasicInfoWithBody ticket = null)
	{
		int oldPriority;
		using (var cn = DBUtils.GetNewOpenConnection())
		{
			if (ticket == null)
			{
				ticket = GetTicketInfoWithBody(ticketId, cn);
				if (ticket == null)
					return;
			}
			//security check - only tickets author could do this
			if (changerUserId != ticket.UserID && !UserUtils.IsTech(changerUserId) && changerUserId != 0 && !UserUtils.GetUserInfoById(changerUserId, ticket.InstanceID).IsManager)
				return;
			// The old value is kept so the system comment can show the change from the old
			// priority to the new one.
			oldPriority = ticket.Priority;
			if (oldPriority == priority)
				return;
			ticket.LastUpdated = DateTimeUtils.GetCurrTime(ticket.InstanceID);
			cn.Execute("UPDATE hdIssues SET Priority=@Priority, LastUpdated=@LastUpdated WHERE IssueID=@IssueID", new { Priority = priority, IssueID = ticketId, ticket.LastUpdated });
			ticket.Priority = priority;
		}
		// The comment text is the ChangePriorityMsg resource followed by the description of the
		// old priority, an arrow, and the description of the new one, each looked up for the
		// ticket's instance.
		var message = $"{LangStringsUtils.Get(LangStrings.ResourceManager, "ChangePriorityMsg", ticket.InstanceID)}: {TicketPriority.GetPriorityDescription(oldPriority, ticket.InstanceID)} ➜ {TicketPriority.GetPriorityDescription(priority, ticket.InstanceID)}";
		CommentBuffer.AddSystemComment(ticket, changerUserId, message, suppressLastUpdated: true);
		//------automation------
		var at = AutomationTicketInfo.Create(ticket);
		foreach (var triggerRule in AutomationRule.GetRulesByInstanceId(ticket.InstanceID).Where(x => x.Type == TriggerType.TicketPriorityChanged))
			await triggerRule.ProcessRuleAsync(at, changerUserId);
	}


	/// <summary>
	/// Creates a ticket and returns its new id. It returns 0 when input is missing, when the
	/// submitter is unknown, or when a TicketCreated rule leaves the snapshot's TicketID at 0.
	/// Order of work: normalise the input; pick an allowed category; insert the row; store custom
	/// fields and attachments; rewrite and save the body, or offload it; add the description
	/// comment; run automation; send notifications; apply the assignee.
	/// </summary>
	public static async Task<int> AddNewTicketAsync(int userId, int categoryId, string subject, string body, int priority, int instanceId, List<FileAttachment> attachments = null,
		int? submittedByUserId = null, Dictionary<int, object> customFieldValues = null, int? assigneeUserId = null, string emailHeaders = null,
		DateTime? dueDate = null, string referrerUrl = null, TicketOrigin origin = TicketOrigin.WebApp, string tagString = null, bool skipGettingKBSuggestions = false,
		IEnumerable<int> subscribers = null, bool suppressTechNotification = false, bool suppressUserConfirmation = false, UserInfo submitterUserInfo = null, bool skipCatPermissionCheck = false,
		string extraCommentToAdd = null)
	{
		// A ticket needs a submitter and at least one of a subject, a body or an attachment.
		// Otherwise 0 is returned and nothing is written.
		if (userId == 0 || (string.IsNullOrEmpty(subject) && string.IsNullOrEmpty(body) && (attachments == null || attachments.Count == 0)))
			return 0;

		// Due dates after the year 2078 are replaced with 1 January 2078. ChangeTicketDueDate
		// applies the same rule.
		if (dueDate.HasValue && dueDate.Value.Year > 2078)
			dueDate = new DateTime(2078, 1, 1);

		// On a trial instance, a ticket logged by someone other than its submitter gets both
		// suppress flags set.
		if (Jitbit.Utils.Instance.IsTrial(instanceId) && submittedByUserId.HasValue && submittedByUserId.Value != userId)
			suppressTechNotification = suppressUserConfirmation = true;

		// Callers that already hold the submitter's UserInfo can pass it in to skip a lookup. An
		// unknown submitter makes the method return 0.
		submitterUserInfo = submitterUserInfo ?? UserUtils.GetUserInfoById(userId);
		if (submitterUserInfo == null)
			return 0;
		var s = Settings.Get(instanceId);


		// Text without any angle bracket is treated as plain text and converted to HTML before
		// sanitizing. A null body is treated as empty here.
		body ??= "";
		if (!body.Contains('<') && !body.Contains('>'))
			body = StringUtils.PlainTextToHtml(body, true);
		body = StringUtils.SanitizeHtml(body); //security: malware, XSS

		// A missing subject becomes "(no subject)". A present one is shortened by SmartTrim to
		// 1000. The empty-body check comes after sanitizing, so a body that sanitizing reduced to
		// nothing still gets "(no content)".
		subject = string.IsNullOrEmpty(subject) ? "(no subject)" : StringUtils.SmartTrim(subject, 1000);
		if (string.IsNullOrEmpty(body))
			body = "(no content)";

		var currTime = DateTimeUtils.GetCurrTime(instanceId);
		// A due date already in the past, by instance time, is dropped. Comparing null with a
		// DateTime gives false, so a null due date stays null.
		if (dueDate < currTime)
			dueDate = null;

		// 0 is treated as "no assignee" and turned into null, so the null checks further down
		// cover both cases.
		if (assigneeUserId == 0)
			assigneeUserId = null;

		//---extract inline attachments in comments/tickets - so we don't waste space: replace base64 with ##att##
		//---to a normal file attachment---------------
		var bodyInlineAttachments = Attachments.ExtractInlineAttachments(instanceId, ref body);//below, we handle these file attachments,
																							   //---------------
																							   //ticket's "metadata" object - no description,just all the ID's
		var newTicketInfo = new TicketBasicInfoWithBody
		{
			UserID = userId,
			CategoryID = categoryId,
			Subject = subject,
			Priority = priority,
			InstanceID = instanceId,
			IssueDate = currTime,
			LastUpdated = currTime,
			AssignedToUserID = assigneeUserId,
			DueDate = dueDate,
			Body = body,
			Origin = origin
		};

		//update caches - all views + issue counters
		var stats = TicketStats.InstanceStats(instanceId);
		// The counters for a new, unanswered, unassigned, unclosed ticket are raised before the
		// insert. ResetSessionCacheForAllSessions then discards every session's cached per-user
		// counts so they are recomputed.
		stats.Increment(GlobalStat.Unanswered);
		stats.Increment(GlobalStat.TotalTicketsCount);
		stats.Increment(GlobalStat.NewTickets);
		stats.Increment(GlobalStat.Unassigned);
		stats.Increment(GlobalStat.Unclosed);
		TicketStats.ResetSessionCacheForAllSessions(instanceId);

		//check if user is allowed to create tickets in this category - if not - use default category
		//ALSO, make surer this user is getting to pick the Default category for their instance 
		var categories = TicketCategories.GetCategories(instanceId);
		//check if user is permitted to create tickets in this cat
		TicketCategory cat = categories.FirstOrDefault(c => c.CategoryID == categoryId);
		// A category the submitter may not submit to counts as missing, unless
		// skipCatPermissionCheck is set. That is a category marked ForSpecificUsers that is not in
		// the submitter's WithSubmitPermissions list.
		if (cat != null && !skipCatPermissionCheck && cat.ForSpecificUsers && !TicketCategories.GetCategories(instanceId, CategoriesListType.WithSubmitPermissions, new HDUserPrincipal(submitterUserInfo)).Any(c => c.CategoryID == categoryId)) cat = null;
		// Picks a fallback category. An email ticket uses the mail-checker category if it still
		// exists. Otherwise the default new-ticket category is used, and if that is gone too, the
		// first category. Example: category 42 no longer exists, the origin is WebApp, and the
		// default 7 exists, so the ticket goes to 7.
		if (cat == null)
		{
			var allowedCatIDs = categories.Select(c => c.CategoryID).ToArray();
			if (origin == TicketOrigin.Email && allowedCatIDs.Contains(s.MailCheckerNewIssuesCategoryID))
				categoryId = s.MailCheckerNewIssuesCategoryID;
			else if (allowedCatIDs.Contains(s.NewIssuesDefaultCategoryID))
				categoryId = s.NewIssuesDefaultCategoryID;
			else
				categoryId = allowedCatIDs[0];
			newTicketInfo.CategoryID = categoryId;
		}

		int newTicketId;
		//save ticket to the DB
		using (var cn = DBUtils.GetNewOpenConnection())
		{
			// The INSERT and SELECT SCOPE_IDENTITY run as one batch, so the returned value is the
			// identity of the row this batch inserted. A body longer than MAX_BODY_SIZE is stored
			// as an empty string here. The full text stays in the local variable for the
			// attachment and offload steps below.
			newTicketId = cn.ExecuteScalar<int>(@"INSERT INTO hdIssues (UserID, CategoryID, Subject, Body, Priority, InstanceID, IssueDate, LastUpdated, AssignedToUserID, DueDate, Origin)
					VALUES (@UserID, @CategoryID, @Subject, @Body, @Priority, @InstanceID, @IssueDate, @LastUpdated, @AssignedToUserID, @DueDate, @Origin)
					SELECT CAST(SCOPE_IDENTITY() as int)", new { UserID = userId, CategoryID = categoryId, Subject = subject, Body = body.Length > MAX_BODY_SIZE ? "" : body, Priority = priority, InstanceID = instanceId, IssueDate = currTime, LastUpdated = currTime, AssignedToUserID = assigneeUserId, DueDate = dueDate, Origin = (int) origin });
			newTicketInfo.TicketID = newTicketId;

			// A row in hdOnBehalfIssues records who logged the ticket when it was created for
			// another user.
			if (submittedByUserId != null && submittedByUserId != 0)
				cn.Execute("INSERT INTO hdOnBehalfIssues (IssueID, SubmittedByUserID) VALUES (@IssueID, @SubmittedByUserID)", new { IssueID = newTicketId, SubmittedByUserID = submittedByUserId.Value });
			//subscribe creator
			TicketSubscribers.AddSubscriber(newTicketId, userId, cn);
		}

		//handle Custom Field data
		List<TicketCustomField> ticketCustomFields = null;
		// Each provided value is set through CustomFields.SetFieldValue, and the non-null results
		// are kept for the automation snapshot. With no dictionary, the category's default values
		// are applied. An empty dictionary sets nothing and applies no defaults.
		if (customFieldValues != null)
		{
			ticketCustomFields = new List<TicketCustomField>();
			foreach (var customFieldId in customFieldValues.Keys)//foreach explicitly provided custom fields data
			{
				var fieldValue = customFieldValues[customFieldId];
				var tcf = CustomFields.SetFieldValue(newTicketId, customFieldId, fieldValue);
				if (tcf != null)
					ticketCustomFields.Add(tcf);
			}
		}
		else
		{
			//no custom fields data provided, setting default values, if defined
			CustomFields.SetDefaultFieldValues(newTicketId, instanceId, categoryId);
		}

		//---add body inline attachments
		if ((attachments != null && attachments.Count > 0) || bodyInlineAttachments.Count > 0)
		{
			// A list passed in by the caller is extended in place with the inline files, so after
			// the call the caller's list contains them as well.
			if (attachments == null || attachments.Count == 0)
				attachments = new List<FileAttachment>();
			attachments.AddRange(bodyInlineAttachments);

			foreach (var att in attachments)
			{
				var attFileName = att.FileName;
				var fileId = await Attachments.AddAttachmentAsync(newTicketId, userId, att);
				// Once each file is stored, its placeholder in the body is rewritten. For example,
				// src="att:shot.png" becomes src="att15" when the stored file gets id 15.
				body = body.Replace("\"att:" + attFileName + "\"", "\"att" + fileId + "\"");
			}
		}

		//save body if changed
		if (newTicketInfo.Body != body)
		{
			//update DB, don't save an offloaded body
			if (body.Length <= MAX_BODY_SIZE)
			{
				using (var cn = DBUtils.GetNewOpenConnection())
					cn.Execute("UPDATE hdIssues SET Body=@Body WHERE IssueID=@IssueID", new { Body = body, IssueID = newTicketId });
			}

			newTicketInfo.Body = body;
		}

		//---handle body length - offload it as an attachment if it's too huge
		if (body.Length > MAX_BODY_SIZE)
		{
			if (Attachments.SaveToDisk || Attachments.SaveToS3)
			{
				var bodyAttachment = new FileAttachment
				{
					FileName = BODY_OFFLOAD_FILENAME,
					FileData = Encoding.UTF8.GetBytes(body),
					InstanceID = instanceId,
					HiddenFromTickets = true
				};

				await Attachments.AddAttachmentAsync(newTicketId, userId, bodyAttachment);

				if (attachments == null)
					attachments = new List<FileAttachment>();
				// Adding the offload file to attachments means the new-ticket notification below
				// receives it along with the other files.
				attachments.Add(bodyAttachment);

				// The body is cleared on both the local variable and the ticket object, so the KB
				// lookup, the description comment and automation all see an empty body from here
				// on.
				newTicketInfo.Body = body = "";
			}
		}

		//send alerts to KB indexer, ES
		if (!skipGettingKBSuggestions)
			await KBUtils.GetAndSaveSimilarFromKBToCache(newTicketInfo);

		//make up a comment text for the new ticket - it'll be a comment for the ticket description/body
		var originStr = "";
		// For Widget and LiveChat, the referrer is shown HTML-encoded. It is made into a link only
		// when IsHttpUrl accepts it; any other value is shown as plain text in brackets.
		switch (origin)
		{
			case TicketOrigin.Widget:
			case TicketOrigin.LiveChat:
				var encodedReferrer = System.Net.WebUtility.HtmlEncode(referrerUrl);
				originStr = " via <b>" + origin.GetEnumDescription() + "</b> (" +
					(IsHttpUrl(referrerUrl) ? "<a href='" + encodedReferrer + "'>" + encodedReferrer + "</a>" : encodedReferrer) + ")";
				break;
			case TicketOrigin.WebApp:
				originStr = " via <b>Web app</b>";
				break;
			default:
				originStr = " via <b>" + origin.GetEnumDescription() + "</b>";
				break;
		}
		// The "Logged by <name>" line is added only for tickets logged for another user. It is
		// reused in the email event text below.
		var strSubmittedByText = submittedByUserId.HasValue && submittedByUserId.Value != 0 ? "<br>Logged by " + UserUtils.GetUserNameById(submittedByUserId.Value) : "";

		var assigneeUserInfo = assigneeUserId == null ? null : UserUtils.GetUserInfoById(assigneeUserId.Value);
		// The assignee line is the TechAssigned event text followed by the assignee's username. It
		// is empty when no assignee was given.
		var assigneeStr = assigneeUserId == null ? "" : "<br>" + TicketEventDescription.GetEventDescription(TicketEvents.TechAssigned, instanceId) + " " + assigneeUserInfo.Username;

		//create a system comment, the ticket description/body comment
		var ticketBodyComment = await TicketComments.AddCommentToTicketAsync(newTicketInfo, userId, TicketEventDescription.GetEventDescription(TicketEvents.NewTicket, instanceId) + originStr + strSubmittedByText + assigneeStr + extraCommentToAdd,
			forTechsOnly: false, isSystem: true, suppressNotification: true, emailHeaders: emailHeaders, attachments: null, recipientIds: null, suppressLastUpdatedWrite: false,
			fromUserInfo: submitterUserInfo);
		// The description comment's id is kept so the notified addresses can be written to its
		// Recipients column. It is 0 when no comment came back.
		var newCommentId = ticketBodyComment?.CommentID ?? 0;

		//link up the selected tags
		List<Tag> ticketTags = null;
		// Tags are applied from the raw tag string. The resulting tag ids go into the automation
		// snapshot below.
		if (!string.IsNullOrEmpty(tagString))
			ticketTags = await TagUtils.MultitagTicket(tagString, instanceId, newTicketId);

		//subscriobers
		if (subscribers != null && subscribers.Any())
			TicketSubscribers.AddMultiple(newTicketId, subscribers.Except([userId, assigneeUserId.GetValueOrDefault()]));

		//------automation------
		var at = AutomationTicketInfo.Create(newTicketInfo);
		// The snapshot gets the submitter, the tag ids (an empty list when no tags were set) and
		// the custom-field values, so TicketCreated rules can test them without reloading the
		// ticket.
		at.SubmitterUserInfo = submitterUserInfo;
		at.TagIDs = ticketTags == null ? new List<int>() : ticketTags.Select(t => t.TagID).ToList();
		at.SetCustomFieldsCache(ticketCustomFields);
		at.LatestCommentBody = "";
		// ToList fixes the list of rules before any of them runs. After each rule, a TicketID of 0
		// on the snapshot ends the method with 0, which skips notifications, integrations and
		// assignment.
		foreach (var triggerRule in AutomationRule.GetRulesByInstanceId(instanceId).Where(x => x.Type == TriggerType.TicketCreated).ToList())
		{
			await triggerRule.ProcessRuleAsync(at, userId);

			//if a rule decided to delete this ticket - exit immediately
			if (at.TicketID == 0)
				return 0;
		}

		//---------------send notifications
		//[if 'automation' has not killed them]     [or it's a forwarded ticket]
		if ((!suppressTechNotification || !suppressUserConfirmation) && s.EmailNotificationsEnabled && !at.AbortFurtherEmail)
		{
			//they might have a new directory, so reset their cache
			if (submitterUserInfo.CompanyId != null)
				MemoryCache.Default.Remove("companyTickets" + submitterUserInfo.CompanyId);

			//if the ticket is being forwarded - send not to techs, send to the customer
			List<string> recepients = new List<string>();
			// When suppressUserConfirmation is set, the submitter's email is added to the explicit
			// address list. When suppressTechNotification is set, the emails of the category's
			// technicians are added. The list goes to SendAsync as extra recipients.
			if (suppressUserConfirmation)
				recepients.Add(submitterUserInfo.Email);

			if (suppressTechNotification)
				recepients.AddRange(UserUtils.GetTechUsersForCategory(instanceId, categoryId).Select(u => u.Email));

			// The email event text is the NewTicket description, " - " and the subject, followed
			// by the "Logged by" line for tickets logged on someone's behalf.
			var eventString = TicketEventDescription.GetEventDescription(TicketEvents.NewTicket, instanceId) + " - " + subject;
			if (submittedByUserId != null && submittedByUserId != 0)
				eventString += strSubmittedByText;

			// When an assignee is set, the submitter is passed as the explicit user list;
			// otherwise null is passed. The addresses SendAsync returns are joined with commas and
			// cut to 4000 characters before they are stored.
			var sentNotificationAddresses = await SendNotifications.SendAsync(at, eventString, NotificationType.NewTicketCreated, userId, false,
				assigneeUserId.HasValue ? new UserInfo[] { submitterUserInfo } : null, attachments, recepients.ToArray(), null, submitterUserInfo, submitterUserInfo);

			//store who was notified in the ticket body comment
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE hdComments SET Recipients=@Recipients WHERE CommentID=@newCommentId",
						new { Recipients = string.Join(",", sentNotificationAddresses).Left(4000), newCommentId });
		}
		//-----------------------------------
		Integrations.ProcessNewTicketIntegrations(at);

		// The assignment runs last, after automation and notifications. The logger, or else the
		// submitter, is credited as the assigner. skipSystemComment is true because the
		// description comment already names the assignee.
		if (assigneeUserId != null)
			await AssignTicketToUser(newTicketId, assigneeUserId.Value, submittedByUserId ?? userId, false, at, assigneeUserInfo, true);

		return newTicketId;
	}


	/// <summary>
	/// Returns true only for an absolute URL with the http or https scheme. Null, relative and
	/// other-scheme values give false.
	/// </summary>
	private static bool IsHttpUrl(string url)
	{
		return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
	}

	/// <summary>
	/// Copies a ticket as a new one, for the submitter, a technician, or user id 0 only. Returns
	/// the new id, or 0 when the source is missing or the user is not allowed. Category 0 keeps the
	/// source's category. Custom fields are copied with the OptionID for selection combos and the
	/// Value for other types. The copy is created without KB suggestions or a submitter
	/// confirmation, and then the tags are copied.
	/// </summary>
	public static async Task<int> CloneTicketAsync(int issueId, int categoryId, int cloningUserId)
	{
		var ticket = GetTicketInfoWithBody(issueId, null);
		if (ticket == null)
			return 0;

		//security check - only tickets author or admin could do this
		if (cloningUserId != ticket.UserID && !UserUtils.IsTech(cloningUserId) && cloningUserId != 0)
			return 0;
		//if categoryId is not defined - simply clone into same category
		if (categoryId == 0)
			categoryId = ticket.CategoryID;

		//download attachments to save them with the new ticket - and rewrite inline attachments urls relative to the new ticket ID
		var attachments = await Attachments.GetTicketAttachmentsWithFileData(issueId);
		// Rewrites references to the source's files into placeholders that AddNewTicketAsync maps
		// to the new copies' ids. Both src="att<id>" and any src ending in /File/Get/<id> become
		// src="att:<name>". For example, src="att12" for file 12 named a.png becomes
		// src="att:a.png".
		foreach (var item in attachments)
		{
			ticket.Body = ticket.Body.Replace("src=\"att" + item.FileID + "\"", "src=\"att:" + item.FileName + "\"");
			ticket.Body = Regex.Replace(ticket.Body, $"src=\"[^<>]*?/File/Get/{item.FileID}\"", "src=\"att:" + item.FileName + "\"");
		}

		//add a ticket to a new category
		var newTicketId = await AddNewTicketAsync(
			userId: ticket.UserID,
			categoryId: categoryId,
			subject: ticket.Subject,
			body: ticket.Body + "<br>\n<br>\n[ticket was cloned from ##" + issueId + "]",
			priority: ticket.Priority,
			instanceId: ticket.InstanceID,
			attachments: attachments,
			submittedByUserId: cloningUserId,//submittedByUserId==cloning user calls "logged by"
			customFieldValues: CustomFields.GetFieldValues(issueId, ticket.InstanceID, false, ticket.CategoryID, AccessType.ForAdminsOnly).ToDictionary(x => x.FieldID, x =>
				x.Type == CustomFieldType.SelectionCombo ? (object)x.OptionID : x.Value),
			dueDate: ticket.DueDate,
			origin: ticket.Origin, skipGettingKBSuggestions: true, suppressUserConfirmation: true);

		//copy tags to the new ticket
		await TagUtils.MultitagTicket(TagUtils.GetTicketTags(issueId), ticket.InstanceID, newTicketId, true, true);

		//post a comment that we cloned this ticket to another
		CommentBuffer.AddSystemComment(ticket, cloningUserId, "Cloned the ticket into ##" + newTicketId);


		//NOTE: we DON'T clone linked tickets or subtickets

		return newTicketId;
	}

	/// <summary>
	/// Replaces a ticket's subject and optionally its body. Unless skipEditLog is set, it adds a
	/// system comment with a text attachment that holds the previous subject and body. It then
	/// writes an audit entry and refreshes KB suggestions. A null body means only the subject
	/// changes.
	/// </summary>
	public static async Task UpdateTicketAsync(int ticketId, string subject, string body, int editingUserId, bool skipEditLog = false, TicketBasicInfoWithBody ticket = null)
	{
		if (subject?.Length > 1000)
			subject = subject?[..1000];//re-check here, it could have been called from ESAPI with a linked tickets subject

		var uneditedTicket = ticket ?? GetTicketInfoWithBody(ticketId, null);
		if (uneditedTicket == null)
			return;

		// A blank or whitespace-only subject keeps the current one, so a body-only edit can pass
		// an empty subject.
		if (string.IsNullOrWhiteSpace(subject))
			subject = uneditedTicket.Subject;

		// If the subject is unchanged and the body is null or identical, the method returns before
		// any database write, log or comment.
		if (uneditedTicket.Subject == subject)
			if (body == null || uneditedTicket.Body == body)
				return;

		using (var cn = DBUtils.GetNewOpenConnection())
		{
			//update the ticket record in the DB
			if (body == null)
				cn.Execute("UPDATE hdIssues SET Subject=@Subject WHERE IssueID=@IssueID", new { Subject = subject, IssueID = ticketId });
			else
			{
				// The new body is sanitized first. Inline base64 files are then saved as
				// attachments, and the body returned with the rewritten references is what gets
				// stored.
				body = StringUtils.SanitizeHtml(body);
				body = (await Attachments.SaveInlineAttachmentsAsync(ticketId, editingUserId, uneditedTicket.InstanceID, body)).UpdatedBody;
				cn.Execute("UPDATE hdIssues SET Subject=@Subject, Body=@Body WHERE IssueID=@IssueID", new { Subject = subject, Body = body, IssueID = ticketId });
			}
		}

		//write a system comment
		if (!skipEditLog)
		{
			// The previous body is stored with its HTML stripped, so the log attachment holds
			// plain text with a byte-order mark.
			var editLog = new FileAttachment
			{
				FileName = "TicketEditLog.txt",
				FileData = ("Ticket was edited,\n\nPREVIOUS SUBJECT\n " + uneditedTicket.Subject + "\n\nPREVIOUS BODY:\n" + uneditedTicket.Body.StripHTMLFast(false)).ToBytesWithBOM(),
				InstanceID = uneditedTicket.InstanceID
			};

			CommentBuffer.AddSystemComment(uneditedTicket, editingUserId, LangStringsUtils.Get(LangStrings.ResourceManager, "EditedTheTicket", uneditedTicket.InstanceID), true, false, skipEditLog ? null : new[] { editLog });
		}

		// The in-memory ticket is updated only after the database write. A null body parameter
		// leaves the old body in place.
		uneditedTicket.Subject = subject;
		uneditedTicket.Body = body ?? uneditedTicket.Body;//body param could be null, in case only the Subject was updated
		// The audit entry is written even when skipEditLog suppresses the system comment.
		AuditLog.Log("edited ticket ##" + ticketId + ": " + subject, uneditedTicket.InstanceID, editingUserId);

		//see if it adds some new links to other KB articles
		await KBUtils.GetAndSaveSimilarFromKBToCache(uneditedTicket);
	}




	/// <summary>
	/// Assigns a ticket to a tech in charge of the category the ticket was submitted to
	/// </summary>
	public static async Task<UserInfo> AssignTicketToUser(int ticketId, int assigneeId, int assignerId, bool skipNotification = false, TicketBasicInfoWithBody ticket = null, UserInfo assigneeUser = null, bool skipSystemComment = false)
	{
		// Assigns a ticket; an assigneeId of 0 removes the assignee. It returns null without
		// writing anything if the ticket is missing, the user is unknown, a non-administrator is
		// not a technician in the ticket's category, or the user belongs to another instance.
		// Otherwise it returns the assignee's UserInfo, which is null when unassigning and no user
		// was found for id 0.
		int? oldAssigneeId;
		string assigneeUserFullName;

		using (var cn = DBUtils.GetNewOpenConnection())
		{
			if (ticket == null)
			{
				ticket = GetTicketInfoWithBody(ticketId, cn);
				if (ticket == null)
					return null;
			}
			if (assigneeUser == null)
				assigneeUser = UserUtils.GetUserInfoById(assigneeId);

			//no idea who that user is
			if (assigneeId != 0 && assigneeUser == null)
				return null;

			//also making sure that the selected tech user is indeed in charge of this category
			if (assigneeId != 0 && !assigneeUser.IsAdministrator && !TicketCategories.IsTechInCategory(assigneeId, ticket.CategoryID))
				return null;

			// The instance check applies to administrators too, so nobody can be assigned a ticket
			// from another instance.
			if (assigneeUser != null && assigneeUser.InstanceID != ticket.InstanceID)
				return null;

			oldAssigneeId = ticket.AssignedToUserID;
			ticket.LastUpdated = DateTimeUtils.GetCurrTime(ticket.InstanceID);

			//enough checks, assign
			cn.Execute("UPDATE hdIssues SET AssignedToUserID = @AssignedToUserID, LastUpdated=@LastUpdated  WHERE IssueID=@ticketId",
				new
				{
					AssignedToUserID = assigneeId == 0 ? (int?)null : assigneeId,
					ticket.LastUpdated,
					ticketId
				});
			// The object gets the same value that was written, with null for id 0, so the snapshot
			// and the messages below match the database.
			ticket.AssignedToUserID = assigneeId == 0 ? (int?)null : assigneeId;

			//make sure the assignee is subscribed
			TicketSubscribers.AddSubscriber(ticketId, assigneeId, cn);
			// "[null]" is the name shown in the assignment phrase when no user is attached.
			assigneeUserFullName = assigneeUser != null ? assigneeUser.FullName : "[null]";
		}

		var strAssignPhrase = TicketEventDescription.GetEventDescription(TicketEvents.TechAssigned, ticket.InstanceID) + " " + assigneeUserFullName;

		//---------create a system comment in this issue to log the assignment
		if (!skipSystemComment)
			CommentBuffer.AddSystemComment(ticket, assignerId, strAssignPhrase, suppressLastUpdated: true);

		// The new assignee is notified, with the ticket's files attached, unless they assigned
		// themselves or have SendEmail turned off. The previous assignee is told they were
		// removed, unless they are the new assignee or the assigner.
		if (!skipNotification)
			//check if the instance is configured to send 'ticket assigned to' notifications
			if (Settings.Get(ticket.InstanceID).EmailNotificationsEnabled)
			{
				//---notify a new tech in charge (that was assigned this ticket) via SignalR if he's online AND Pushover/email/SMS and other notification providers if not
				if (assigneeId != 0 && assignerId != assigneeId && assigneeUser.SendEmail)
				{
					var attachments = await Attachments.GetTicketAttachmentsWithFileData(ticketId);
					await SendNotifications.SendAsync(ticket, strAssignPhrase, NotificationType.TechnicianAssigned, assignerId,
														false, new[] { assigneeUser }, attachments);
				}

				//notify OLD tech above
				if (oldAssigneeId.HasValue && oldAssigneeId.Value != assigneeId && oldAssigneeId.Value != assignerId)
				{
					var oldTechUser = UserUtils.GetUserInfoById(oldAssigneeId.Value);
					await SendNotifications.SendAsync(ticket, LangStrings.TechDeAssignedMsg + " " + oldTechUser.FullName + ". " + strAssignPhrase, NotificationType.TechnicianAssigned, assignerId, false, new[] { oldTechUser });
				}
			}

		//clear ticket/stats caches
		TicketStats.ResetSessionCacheForAllSessions(ticket.InstanceID, UserStat.Unassigned);
		// Global Unassigned is decremented only when the ticket had no assignee before. Moving the
		// ticket between technicians leaves that counter alone.
		TicketStats.ResetSessionCacheForAllSessions(ticket.InstanceID, UserStat.AssignedToMe);

		//update global [Restorable] caches
		if (oldAssigneeId == null)//if this technician is actually assigned to this ticket for the first time
			TicketStats.InstanceStats(ticket.InstanceID).Decrement(GlobalStat.Unassigned);
		HelpDesk.Controllers.TicketsController.ResetGridCache(ticket.InstanceID);


		//---automation
		var at = AutomationTicketInfo.Create(ticket);
		// TicketAssigneeChanged rules run with the assigner as the acting user, on a snapshot that
		// already has the new assignee.
		foreach (var triggerRule in AutomationRule.GetRulesByInstanceId(ticket.InstanceID).Where(x => x.Type == TriggerType.TicketAssigneeChanged))
			await triggerRule.ProcessRuleAsync(at, assignerId);
		return assigneeUser;
	}


	/// <summary>
	/// Adds a secondary assignee. It does nothing when the user is already the primary assignee or
	/// is unknown. The insert is skipped if the pair already exists, so repeated calls are
	/// harmless. The user is subscribed, and a notification goes out with sender id 0.
	/// </summary>
	public static async Task AddSecondaryAssignee(int ticketId, int userId, bool skipNotification = false, TicketBasicInfoWithBody ticket = null)
	{
		if (ticket == null)
		{
			ticket = GetTicketInfoWithBody(ticketId, null);
			if (ticket == null)
				return;
		}
		if (ticket.AssignedToUserID == userId)
			return;
		var assigneeUser = UserUtils.GetUserInfoById(userId);
		if (assigneeUser == null)
			return;

		using (var cn = DBUtils.GetNewOpenConnection())
		{
			cn.Execute(@"if not exists (SELECT IssueID FROM SecondaryAssignees WHERE UserID=@UserID and IssueID=@IssueID)
							INSERT INTO SecondaryAssignees (UserID, IssueID) VALUES (@UserID, @IssueID)",
				new { UserID = userId, IssueID = ticketId });
			TicketSubscribers.AddSubscriber(ticketId, userId);
		}

		if (!skipNotification)
			//check if the instance is configured to send 'ticket assigned to' notifications
			if (Settings.Get(ticket.InstanceID).EmailNotificationsEnabled)
			{
				//---notify a new tech in charge (that was assigned this ticket) via SignalR if he's online AND Pushover/email/SMS and other notification providers if not
				await SendNotifications.SendAsync(ticket, TicketEventDescription.GetEventDescription(TicketEvents.TechAssigned, ticket.InstanceID) + " " + assigneeUser.FullName + " (as a secondary assignee)",
					NotificationType.TechnicianAssigned, 0, false, new[] { assigneeUser });
			}
	}

	/// <summary>
	/// With userId 0 the UserID filter is left out, so every secondary assignee of the ticket is
	/// removed.
	/// </summary>
	public static void RemoveSecondaryAssignee(int ticketId, int userId = 0)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			cn.Execute("DELETE FROM SecondaryAssignees WHERE IssueID=@IssueID" + (userId != 0 ? " AND UserID=@UserID" : ""), new { UserID = userId, IssueID = ticketId });
	}

	/// <summary>
	/// Joins SecondaryAssignees to hdUsers and returns only the user columns listed, so other
	/// UserInfo properties keep their defaults.
	/// </summary>
	public static IEnumerable<UserInfo> GetSecondaryAssignees(int ticketId)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			return cn.Query<UserInfo>(@"SELECT u.UserID, u.UserName, u.Email, u.SendEmail, u.Disabled, u.PushToken, u.IsAdministrator,
						u.FirstName, u.LastName FROM hdUsers u
						INNER JOIN SecondaryAssignees s
						ON u.UserID=s.UserID
						WHERE s.IssueID=@ticketId", new { ticketId });
	}


	//can be called by ADMINS ONLY from the tickets list
	//t is just a performance param, to avoid loading ticket from the DB when unnecessary
	public static async Task DeleteTicketAsync(int ticketId, bool dontLog = false, bool deletePermanentlyOnFirstRun = false, int deleterUserId = 0, TicketBasicInfoWithBody t = null)
	{
		// The first stage, for a ticket not yet marked deleted, adjusts counters, sets status -1,
		// runs the TicketDeleted rules and returns, unless deletePermanentlyOnFirstRun is set. The
		// second stage, for an already marked ticket or the permanent flag, removes attachments
		// and every dependent row and then the ticket itself. The connection is shared by both
		// stages.
		using var cn = DBUtils.GetNewOpenConnection();
		if (t == null)
		{
			t = GetTicketInfoWithBody(ticketId, cn);
			if (t == null)
				return;
		}
		// With no deleter given, the current request's user is used for the audit log and the
		// automation.
		if (deleterUserId == 0)
			deleterUserId = UserUtils.CurrentUserID;

		// The exists-cache entry is removed before either stage, so later TicketExists calls check
		// the database.
		RemoveTicketExistsCache(ticketId, t.InstanceID);


		//post-mark as deleted and exit, we'll delete it forever in a week
		if (t.StatusID != TicketStatus.Deleted)
		{
			// The decrements undo the increments made when the ticket was created. A closed ticket
			// loses only TotalTicketsCount, because closing already took it out of the other
			// counters.
			HelpDesk.Controllers.TicketsController.ResetGridCache(t.InstanceID);
			TicketStats.InstanceStats(t.InstanceID).Decrement(GlobalStat.TotalTicketsCount); //global cache reset

			//update global caches
			if (t.StatusID != TicketStatus.Closed)
			{
				TicketStats.InstanceStats(t.InstanceID).Decrement(GlobalStat.Unclosed);

				// Unanswered is decremented under the same condition CloseIssue uses: status New,
				// or the UpdatedByUser flag set.
				if (t.StatusID == TicketStatus.New || t.UpdatedByUser)
					TicketStats.InstanceStats(t.InstanceID).Decrement(GlobalStat.Unanswered);

				if (t.StatusID == TicketStatus.New)
					TicketStats.InstanceStats(t.InstanceID).Decrement(GlobalStat.NewTickets);

				if (t.AssignedToUserID == null)
					TicketStats.InstanceStats(t.InstanceID).Decrement(GlobalStat.Unassigned);
			}
			TicketStats.ResetSessionCacheForAllSessions(t.InstanceID);

			//check if this is a 'soft-delete', meaning the ticket will be stored for a week and the any technician can restore it
			if (!deletePermanentlyOnFirstRun)
			{
				//update in the database (leaving all the comments and attachments intact) StatusID to -1
				var currTime = DateTimeUtils.GetCurrTime(t.InstanceID);
				// The soft delete sets status -1 and leaves comments and attachments in place, so
				// RestoreDeletedTicket and UnmergeTicket can bring the ticket back.
				cn.Execute("UPDATE hdIssues SET StatusID=-1, LastUpdated=@LastUpdated WHERE IssueID=@ticketId", new { ticketId, LastUpdated = currTime });

				t.StatusID = TicketStatus.Deleted;
				// When no audit entry is written (dontLog is set, or no deleter is known), the
				// ticket grid subscribers get the updated ticket over SignalR instead.
				t.LastUpdated = currTime;

				//log to the audit log
				if (!dontLog && deleterUserId != 0)
					AuditLog.Log($"deleted ticket ##{ticketId}: {t.Subject}", t.InstanceID, deleterUserId);
				else//if not automation - then why?
					WebHelpers.SendAndForgetAsync(HelpdeskSignalrHub.GetGridSubs(t.InstanceID), "updateTicket", t);


				//---automation
				var at = AutomationTicketInfo.Create(t);
				// TicketDeleted rules see the ticket already marked with the deleted status.
				foreach (var triggerRule in AutomationRule.GetRulesByInstanceId(t.InstanceID).Where(x => x.Type == TriggerType.TicketDeleted))
					await triggerRule.ProcessRuleAsync(at, deleterUserId);

				//also push the update to the existing ticket viewers - TICKET IS DELETED
				WebHelpers.SendAndForgetAsync(HelpdeskSignalrHub.GetTicketSubs(ticketId, false, true), "updateTicket", -1, t.CategoryID);
				// The first stage ends here. The code below runs only for a ticket that already
				// had the deleted status, or when deletePermanentlyOnFirstRun is set.
				return;
			}
		}

		// Pending buffered system comments for this ticket are dropped before its rows are
		// removed.
		CommentBuffer.Remove(ticketId);

		//delete all the attachemnts of this ticket
		await Attachments.DeleteAllTicketAttachmentsAsync(ticketId).ConfigureAwait(false);

		//wipe out the automation execution log for the comments of this ticket
		cn.Execute("DELETE a FROM AutomationExecutionLog a JOIN hdComments c on c.CommentID = a.CommentID WHERE c.IssueID = @ticketId", new { ticketId }, commandTimeout: 60);

		//---delete different objects from DB
		cn.Execute("DELETE FROM hdAssetsIssues WHERE IssueID=@ticketId", new { ticketId }, commandTimeout: 60);
		// Only merge rows where this ticket is the target are removed here.
		cn.Execute("DELETE FROM hdMergedIssues WHERE IssueID=@ticketId", new { ticketId }, commandTimeout: 60);
		cn.Execute("DELETE FROM IntegrationTicketData WHERE IssueID=@ticketId", new { ticketId }, commandTimeout: 60);
		cn.Execute("DELETE FROM hdIssueSchedule WHERE IssueID=@ticketId", new { ticketId }, commandTimeout: 60);
		// Schedule links are removed whichever side this ticket is on.
		cn.Execute("DELETE FROM hdScheduledIssues WHERE ScheduledIssueID=@ticketId OR OriginalIssueID=@ticketId", new { ticketId }, commandTimeout: 60);
		// Link rows are removed whichever column holds this ticket, matching how LinkTickets
		// stores each pair.
		cn.Execute("DELETE FROM hdLinkedIssues WHERE Issue1ID=@ticketId OR Issue2ID=@ticketId", new { ticketId }, commandTimeout: 60);
		// This removes both the ticket's own parent link and its links to child tickets.
		cn.Execute("DELETE FROM hdSubIssues WHERE ParentID=@ticketId OR ChildID=@ticketId", new { ticketId }, commandTimeout: 60);
		//delete attachments ourselves to avoid lock timeouts
		cn.Execute("DELETE FROM hdFileAttachments WHERE IssueID=@ticketId AND IssueID NOT IN (SELECT ArticleID FROM KBArticles WHERE ArticleID=@ticketId)", new { ticketId }, commandTimeout: 60);

		// Subscribers, custom-field values and secondary assignees all go before the comments and
		// the ticket row.
		cn.Execute("DELETE FROM hdIssueSubscribers WHERE IssueID=@ticketId", new { ticketId }, commandTimeout: 60);
		cn.Execute("DELETE FROM hdCustomFieldValues WHERE IssueID=@ticketId", new { ticketId }, commandTimeout: 60);
		cn.Execute("DELETE FROM SecondaryAssignees WHERE IssueID=@ticketId", new { ticketId }, commandTimeout: 60);
		// Removes the records of comments that were merged out of this ticket into another one.
		cn.Execute("DELETE FROM MergedComments WHERE IssueMergedID=@ticketId", new { ticketId });
		cn.Execute("DELETE FROM hdIssueTags WHERE IssueID=@ticketId", new { ticketId }, commandTimeout: 60);
		cn.Execute("DELETE FROM hdOnBehalfIssues WHERE IssueID=@ticketId", new { ticketId }, commandTimeout: 60);
		// Comments are deleted only after every table above that references them has been cleared.
		cn.Execute("DELETE FROM hdComments WHERE IssueID=@ticketId", new { ticketId }, commandTimeout: 60);
		//NOTE: will fail if there are any alerts/phone_calls data - ( FK_AutomationExecutionLog_hdComments)
		//also, will fail if there are scheduled actions in the queue - FK_AutomationScheduling_hdComments
		//---

		// delete the ticket (UserID references are left untouched!)
		cn.Execute("DELETE FROM hdIssues WHERE IssueID=@ticketId", new { ticketId }, commandTimeout: 60);

		//delete notification log
		cn.Execute("DELETE FROM NonupdatedAutomationLog WHERE IssueID=@ticketId", new { ticketId }, commandTimeout: 60);
			
		//delete overdue rule settings
		cn.Execute("DELETE FROM OverdueAutomationLog WHERE IssueID=@ticketId", new { ticketId }, commandTimeout: 60);

		//delete suggestions cache
		cn.Execute("DELETE FROM KBSuggestionsCache WHERE IssueID=@ticketId", new { ticketId }, commandTimeout: 60);

		//delete delayed automations
		cn.Execute("DELETE FROM AutomationQueue WHERE IssueID=@ticketId", new { ticketId });

		//delete email ids
		cn.Execute("DELETE FROM IssueEmailMessageID WHERE IssueID=@ticketId", new { ticketId });

		//delete overdue log
		cn.Execute("DELETE FROM OverdueLog WHERE IssueID=@ticketId", new { ticketId });

		//delete shared tickets
		cn.Execute("DELETE FROM hdSharedIssues WHERE IssueID=@ticketId", new { ticketId });
	}


	//restores a ticket with a specific statusId (closed - 3 by default)
	public static void RestoreDeletedTicket(int ticketId, int statusId = 3)
	{
		// Only a row with status -1 is changed, so calling this on a ticket that is not deleted
		// does nothing. No counters or caches are updated here.
		using (var cn = DBUtils.GetNewOpenConnection())
			cn.Execute("UPDATE hdIssues SET StatusID=@statusId WHERE IssueID=@ticketId AND StatusID=-1",
				new { ticketId, statusId });
	}


	//merges N tickets into the ticket with the smallest ID
	public static async Task MergeTickets(List<int> ticketIds, int userId, int instanceId)
	{
		// Merges every listed ticket into the one with the smallest id. Fewer than two ids does
		// nothing. Exceptions are reported through ExceptionHandler and not rethrown, so a failure
		// part-way leaves the earlier merges in place and the caller sees no error.
		try
		{
			if (ticketIds.Count < 2)
				return;
			// Sorts the caller's list in place. For [12, 5, 9], the list becomes [5, 9, 12]; 9 and
			// then 12 are merged into 5.
			ticketIds.Sort();
			int minTicketId = ticketIds[0];

			// The target is loaded once and the same object is passed to every merge, so each
			// merge builds on the body and subject the previous one produced.
			var minTicketInfo = GetTicketInfoWithBody(minTicketId, null);

			foreach (var id in ticketIds)
				if (id != minTicketId)
				{
					// Each merge skips the stats reset and its own comment. One reset and one
					// combined comment follow the loop. The 500 ms pause between merges applies
					// only when there are more than two ids.
					await MergeTickets(id, minTicketId, userId, false, true, minTicketInfo).ConfigureAwait(false);
					//A tadle short delay to avoid DB deadlocks and long lock-kills
					if (ticketIds.Count > 2)
						await Task.Delay(500);
				}

			TicketStats.ResetAllStats(instanceId);
			// The combined comment lists every merged id, such as "##9, ##12", and is added as a
			// technician-only system comment.
			await TicketComments.AddCommentToTicketAsync(minTicketInfo, userId, "ticket was combined with " + string.Join(", ", ticketIds.Where(t => t != minTicketId).Select(t => "##" + t)), true, true, null, false);
		}
		catch (Exception exception)
		{
			// Errors are reported and swallowed.
			ExceptionHandler.SendErrorReport(exception);
		}
	}

	/// <summary>
	/// ExecuteScalar&lt;int&gt; gives 0 when no row matches, so comparing the result with ticketId
	/// gives false for a missing ticket. Deleted rows are excluded unless returnDeleted is set.
	/// </summary>
	private static bool TicketExistsDB(int ticketId, int instanceId, bool returnDeleted = false)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			return cn.ExecuteScalar<int>("SELECT IssueID FROM hdIssues WITH(NOLOCK) WHERE " + (returnDeleted ? "" : "StatusID>-1 AND ") + " IssueID=@IssueID AND InstanceID=@InstanceID",
				new Params { ["IssueID"] = ticketId, ["InstanceID"] = instanceId }) == ticketId;
	}


	/// <summary>
	/// A cache hit returns true even when returnDeleted is false. Only tickets found through the
	/// non-deleted query are added to the cache, so a ticket found only because deleted ones were
	/// included is never cached.
	/// </summary>
	public static bool TicketExists(int ticketId, int instanceId, bool returnDeleted = false)
	{
		var tuple = new Tuple<int, int>(ticketId, instanceId);
		if (_existingTicketsCache.Contains(tuple))
			return true;
		if (TicketExistsDB(ticketId, instanceId, returnDeleted))
		{
			if (!returnDeleted) //don't cache it for deleted tickets
				_existingTicketsCache.Add(tuple);
			return true;
		}
		return false;
	}


	/// <summary>
	/// Builds the same tuple key as TicketExists so the entry matches.
	/// </summary>
	private static void RemoveTicketExistsCache(int ticketId, int instanceId)
	{
		var tuple = new Tuple<int, int>(ticketId, instanceId);
		_existingTicketsCache.Remove(tuple);
	}

	/// <summary>
	/// Empties the whole exists cache. Later checks go to the database until it fills again.
	/// </summary>
	public static void ClearTicketExistsCache()
	{
		_existingTicketsCache.Clear();
	}




	/// <summary>
	/// Moves everything from ticketIdOld into ticketIdTo: body, subject, comments, attachments,
	/// tags, assets, earlier merges, subscribers and time spent. The old ticket is then
	/// soft-deleted. Nothing is merged when the ids are equal, either ticket is missing, or the
	/// tickets belong to different instances. A second call for the same source while one is
	/// running returns at once.
	/// </summary>
	public static async Task MergeTickets(int ticketIdOld, int ticketIdTo, int userId, bool addComment, bool skipStatsUpdate = false, TicketBasicInfoWithBody tNew = null)
	{
		//mutltypel threads could be simultaenously calling this method to merge the same ticket into another - so we need to prevent that
		lock (_ticketsBeingMerged)
		{
			//already being merged somewhere else - silently exit to avoid lock-kills
			if (!_ticketsBeingMerged.Add(ticketIdOld))
				return;
		}

		try
		{
			// This return sits inside try, so finally still removes the id from the set of tickets
			// being merged.
			if (ticketIdOld == ticketIdTo)
				return;
			var tOld = GetTicketInfoWithBody(ticketIdOld, null);
			if (tNew == null)
				tNew = GetTicketInfoWithBody(ticketIdTo, null);

			// Tickets from different instances are never merged.
			if (tOld == null || tNew == null || tOld.InstanceID != tNew.InstanceID)
				return;

			//append the old ticket's body to the new ticket's body
			tNew.Body = "<!--html-->" + StringUtils.BBCode2HTML(tNew.Body, "", false) + $"<div data-merged-id='{ticketIdOld}'>" +
					   $"<hr><span style=\"color:#999\">On {tOld.IssueDate} {(tOld.UserID != tNew.UserID ? "from " + UserUtils.GetUserInfoById(tOld.UserID).Username : "")}:</span><br>" +
					   StringUtils.BBCode2HTML(tOld.Body, "", false) + "</div>";

			// Both subjects are trimmed so the containment tests below are not thrown off by
			// surrounding spaces.
			tNew.Subject = tNew.Subject.Trim();
			tOld.Subject = tOld.Subject.Trim();

			//make a new subject
			if (!StringUtils.ContainsIgnoreCase(tNew.Subject, tOld.Subject))
				if (StringUtils.ContainsIgnoreCase(tOld.Subject, tNew.Subject))
					tNew.Subject = tOld.Subject;
				else
				{
					tNew.Subject = tNew.Subject + " ; " + tOld.Subject;
					// The joined subject is cut to 1000 characters, the same limit used when
					// subjects are created and updated.
					tNew.Subject = tNew.Subject.Left(1000);
				}

			//move everything on the DB-level
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				//prepare params
				var parameters = new DynamicParameters();
				// These parameters serve the UPDATE statements that take both ids. The
				// MergedComments insert and the body update build their own.
				parameters.Add("@IssueIDOld", ticketIdOld);
				// The old ticket's comment ids are saved to MergedComments before the comments are
				// moved. After the move they can no longer be found by the old IssueID, and
				// UnmergeTicket needs these rows to send them back. Tags, assets and subscribers
				// the target already has are skipped; those rows stay on the old ticket.
				parameters.Add("@IssueIDNew", ticketIdTo);

				//merge attachments
				await Attachments.MoveAttchmentsBetweenTickets(ticketIdOld, ticketIdTo, tNew.InstanceID).ConfigureAwait(false);//we don't pass comment ID here - so these attachments won't have it

				//keep track of which comments were merged, to move attachments later on-demand
				cn.Execute(@"INSERT INTO MergedComments (CommentID, IssueMergedID)
						SELECT CommentID, @IssueIDOld FROM hdComments WHERE IssueID=@IssueIDOld AND CommentID NOT IN (SELECT CommentID FROM MergedComments WHERE IssueMergedID=@IssueIDOld)", new { IssueIDOld = ticketIdOld });

				//comments
				cn.Execute(@"UPDATE hdComments SET IssueID=@IssueIDNew WHERE IssueID=@IssueIDOld", parameters);
				//tags
				cn.Execute(@"UPDATE hdIssueTags SET IssueID=@IssueIDNew WHERE IssueID=@IssueIDOld AND TagID NOT IN (SELECT TagID FROM hdIssueTags WHERE IssueID=@IssueIDNew)", parameters);

				//asset links
				cn.Execute(@"UPDATE hdAssetsIssues SET IssueID=@IssueIDNew WHERE IssueID=@IssueIDOld AND AssetID NOT IN (SELECT AssetID FROM hdAssetsIssues WHERE IssueID=@IssueIDNew)", parameters);

				//merged tickets (like 3 tickets in one)
				cn.Execute(@"UPDATE hdMergedIssues SET IssueID=@IssueIDNew WHERE IssueID=@IssueIDOld AND IssueMergedID NOT IN (SELECT IssueMergedID FROM hdMergedIssues WHERE IssueID=@IssueIDNew)", parameters);

				// The (target, old) pair is added only if it is missing. The UPDATE just before it
				// re-points earlier merges from the old ticket to the target, so a chain resolves
				// in one lookup. Example: merging A into B stores (B, A). Merging B into C then
				// changes that to (C, A) and adds (C, B).
				cn.Execute(@"if not exists (SELECT IssueID FROM hdMergedIssues WHERE IssueID=@IssueIDNew AND IssueMergedID=@IssueIDOld)
					INSERT INTO hdMergedIssues (IssueID, IssueMergedID) VALUES(@IssueIDNew, @IssueIDOld)", parameters);
				//attachments
				cn.Execute(@"UPDATE hdFileAttachments SET IssueID=@IssueIDNew WHERE IssueID=@IssueIDOld", parameters);
				//watchers
				cn.Execute(@"UPDATE hdIssueSubscribers SET IssueID=@IssueIDNew WHERE IssueID=@IssueIDOld AND UserID NOT IN (SELECT UserID FROM hdIssueSubscribers WHERE IssueID=@IssueIDNew)", parameters);

				//update subject/body in the new ticket too
				cn.Execute(@"UPDATE hdIssues 
SET Body=@bodyNew,
Subject=@subjectNew,
TimeSpentInSeconds = hdIssues.TimeSpentInSeconds + i2.TimeSpentInSeconds
from hdIssues
cross join hdIssues i2
WHERE hdIssues.IssueID=@IssueIDNew and i2.IssueID = @IssueIDOld", new { bodyNew = tNew.Body, subjectNew = tNew.Subject, IssueIDNew = ticketIdTo, IssueIDOld = ticketIdOld });

				//recalc new stats
				if (!skipStatsUpdate)
					TicketStats.ResetAllStats(tNew.InstanceID);
			}

			// The optional comment is technician-only and sends no notification.
			if (addComment)
				await TicketComments.AddCommentToTicketAsync(tNew, userId, "ticket was combined with ##" + ticketIdOld, forTechsOnly: true, isSystem: true, suppressNotification: true, recipientIds: null, suppressLastUpdatedWrite: false);

			// The old ticket is soft-deleted with status -1 and no audit entry. That status is
			// what UnmergeTicket looks for when it restores tickets.
			await DeleteTicketAsync(ticketIdOld, true, false, 0, tOld);
		}
		finally
		{
			//removed merged ticket ID from the "being merged" list
			lock (_ticketsBeingMerged)
				_ticketsBeingMerged.Remove(ticketIdOld);
		}
	}

	/// <summary>
	/// Ids of source tickets currently inside MergeTickets. Every access is under a lock on the
	/// set. HashSet.Add returns false for an id already present, which is how a concurrent merge of
	/// the same source is turned away.
	/// </summary>
	private static HashSet<int> _ticketsBeingMerged = new();

	/// <summary>
	/// A null date clears StartDate. The ticket is read again after the update so the system
	/// comment, credited to user 0, is attached to the current row.
	/// </summary>
	public static void SetStartDate(int ticketId, DateTime? date)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			cn.Execute("UPDATE hdIssues SET StartDate = @date WHERE IssueId = @ticketId", new { date, ticketId });

		CommentBuffer.AddSystemComment(GetTicketInfoWithBody(ticketId), 0, $"The start date was set to {date}", suppressLastUpdated: true);
	}

	/// <summary>
	/// Reverses merges into ticketId. For each merged ticket that is still soft-deleted: restore it
	/// with status 2, the same in-progress value ReOpenTicket writes; move back its attachments and
	/// comments; drop its MergedComments rows; remove its div from the body and its part of the
	/// subject.
	/// </summary>
	public static async Task UnmergeTicket(int ticketId)
	{
		var ticketInfo = GetTicketInfoWithBody(ticketId);
		if (ticketInfo == null)
			return;

		// The body is parsed once. Each loop pass removes one div from the same document, so what
		// is saved after each pass includes every removal made so far.
		var htmlDoc = new HtmlDocument();
		htmlDoc.LoadHtml(ticketInfo.Body);

		using (var cn = DBUtils.GetNewOpenConnection())
		{
			var mergedIds = cn.Query<int>("SELECT IssueMergedID FROM hdMergedIssues WHERE IssueID=@ticketId", new { ticketId });
			foreach (int issueId in mergedIds)
			{
				// Only merged tickets that still exist with status -1 are handled. Tickets
				// permanently deleted, or already restored, are skipped.
				var originalTicket = cn.Query<TicketBasicInfo>(@"SELECT Subject, InstanceID FROM hdIssues WHERE IssueID=@issueId AND StatusID=-1", new { issueId }).FirstOrDefault();
				if (originalTicket != null)
				{
					RestoreDeletedTicket(issueId, 2); //restore 

					//move attachments back
					var commentIdsToMove = cn.Query<int>(@"SELECT FileID FROM hdFileAttachments
						WHERE hdFileAttachments.IssueID=@ticketId AND hdFileAttachments.CommentID IN (SELECT CommentID FROM MergedComments WHERE IssueMergedID=@issueId)",
						new { ticketId, issueId });
					// commentIdsToMove holds the FileIDs of attachments on comments that came from
					// issueId. Only those files are moved back.
					await Attachments.MoveAttchmentsBetweenTickets(ticketId, issueId, originalTicket.InstanceID, 0, commentIdsToMove).ConfigureAwait(false);

					// Comments are moved back before their MergedComments rows are deleted,
					// because the UPDATE uses those rows to find them.
					cn.Execute("UPDATE hdComments SET IssueID=@issueId WHERE IssueID=@ticketId AND CommentID IN (SELECT CommentID FROM MergedComments WHERE IssueMergedID=@issueId)",
						new { ticketId, issueId });
					cn.Execute("DELETE FROM MergedComments WHERE IssueMergedID=@issueId", new { issueId });

					// The XPath matches the div MergeTickets wrapped around this ticket's old
					// body. If it is gone, the body and subject are left as they are for this
					// ticket.
					var node = htmlDoc.DocumentNode.SelectSingleNode($"//div[@data-merged-id={issueId}]");
					if (node != null)
					{
						node.Remove();
						// The text "; " followed by the restored ticket's subject is removed from
						// the combined subject.
						ticketInfo.Subject = ticketInfo.Subject.Replace("; " + originalTicket.Subject, "");

						cn.Execute("UPDATE hdIssues SET Body=@body, Subject=@Subj WHERE IssueID=@ticketID", new { body = htmlDoc.DocumentNode.OuterHtml, Subj = ticketInfo.Subject, ticketId });
					}

					// A 100 ms pause separates the handling of each restored ticket.
					await Task.Delay(100);
				}
			}
		}
	}

	/// <summary>
	/// Returns the ticket that ticketId was merged into, or ticketId itself if it was never merged.
	/// With a non-zero instanceId, the target is returned only if it is in that instance. A target
	/// with no row gives a null instance, which does not match.
	/// </summary>
	public static int FindMergedTicketId(int ticketId, int instanceId = 0)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
		{
			var mergedId = cn.ExecuteScalar<int>("SELECT IssueID FROM hdMergedIssues WHERE IssueMergedID=@IssueID", new Params { ["IssueID"] = ticketId });
			if (mergedId != 0)//means the ticket was merged - find a resulting ticket
				if (instanceId == 0 || GetInstanceIdByTicketId(mergedId) == instanceId)
					return mergedId; //in case of multistage mergeing - it'll return correct ID anyway A->(merged into)B->(merged into)C->returns("C")
		}
		return ticketId;
	}

	/// <summary>
	/// Lists the ids merged into this ticket. The result is the mapped query, returned directly.
	/// </summary>
	public static IEnumerable<int> FindPreMergedTicketIds(int ticketId)
	{
		using var cn = DBUtils.GetNewOpenConnection();
		return cn.Query<int>("SELECT IssueMergedID FROM hdMergedIssues WHERE IssueID=@IssueID", new { IssueID = ticketId });
	}

	/// <summary>
	/// Linl tickets together - ticket with a smaller ID WILL BE updated first
	/// </summary>
	public static void LinkTickets(List<int> ticketIds)
	{
		// Sorting puts the smaller id first in every pair, so Issue1ID is below Issue2ID. For [7,
		// 2, 5] the pairs linked are (2,5), (2,7) and (5,7). Repeated ids in the list are skipped
		// by the inequality test.
		if (ticketIds.Count < 2)
			return;
		ticketIds.Sort();//just to make sure all tickets will link properly - smallest ID to HIGHER ID, it won't take more than a second
		for (int outer = 0; outer < ticketIds.Count; outer++)
			for (int inner = outer; inner < ticketIds.Count; inner++)
				if (outer != inner && ticketIds[outer] != ticketIds[inner])
					LinkTickets(ticketIds[outer], ticketIds[inner]);
	}

	/// <summary>
	/// Linl tickets together - ticket with a smaller ID WILL BE updated first
	/// </summary>
	public static void LinkTickets(int ticket1Id, int ticket2Id)
	{
		// A ticket is never linked to itself.
		if (ticket1Id == ticket2Id)
			return;

		using (var cn = DBUtils.GetNewOpenConnection())
		{
			var parameters = new DynamicParameters();
			parameters.Add("@Issue1ID", ticket1Id);
			parameters.Add("@Issue2ID", ticket2Id);

			// Both orders are deleted before the insert, so each pair ends up with exactly one
			// row, in the order given, whichever order it was stored in before.
			cn.Execute("DELETE FROM hdLinkedIssues WHERE Issue1ID=@Issue1ID AND Issue2ID=@Issue2ID", parameters);
			cn.Execute("DELETE FROM hdLinkedIssues WHERE Issue1ID=@Issue2ID AND Issue2ID=@Issue1ID", parameters);

			cn.Execute("INSERT INTO hdLinkedIssues (Issue1ID, Issue2ID) VALUES (@Issue1ID, @Issue2ID)", parameters);
		}
	}

	/// <summary>
	/// The insert is skipped when the child already has a parent, or when the reverse pair is
	/// stored. So this method never gives a child a second parent and never makes two tickets each
	/// other's parent.
	/// </summary>
	public static void AddSubTicket(int parentTicketId, int childTicketId, int instanceId)
	{
		if (parentTicketId == childTicketId)
			return;

		using (var cn = DBUtils.GetNewOpenConnection())
			cn.Execute(@"if not exists (SELECT ChildID FROM hdSubIssues WHERE ChildID=@childTicketId OR (ParentID=@childTicketId AND ChildID=@parentTicketId))
					INSERT INTO hdSubIssues (ParentID, ChildID) VALUES (@parentTicketId, @childTicketId)", new { parentTicketId, childTicketId });

		// Resets the instance's grid cache so ticket lists pick up the new relationship.
		HelpDesk.Controllers.TicketsController.ResetGridCache(instanceId);
	}

	/// <summary>
	/// Removes every parent link of the child, whichever parent it points to.
	/// </summary>
	public static void RemoveSubTicket(int childTicketId, int instanceId)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			cn.Execute("DELETE FROM hdSubIssues WHERE ChildID=@childTicketId", new { childTicketId });

		HelpDesk.Controllers.TicketsController.ResetGridCache(instanceId);
	}

	/// <summary>
	/// Removes only the one given parent–child pair.
	/// </summary>
	public static void RemoveParentTicket(int parentTicketId, int childTicketId, int instanceId)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			cn.Execute("DELETE FROM hdSubIssues WHERE ParentID=@parentTicketId AND ChildID=@childTicketId", new { parentTicketId, childTicketId });

		HelpDesk.Controllers.TicketsController.ResetGridCache(instanceId);
	}

	/// <summary>
	/// Stores the rating as a byte. The ticket is loaded for a snapshot only when TicketRated rules
	/// exist, and those rules run with user id 0. The snapshot comes from GetTicketBasicInfo, so it
	/// has no body.
	/// </summary>
	public static async Task RateTicket(int ticketId, TicketRating rating, int instanceId)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			cn.Execute("UPDATE hdIssues SET Rating=@rating WHERE IssueID=@ticketId", new { rating = (byte) rating, ticketId });

		//process the "ticket rated" rules
		var rules = AutomationRule.GetRulesByInstanceId(instanceId).Where(x => x.Type == TriggerType.TicketRated);
		if (rules.Any())
		{
			var ticketInfo = AutomationTicketInfo.Create(GetTicketBasicInfo(ticketId));
			foreach (var rule in rules)
				await rule.ProcessRuleAsync(ticketInfo, 0);
		}
	}

	/// <summary>
	/// Deletes the pair in both orders, matching LinkTickets, which may have stored it either way
	/// round.
	/// </summary>
	public static void UnlinkTickets(int ticket1Id, int ticket2Id)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
		{
			var parameters = new DynamicParameters();
			parameters.Add("@Issue1ID", ticket1Id);
			parameters.Add("@Issue2ID", ticket2Id);

			cn.Execute("DELETE FROM hdLinkedIssues WHERE Issue1ID=@Issue1ID AND Issue2ID=@Issue2ID", parameters);
			cn.Execute("DELETE FROM hdLinkedIssues WHERE Issue1ID=@Issue2ID AND Issue2ID=@Issue1ID", parameters);
		}
	}


	/// <summary>
	/// The existence check keeps one row per shared ticket. The comment about sharing is
	/// technician-only, and the cache is set to true right away.
	/// </summary>
	public static async Task ShareTicket(int ticketId, int userId)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			cn.Execute(@"if not exists (SELECT IssueID FROM hdSharedIssues WHERE IssueID=@ticketId)
					INSERT INTO hdSharedIssues(IssueID) VALUES(@ticketId)", new { ticketId });

		await TicketComments.AddCommentToTicketAsync(ticketId, userId,
													 "Shared ticket via a readonly link",
													 forTechsOnly: true, suppressNotification: false, recipientIds: null, suppressLastUpdatedWrite: false);

		_isSharedCache.AddOrUpdate(ticketId, true, TimeSpan.FromHours(1));
	}

	public static void UnShareTicket(int ticketId)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			cn.Execute(@"DELETE FROM hdSharedIssues WHERE IssueID=@ticketId", new { ticketId });
		_isSharedCache.AddOrUpdate(ticketId, false, TimeSpan.FromHours(1));
	}

	/// <summary>
	/// On a cache miss, the database is queried and the result is cached for one hour. A missing
	/// row gives 0, which does not equal ticketId, so the result is false.
	/// </summary>
	public static bool IsTicketShared(int ticketId)
	{
		var shared = _isSharedCache.GetOrAdd(ticketId, x =>
			{
				using var cn = DBUtils.GetNewOpenConnection();
				return cn.ExecuteScalar<int>(@"SELECT IssueID FROM hdSharedIssues WHERE IssueID=@ticketId", new Params() { ["ticketId"] = ticketId }) == ticketId;
			}, TimeSpan.FromHours(1));
		return shared;
	}

	/// <summary>
	/// Hashes the ticket id joined with the instance's auto-login secret, so the value cannot be
	/// rebuilt without that secret.
	/// </summary>
	public static string GetSharingHash(int ticketId, Settings.InstanceSettings settings)
	{
		return (ticketId + settings.AutoLoginSharedSecret).PBKDF2Hash();
	}

	/// <summary>
	/// The "rating" text placed between the id and the secret makes this hash differ from the
	/// sharing hash of the same ticket.
	/// </summary>
	public static string GetRatingHash(int ticketId, int instanceId)
	{
		return (ticketId + "rating" + Settings.Get(instanceId).AutoLoginSharedSecret).PBKDF2Hash();
	}

	/// <summary>
	/// A ticket that was never resolved, or an instance with a negative limit, allows reopening.
	/// Otherwise the number of whole and partial days since ResolvedDate must be below
	/// DaysToAllowReopen. Example: a limit of 7 with a ticket resolved 3.5 days ago is allowed (7
	/// &gt; 3.5); one resolved 8 days ago is not.
	/// </summary>
	public static bool IsReopenByCustomerAllowed(DateTime? resolvedDate, Settings.InstanceSettings instanceSettings)
	{
		if (!resolvedDate.HasValue) return true; //if the ticket has never been closed before?
		if (instanceSettings.DaysToAllowReopen < 0) return true; //unlimited
		return instanceSettings.DaysToAllowReopen > (DateTimeUtils.GetCurrTime(instanceSettings) - resolvedDate.Value).TotalDays;
	}

	/// <summary>
	/// Reopens a closed ticket and returns for any other status. It sets status 2, clears
	/// ResolvedDate, increments TimesReopened and updates LastUpdated. It then logs a system
	/// comment, adjusts counters and runs rules.
	/// </summary>
	public static async Task ReOpenTicket(int ticketId, int userIdReopened, TicketBasicInfoWithBody ticket = null, bool skipReopenChecks = false, string additionalCommentText = "")
	{
		using var cn = DBUtils.GetNewOpenConnection();
		if (ticket == null)
		{
			ticket = GetTicketInfoWithBody(ticketId, cn);
			if (ticket == null)
				return;
		}
		// Only closed tickets are reopened. Calling this on an open ticket does nothing.
		if (ticket.StatusID != TicketStatus.Closed)
			return;

		var message = TicketEventDescription.GetEventDescription(TicketEvents.ReopenTicket, ticket.InstanceID) + additionalCommentText;

		//---security
		var s = Settings.Get(ticket.InstanceID);
		// Technicians are not bound by the day limit. skipReopenChecks lifts it for customers too.
		var userIsTech = UserUtils.IsTech(userIdReopened);
		//if it's a customer and the ticket has been closed for this many days already - silently exit
		if (!userIsTech && !IsReopenByCustomerAllowed(ticket.ResolvedDate, s) && !skipReopenChecks)
			return;
		//-----

		ticket.StatusID = TicketStatus.InProgress;
		ticket.LastUpdated = DateTimeUtils.GetCurrTime(ticket.InstanceID);
		if (userIsTech)
		{
			// Both branches run the same update. The customer branch also sets UpdatedByUser=1 and
			// copies that flag onto the object.
			cn.Execute("UPDATE hdIssues SET StatusID=2, ResolvedDate=NULL, TimesReopened=TimesReopened+1, LastUpdated=@LastUpdated WHERE IssueID=@ticketId", new { ticketId, ticket.LastUpdated });
		}
		else
		{
			//if a customer reopens the ticket - make sure to mark it as "updated by customer" - otherwise techs migh ignore it
			cn.Execute("UPDATE hdIssues SET StatusID=2, ResolvedDate=NULL, TimesReopened=TimesReopened+1, LastUpdated=@LastUpdated, UpdatedByUser=1 WHERE IssueID=@ticketId", new { ticketId, ticket.LastUpdated });
			ticket.UpdatedByUser = true;
		}

		//post a system comment about the reopen
		CommentBuffer.AddSystemComment(ticket, userIdReopened, message);

		//update caches
		TicketStats.ResetSessionCacheForAllSessions(ticket.InstanceID, UserStat.Unclosed);
		TicketStats.ResetSessionCacheForAllSessions(ticket.InstanceID, UserStat.AssignedToMe);

		// Only Unclosed is raised. Unanswered and NewTickets are left alone.
		TicketStats.InstanceStats(ticket.InstanceID).Increment(GlobalStat.Unclosed);


		//automation - 
		var at = AutomationTicketInfo.Create(ticket);
		// Both TicketStatusChanged and TicketReopened rules run, in the order GetRulesByInstanceId
		// returns them.
		foreach (var triggerRule in AutomationRule.GetRulesByInstanceId(ticket.InstanceID).Where(x => x.Type == TriggerType.TicketStatusChanged || x.Type == TriggerType.TicketReopened))
			await triggerRule.ProcessRuleAsync(at, userIdReopened);
	}


	/// <summary>
	/// check and close
	/// </summary>
	/// <param name="ticketId"></param>
	/// <param name="userClosed"></param>
	/// <param name="suppressNotification"></param>
	/// <param name="supressMandatoryFieldsCheck"></param>
	/// <param name="strCloseIssuePhrase"></param>
	/// <param name="closeAllLinkedTickets"></param>
	/// <param name="suppressLastUpdated"></param>
	/// <param name="t"></param>
	/// <returns>Success or not</returns>
	public static async Task<bool> CloseIssue(int ticketId, UserInfo userClosed, bool suppressNotification = false, bool supressMandatoryFieldsCheck = false, string strCloseIssuePhrase = null,
		bool closeAllLinkedTickets = false, bool suppressLastUpdated = false, TicketBasicInfoWithBody t = null)
	{
		// Returns false when the ticket is missing, a mandatory custom field is empty, or the
		// closing user lacks permission. Returns true when the ticket was already closed or has
		// been closed now. userClosed may be null, in which case the permission check is skipped
		// and the close is credited to user 0.
		Settings.InstanceSettings s;
		using (var cn = DBUtils.GetNewOpenConnection())
		{
			if (t == null)
			{
				t = GetTicketInfoWithBody(ticketId, cn);
				if (t == null)
					return false;
			}

			//already closed
			if (t.StatusID == TicketStatus.Closed)
				return true;

			// Permission: a non-null user who is not the submitter, or any user when
			// RestrictIssueClosing is on, must be an administrator, a manager, or a technician for
			// the ticket's category. For example, a customer closing their own ticket is allowed
			// unless RestrictIssueClosing is set.
			s = Settings.Get(t.InstanceID);

			//---check if all the required custom fields are filled
			if (!supressMandatoryFieldsCheck && !CustomFields.CheckMandatoryFieldsForTicket(ticketId, t.InstanceID, t.CategoryID, cn))
				return false;

			//security, check if is allowed
			if (userClosed != null && (userClosed.UserID != t.UserID || s.RestrictIssueClosing) && !userClosed.IsAdministrator && !userClosed.IsManager && !userClosed.GetAllowedTechCategories().Contains(t.CategoryID))
				return false; //no permissions

			//update caches in the session
			TicketStats.ResetSessionCacheForAllSessions(t.InstanceID, UserStat.AssignedToMe);
			// Every session's cached per-user counts for these lists are discarded so they are
			// recomputed with the ticket closed.
			TicketStats.ResetSessionCacheForAllSessions(t.InstanceID, UserStat.Unclosed);
			TicketStats.ResetSessionCacheForAllSessions(t.InstanceID, UserStat.Unassigned);
			TicketStats.ResetSessionCacheForAllSessions(t.InstanceID, UserStat.Unanswered);

			//also update (decrement) global counters
			TicketStats.InstanceStats(t.InstanceID).Decrement(GlobalStat.Unclosed);
			// Same conditions as the first stage of DeleteTicketAsync. Unanswered falls for New or
			// customer-updated tickets, and Unassigned only when nobody is assigned.
			if (t.StatusID == TicketStatus.New || t.UpdatedByUser)
				TicketStats.InstanceStats(t.InstanceID).Decrement(GlobalStat.Unanswered);
			if (t.StatusID == TicketStatus.New)
				TicketStats.InstanceStats(t.InstanceID).Decrement(GlobalStat.NewTickets);
			if (t.AssignedToUserID == null)
				TicketStats.InstanceStats(t.InstanceID).Decrement(GlobalStat.Unassigned);


			// One timestamp is used for ResolvedDate, for LastUpdated (unless suppressed) and for
			// the in-memory object.
			var currTime = DateTimeUtils.GetCurrTime(t.InstanceID);

			//post-execute sql
			var sql = "UPDATE hdIssues SET StatusID=3, ResolvedDate=@ResolvedDate " + //time will be specific to isntance timezone
					 (suppressLastUpdated ? "" : ", LastUpdated=@LastUpdated ") + " WHERE IssueID=@IssueID";
			//if ticket is unassigned - take it over
			if (t.AssignedToUserID == null && userClosed != null && userClosed.IsTech)
			{
				// A technician closing an unassigned ticket becomes its assignee in the same
				// update.
				t.AssignedToUserID = userClosed.UserID;
				// The assignment is spliced in before WHERE. The final SQL reads "UPDATE hdIssues
				// SET StatusID=3, ResolvedDate=@ResolvedDate , LastUpdated=@LastUpdated ,
				// AssignedToUserID=@AssignedToUserID WHERE IssueID=@IssueID".
				sql = sql.Replace(" WHERE", ", AssignedToUserID=@AssignedToUserID WHERE");
			}

			//mark as closed
			cn.Execute(sql, new
			{
				ResolvedDate = currTime,
				LastUpdated = currTime,
				AssignedToUserID = t.AssignedToUserID,
				IssueID = ticketId
			});
			// The object is updated to match the row, so the comment, notification and rules below
			// see it as closed.
			t.StatusID = TicketStatus.Closed;
			t.ResolvedDate = currTime;
			if (!suppressLastUpdated)
				t.LastUpdated = currTime;
		}

		// A null closing user is recorded as user 0.
		int userIdClosed = (userClosed?.UserID ?? 0);

		strCloseIssuePhrase = strCloseIssuePhrase ?? TicketEventDescription.GetEventDescription(TicketEvents.CloseTicket, t.InstanceID);

		//add a system comment about the close
		CommentBuffer.AddSystemComment(t, userIdClosed, strCloseIssuePhrase, suppressLastUpdated: suppressLastUpdated);

		//--lastly, check if we need to notify relevant parties with email about this change. Send it to everyone but the comment's author (see EmailListSender.GetRelevantParties())
		if (s.EmailNotificationsEnabled && !s.DisableCloseNotification && !suppressNotification)
			await SendNotifications.SendAsync(t, strCloseIssuePhrase, NotificationType.TicketClosed, userIdClosed, false, submitterUserInfo: userClosed);

		//---------automation-----------
		var rules = AutomationRule.GetRulesByInstanceId(t.InstanceID);
		// TicketClosed rules run before TicketStatusChanged rules, and both get the same snapshot.
		var at = AutomationTicketInfo.Create(t);
		foreach (var triggerRule in rules.Where(x => x.Type == TriggerType.TicketClosed))
			await triggerRule.ProcessRuleAsync(at, userIdClosed);
		foreach (var triggerRule in rules.Where(x => x.Type == TriggerType.TicketStatusChanged))
			await triggerRule.ProcessRuleAsync(at, userIdClosed);

		//-------integrations
		Integrations.ProcessClosedTicketIntegrations(at);

		//also if closeAllLinkedTickets==true close all linked tickets
		//no point in combining CloseIssue with selecting linked tickets (because of recursion)
		if (closeAllLinkedTickets)
		{
			//NOTE: we don't close subtickets recursively, because yeah, what's the point?
			foreach (var linkedTicket in GetLinkedTickets(ticketId))
				await CloseIssue(linkedTicket.TicketID, userClosed, true, true, strCloseIssuePhrase + " (by ##" + ticketId + ")");
			// Linked tickets and child tickets are closed with notifications and the
			// mandatory-field check suppressed. The phrase "(by ##id)" is added.
			// closeAllLinkedTickets is left false in these calls, so closing goes one level deep.
			// Tickets already closed return true without changes.
			foreach (var linkedTicket in GetSubTickets(ticketId, SubticketType.Child))
				await CloseIssue(linkedTicket.TicketID, userClosed, true, true, strCloseIssuePhrase + " (by ##" + ticketId + ")");
		}

		//push over signalr to customer in chat (if they are chatting)
		if (HelpdeskSignalrHub.IsCurrentlyInChat(ticketId))
			try
			{
				// Tells a customer who is chatting on this ticket that it closed. Any exception
				// from the push is caught and ignored.
				WebHelpers.SendAndForgetAsync(HelpdeskSignalrHub.GetTicketSubs(ticketId, false, true), "closeTicket");
			}
			catch
			{
				//meh
			}

		return true;
	}



	/// <summary>
	/// Assigns the ticket to the given user. A New ticket is moved to status 2, and StartDate is
	/// set if it was empty. The user is subscribed, a system comment is added, and other
	/// technicians may be emailed. Status rules run only when the status changed, and assignee
	/// rules only when the assignee changed.
	/// </summary>
	public static async Task TakeoverTicket(int ticketId, UserInfo user, int instanceId, TicketBasicInfoWithBody t = null)
	{
		//flags to know if anything was updated
		var statusChanged = false;
		var assigneeChanged = false;
		using (var cn = DBUtils.GetNewOpenConnection())
		{
			if (t == null)
			{
				t = GetTicketInfoWithBody(ticketId, cn);
				if (t == null)
					return;
			}
			// For a New ticket the SQL reads "UPDATE hdIssues SET StatusID = 2, AssignedToUserID =
			// @AssignedToUserID, StartDate=IsNull(StartDate,@curdate) WHERE IssueID = @IssueID".
			// For other tickets the StatusID part is left out. IsNull keeps an existing start
			// date.
			cn.Execute("UPDATE hdIssues SET " + (t.StatusID == TicketStatus.New ? "StatusID = 2," : "") + " AssignedToUserID = @AssignedToUserID, StartDate=IsNull(StartDate,@curdate)" +
				" WHERE IssueID = @IssueID", new { AssignedToUserID = user.UserID, curdate = DateTimeUtils.GetCurrTime(instanceId), IssueID = ticketId });

			if (t.StatusID == TicketStatus.New)
			{
				t.StatusID = TicketStatus.InProgress;
				statusChanged = true;
			}
			if (t.AssignedToUserID != user.UserID)
			{
				t.AssignedToUserID = user.UserID;
				assigneeChanged = true;
			}
			// Mirrors the IsNull in the SQL: the object's start date is set only when it was
			// empty.
			t.StartDate = t.StartDate ?? DateTimeUtils.GetCurrTime(instanceId);

			//subscribe taker to the ticket
			TicketSubscribers.AddSubscriber(ticketId, user.UserID, cn);
		}
		// The phrase is HTML-marked, with the user's full name in bold. The comment is credited to
		// user 0.
		var strTakeoverPhrase = "<!--html-->" + TicketEventDescription.GetEventDescription(TicketEvents.TakeTicket, t.InstanceID) + " <b>" + user.FullName + "</b>";
		CommentBuffer.AddSystemComment(t, 0, strTakeoverPhrase, suppressLastUpdated: true);

		var s = Settings.Get(instanceId);
		if (s.EmailNotificationsEnabled && s.EmailOtherTechsOnTakeover)
			await SendNotifications.SendAsync(t, strTakeoverPhrase, NotificationType.EmailOtherTechsOnTakeover, user.UserID, false, null, null, null, null, user);

		//update global caches and app caches
		if (statusChanged)
		{
			// After a New ticket moves to in-progress, these two global counters are reset rather
			// than decremented.
			TicketStats.InstanceStats(instanceId).Reset(GlobalStat.NewTickets);
			TicketStats.InstanceStats(instanceId).Reset(GlobalStat.Unanswered);
		}
		TicketStats.ResetSessionCacheForAllSessions(instanceId);

		//---------automation-----------
		var at = AutomationTicketInfo.Create(t);
		// The flags decide which rules run. Taking over a ticket you already hold that is not New
		// fires neither set of rules.
		if (statusChanged)
			//status changed
			foreach (var triggerRule in AutomationRule.GetRulesByInstanceId(instanceId).Where(x => x.Type == TriggerType.TicketStatusChanged))
				await triggerRule.ProcessRuleAsync(at, user.UserID);
		if (assigneeChanged)
			//assignee changed
			foreach (var triggerRule in AutomationRule.GetRulesByInstanceId(instanceId).Where(x => x.Type == TriggerType.TicketAssigneeChanged))
				await triggerRule.ProcessRuleAsync(at, user.UserID);
	}


	/// <summary>
	/// Changes the ticket's submitter and subscribes the new one. An unknown user or a missing
	/// ticket stops the method early. The UPDATE also requires the ticket to be in the new user's
	/// instance. If no row matches, the method returns before the subscription and the comment.
	/// </summary>
	public static void ChangeTicketSubmitter(int ticketId, int userId, TicketBasicInfoWithBody ticket = null)
	{
		var userInfo = UserUtils.GetUserInfoById(userId);
		if (userInfo == null)
			return;
		var newSubmitterName = userInfo.FullName;

		if (ticket == null)
		{
			ticket = GetTicketInfoWithBody(ticketId);
			if (ticket == null)
				return;
		}

		using (var cn = DBUtils.GetNewOpenConnection())
		{
			// Execute returns the number of rows changed. 0 means the ticket is not in the new
			// user's instance, or does not exist.
			if (cn.Execute("UPDATE hdIssues SET UserID=@userId WHERE IssueID=@ticketId AND InstanceID=@InstanceID", new { userId, ticketId, userInfo.InstanceID }) == 0)
				return;
			//subscribe new submitter
			TicketSubscribers.AddSubscriber(ticketId, userId, cn, true, userInfo);
		}
		ticket.UserID = userId;

		//log this event
		var currUserName = UserUtils.CurrentUserInfo?.FullName ?? "";
		// The comment text starts with the current user's name, and the comment itself is credited
		// to user 0.
		string final = currUserName + ": " + LangStringsUtils.Get(LangStrings.ResourceManager, "SubmitterChanged", userInfo.InstanceID) + " " + newSubmitterName;
		CommentBuffer.AddSystemComment(ticket, 0, final);
	}


	/// <summary>
	/// Builds "&lt;app url&gt;Ticket/&lt;id&gt;". For example, ticket 15 gives "&lt;app
	/// url&gt;Ticket/15". With both auto-login values given, it returns the auto-login URL with
	/// that address escaped and added as "&amp;ReturnUrl=". A missing app URL gives an empty
	/// string.
	/// </summary>
	public static string GetIssueUrl(int issueID, int instanceId, string autoLoginUserName = null, string autoLoginUserEmail = null)
	{
		string url = VariousUtils.GetApplicationURL(instanceId);

		if (url == null)
			return "";

		var bld = new StringBuilder(url);

		bld.Append("Ticket/");
		bld.Append(issueID);

		//---add auto-login
		if (autoLoginUserName != null && autoLoginUserEmail != null)
		{
			var returnUrl = Uri.EscapeDataString(bld.ToString());
			return VariousUtils.GetAutoLoginUrl(url, autoLoginUserName, autoLoginUserEmail, instanceId) + "&ReturnUrl=" + returnUrl;
		}

		return bld.ToString();
	}

	/// <summary>
	/// Keeps a comma-separated list of recently viewed ticket ids in a one-month cookie, newest
	/// first. Example: the cookie holds "5,3,9" and ticket 3 is viewed. Prepending gives "3,5,3,9",
	/// and Distinct drops the later 3, leaving "3,5,9".
	/// </summary>
	public static void UpdateViewHistory(int issueId, HttpContext context)
	{
		var viewHist = Uri.UnescapeDataString(context.Request.Cookies["RecentTickets"] ?? "");
		viewHist = issueId + "," + viewHist; //add to front
		viewHist = string.Join(",", viewHist.Split(',', StringSplitOptions.RemoveEmptyEntries).Distinct()); //remove dupes
		// Over 120 characters, everything from the last comma on is cut, so one entry, the oldest,
		// is dropped per call.
		if (viewHist.Length > 120)
			viewHist = viewHist.Substring(0, viewHist.LastIndexOf(',')); //make sure it's not too long - create array from string
		context.Response.Cookies.Append("RecentTickets", Uri.EscapeDataString(viewHist), new CookieOptions { Expires = DateTime.UtcNow.AddMonths(1) });
	}

	/// <summary>
	/// Row type returned by GetLinkedTickets and GetSubTickets, combining ticket columns with the
	/// submitter's user columns. SubticketType is filled only by the sub-ticket queries;
	/// GetLinkedTickets leaves it at its default, Child.
	/// </summary>
	public class LinkedTicketDto
	{
		public int TicketID { get; set; }
		public string Subject { get; set; }
		public int StatusID { get; set; }
		public bool UpdatedByUser { get; set; }
		public bool UpdatedByPerformer { get; set; }
		public int? CompanyID { get; set; }
		public int UserID { get; set; }
		public string Username { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public DateTime IssueDate { get; set; }
		public SubticketType SubticketType { get; set; }
	}

	/// <summary>
	/// Returns a list of the tickets linked to the selected ticket
	/// </summary>
	public static List<LinkedTicketDto> GetLinkedTickets(int ticketId)
	{
		// A link can be stored with the ticket in either column, so both directions are combined
		// with UNION ALL to get the other ticket's id. Self-links and deleted tickets (status -1)
		// are excluded.
		using (var cn = DBUtils.GetNewOpenConnection())
			return cn.Query<LinkedTicketDto>(@"SELECT hdIssues.IssueID as TicketID, hdIssues.Subject, hdIssues.StatusID, hdIssues.UpdatedByUser, hdIssues.UpdatedByPerformer, hdUsers.CompanyID, hdUsers.UserID, hdUsers.Username, hdUsers.FirstName, hdUsers.LastName, hdIssues.IssueDate
				FROM hdIssues WITH(NOLOCK)
				JOIN hdUsers on hdIssues.UserID = hdUsers.UserID
				JOIN (SELECT Issue1ID from hdLinkedIssues WHERE Issue2ID=@IssueID and Issue1ID<>@IssueID
					UNION ALL SELECT Issue2ID from hdLinkedIssues WHERE Issue1ID=@IssueID and Issue2ID<>@IssueID)
				l on l.Issue1ID = hdIssues.IssueID
				WHERE StatusID>-1", new { IssueID = ticketId }).ToList();
	}

	/// <summary>
	/// The numeric values (Child 0, Parent 1) are written into the SQL of GetSubTickets, so their
	/// order matters.
	/// </summary>
	public enum SubticketType
	{
		Child,
		Parent
	}

	/// <summary>
	/// type==ChildTickets || type==ParentTickets
	/// </summary>
	public static List<LinkedTicketDto> GetSubTickets(int ticketId, SubticketType type)
	{
		// For Child, rows are joined on ChildID and filtered by ParentID, which returns this
		// ticket's children. For Parent, the columns swap, which returns its parents. The type is
		// also selected as a constant column, so each row carries it. Unlike GetLinkedTickets,
		// deleted tickets are not filtered out.
		using (var cn = DBUtils.GetNewOpenConnection())
			return cn.Query<LinkedTicketDto>(
				$@"SELECT hdIssues.IssueID as TicketID, hdIssues.Subject, hdIssues.StatusID, hdIssues.UpdatedByUser, hdIssues.UpdatedByPerformer, hdUsers.CompanyID, hdUsers.UserID, hdUsers.Username, hdUsers.FirstName, hdUsers.LastName, hdIssues.IssueDate, {(int)type} AS SubticketType
					FROM hdIssues WITH(NOLOCK)
					JOIN hdUsers on hdIssues.UserID = hdUsers.UserID
					JOIN hdSubIssues ON hdSubIssues.{((int)type == 0 ? "ChildID" : "ParentID")} = hdIssues.IssueID
					WHERE hdSubIssues.{((int)type == 0 ? "ParentID" : "ChildID")} = @ticketId",
				new { ticketId }).ToList();
	}

	/// <summary>
	/// Returns the parents, then the current ticket marked as Parent, then the children. The list
	/// is empty when the ticket has neither parents nor children. The current ticket's entry is
	/// built from the page model, not from the database.
	/// </summary>
	public static List<LinkedTicketDto> GetSubTicketsTree(TicketDetailsModel currentTicket)
	{
		var parents = GetSubTickets(currentTicket.TicketID, SubticketType.Parent);
		var children = GetSubTickets(currentTicket.TicketID, SubticketType.Child);

		if (parents.Count > 0 || children.Count > 0)
		{
			var virtTic = new LinkedTicketDto()
			{
				TicketID = currentTicket.TicketID,
				Subject = currentTicket.Subject,
				StatusID = currentTicket.StatusID,
				UpdatedByUser = currentTicket.UpdatedByUser,
				UpdatedByPerformer = currentTicket.UpdatedByPerformer,
				CompanyID = currentTicket.SubmitterUserInfo.CompanyId,
				UserID = currentTicket.UserID,
				Username = currentTicket.SubmitterUserInfo.Username,
				FirstName = currentTicket.SubmitterUserInfo.FirstName,
				LastName = currentTicket.SubmitterUserInfo.LastName,
				IssueDate = currentTicket.IssueDate,
				SubticketType = SubticketType.Parent
			};
			parents.Add(virtTic);
			parents.AddRange(children);
			return parents;
		}
		else
		{
			return new List<LinkedTicketDto>();
		}
	}


	/// <summary>
	/// Loads the tickets listed in the RecentTickets cookie for the current instance, in cookie
	/// order. It returns an empty sequence when the cookie is missing or has no entries.
	/// </summary>
	public static IEnumerable<TicketBasicInfo> GetRecentlyViewTickets(this Controllers.BaseController controller)
	{
		var cookie = controller.Request.Cookies["RecentTickets"];
		if (cookie == null)
			return Enumerable.Empty<TicketBasicInfo>();
		var arr = Uri.UnescapeDataString(cookie).Split(',', StringSplitOptions.RemoveEmptyEntries);
		if (arr.Length == 0)
			return Enumerable.Empty<TicketBasicInfo>();

		var ticketArraySql = new StringBuilder(@"SELECT hdIssues.IssueID AS TicketID, hdIssues.Subject, hdIssues.StatusID, hdIssues.UpdatedByUser, hdIssues.UpdatedByPerformer, hdIssues.UserID
					FROM hdIssues WITH(NOLOCK)
					INNER JOIN ( ");
		int row = 0;
		var dynParams = new DynamicParameters();
		foreach (var ticketID in arr)
		{
			row++;
			if (row != 1)
				ticketArraySql.Append("union all ");
			// Each id becomes one parameterised row with its position. Two ids build "select
			// @ticketId1 as id, 1 as num union all select @ticketId2 as id, 2 as num". ORDER BY
			// num then keeps the cookie's order.
			ticketArraySql.Append($"select @ticketId{row} as id, {row} as num\n");
			dynParams.Add("@ticketId" + row, ticketID.IntParseFast());
		}
		ticketArraySql.Append(" ) ids on hdIssues.IssueID = ids.id\r\n" + // table values constructor was a bit dangerous, so changed it to union all
					"WHERE hdIssues.InstanceID = @InstanceID \r\n" +
				 "ORDER BY ids.num");
		// Ids from the cookie that belong to another instance drop out through this filter.
		dynParams.Add("@InstanceID", controller.CurrentInstanceID);

		using var cn = DBUtils.GetNewOpenConnection();
		return cn.Query<TicketBasicInfo>(ticketArraySql.ToString(), dynParams);
	}


	/// <summary>
	/// Returns null when no ticket has this id.
	/// </summary>
	internal static int? GetInstanceIdByTicketId(int issueId)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			return cn.ExecuteScalar<int?>("SELECT InstanceID FROM hdIssues WHERE IssueID=@issueId", new { issueId });
	}

	/// <summary>
	/// ExecuteScalar&lt;int&gt; gives 0 when the ticket does not exist.
	/// </summary>
	public static int GetCategoryId(int ticketId)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			return cn.ExecuteScalar<int>("SELECT CategoryID FROM hdIssues WHERE IssueID=@ticketId", new { ticketId });
	}


	/// <summary>
	/// Sets or clears the due date and LastUpdated, and removes the ticket from
	/// OverdueAutomationLog. It may record an overdue hit in OverdueLog, then logs a system comment
	/// and runs DueDateChanged rules. Dates after the year 2078 are replaced with 1 January 2078.
	/// </summary>
	public static async Task ChangeTicketDueDate(int issueId, int userId, DateTime? dueDate, int instanceId, TicketBasicInfoWithBody ticket = null)
	{
		//protect against 999 year formatting exception
		if (dueDate.HasValue && dueDate.Value.Year > 2078)
			dueDate = new DateTime(2078, 1, 1);

		if (ticket == null)
			ticket = GetTicketInfoWithBody(issueId);
		if (ticket == null)
			return;

		using (var cn = DBUtils.GetNewOpenConnection())
		{
			// LastUpdated uses instance time, like the other writes in this class.
			cn.Execute("UPDATE hdIssues SET DueDate=@DueDate, LastUpdated=@LastUpdated WHERE IssueID=@issueId", new { DueDate = dueDate, issueId = issueId, LastUpdated = DateTimeUtils.GetCurrTime(instanceId) });

			//remove from Overdue log - No longer overdue
			cn.Execute("DELETE FROM OverdueAutomationLog WHERE IssueID=@IssueID", new { IssueID = issueId });

			//-----Overdue Check-----
			if (ticket.DueDate != null && ticket.StatusID != TicketStatus.Closed && ticket.DueDate < DateTimeUtils.GetCurrTime(instanceId))
			{
				//Ticket is already overdue, the overdue automation is probably enabled, so update overdue logs to overdue again,
				//otherwise it would not effect the automation anyways.
				if (cn.Execute("UPDATE OverdueLog SET TimesOverDue=TimesOverDue+1 WHERE IssueID=@issueId", new { issueId = issueId }) == 0)
				{
					//Ticket Overdue not found in log, add to overdue log with 1 increment
					cn.Execute("INSERT INTO OverdueLog (IssueID, TimesOverDue) VALUES (@issueId, 1)", new { issueId = issueId });
				}
			}
			//-----------------------
		}

		// ticket.DueDate is overwritten only after the overdue check, so that check reads the
		// value the object held when it was passed in or loaded. When the ticket is overdue,
		// OverdueLog is incremented, or a row with 1 is inserted when the UPDATE changed no rows.
		ticket.DueDate = dueDate;

		// A null date uses the RemoveDueDateMsg text. Otherwise the date is shown with the "g"
		// format, which is the current culture's short date and short time.
		string changeDueDateMsg = dueDate is null ? LangStrings.RemoveDueDateMsg : $"{LangStringsUtils.Get(LangStrings.ResourceManager, "ChangeDueDateMsg", ticket.InstanceID)}: {dueDate.Value:g}";
		CommentBuffer.AddSystemComment(ticket, userId, changeDueDateMsg, suppressLastUpdated: true);

		var rules = AutomationRule.GetRulesByInstanceId(instanceId).Where(x => x.Type == TriggerType.DueDateChanged);
		if (rules.Any())
		{
			var ticketInfo = AutomationTicketInfo.Create(ticket);
			foreach (var rule in rules)
				await rule.ProcessRuleAsync(ticketInfo, userId);
		}
	}

	/// <summary>
	/// Sets ResolvedDate directly, with no status change, and logs it as a system comment from the
	/// current user.
	/// </summary>
	public static void ChangeTicketCloseDate(int issueId, DateTime? resolvedDate)
	{
		int instanceId;
		TicketBasicInfoWithBody t;
		using (var cn = DBUtils.GetNewOpenConnection())
		{
			// Single throws when no ticket has this id, so a missing ticket ends the method with
			// an exception before any update.
			instanceId = cn.Query<int>("SELECT InstanceID FROM hdIssues WHERE IssueID=@issueId", new { issueId = issueId }).Single();
			// OUTPUT inserted.* returns the row after the update, mapped onto the object the
			// system comment needs, so no second read is done.
			t = cn.Query<TicketBasicInfoWithBody>("UPDATE hdIssues SET ResolvedDate=@ResolvedDate OUTPUT inserted.IssueID as TicketID, inserted.* WHERE IssueID=@issueId", new { issueId, ResolvedDate = resolvedDate }).FirstOrDefault();
		}
		CommentBuffer.AddSystemComment(t, UserUtils.CurrentUserID, $"{LangStringsUtils.Get(LangStrings.ResourceManager, "CloseDate", instanceId)} 🠚 {resolvedDate}");
	}


	/// <summary>
	/// Overwrites the creation date and logs the new value as a system comment from the current
	/// user, using the same OUTPUT pattern as ChangeTicketCloseDate.
	/// </summary>
	public static void ChangeTicketDate(int issueId, DateTime date)
	{
		int instanceId;
		TicketBasicInfoWithBody t;
		using (var cn = DBUtils.GetNewOpenConnection())
		{
			instanceId = cn.Query<int>("SELECT InstanceID FROM hdIssues WHERE IssueID=@issueId", new { issueId = issueId }).Single();
			t = cn.Query<TicketBasicInfoWithBody>("UPDATE hdIssues SET IssueDate=@date OUTPUT inserted.IssueID as TicketID, inserted.* WHERE IssueID=@issueId", new { issueId, date }).FirstOrDefault();
		}
		CommentBuffer.AddSystemComment(t, UserUtils.CurrentUserID, $"{LangStringsUtils.Get(LangStrings.ResourceManager, "Creation_date", instanceId)} 🠚 {date}");
	}


	//called on new instance creation
	public static async Task<bool> CreateWelcomeTicketsAsync(int instanceId)
	{
		//---first - create a fake test "technician" account
		if (UserUtils.GetUserIDByUsername("Jitbit Test User", instanceId) != 0)
			return false;//default already created for this instance

		// Seeds a new instance with a test user, sample KB articles, hint tickets, comment
		// templates and two sample ideas. It returns false without doing anything if the test user
		// already exists, so running it twice does not duplicate the samples.
		int testUserId = UserUtils.AddNewUser("Jitbit Test User", "", "", "", "", "", "", "", instanceId, isAdministrator: false);
		UserUtils.UpdateUser(testUserId, null, null, null, null, null, null, null, null, false, 0, 0);

		//also assign them to the first available category
		var categories = TicketCategories.GetCategories(instanceId);
		TicketCategory cat = categories.FirstOrDefault(c => c.Name == "General Issues");
		// Uses the category named "General Issues" if there is one, otherwise the first category.
		// First throws when the instance has no categories.
		int categoryid = cat != null ? cat.CategoryID : categories.First().CategoryID; //if there's no general issues, assign to some random cat

		//---disable email notifications for this insatnce to avoid sending silly notifications, enable them back afterwards
		var tmp = Settings.Get(instanceId).EmailNotificationsEnabled;
		// Notifications are turned off on the instance's settings object while the samples are
		// created. The saved value is put back after the KB cache step below.
		Settings.Get(instanceId).EmailNotificationsEnabled = false;

		//add sample KB articles for them
		var sampleArticleId = await KBUtils.CreateKBArticleAsync(instanceId, testUserId, categoryid, "Welcome to your Knowledge Base",
		"This is a sample Knowledge Base article, just to give you a clue what it looks like.<br>\r\n"
			   + "<br>\r\n"
			   + "If you write more articles like these your users will be able to help themselves. Jitbit also " +
		"tries to suggest relevant KB articles to customer before they even submit a ticket.<br>\r\n"
			   + "<br>\r\n"
			   + "<b>Subtitle</b><br>\r\n"
			   + "<br>\r\n"
			   + "Here you can explain the knowledge base article in detail. If applicable, explain how the problem can be worked around."
		);
		var techsArticleId = await KBUtils.CreateKBArticleAsync(instanceId, testUserId, categoryid, "How to invite team members",
		"You can't do everything alone - you need your team. Inviting other technicians and admins is really easy:<br>\r\n"
						+ "<br>\r\n"
						+ "1. Go to Administration - Users - click Add User button in the top left corner.<br>\r\n"
						+ "2. Fill out the details. Email, username and password are the only required fields. There is a helpful password generator as well. Make sure you leave \"Send welcome email\" checked. Click \"Create and continue\".<br>\r\n"
						+ "3.On the next screen, scroll down to the \"Roles\" section. Choose \"Technician\" or \"Administrator\" and click \"Save\".<br>\r\n"
						+ "<br>\r\n"
						+ "The invited user will receive a welcome email with their login and password.That's it!<br>\r\n"
						+ "<br>\r\n"
						+ "<span style='color:#999999'>This article is for demonstration purposes only. You can delete it if you want.</span>");

		var designArticleId = await KBUtils.CreateKBArticleAsync(instanceId, testUserId, categoryid, "Customize colors and appearance",
		"We want you to be able to make your Jitbit Helpdesk look like it's a part of your site. You can change most of the colors, upload your logo and go even deeper with custom JavaScript and CSS code. Here is how to do that:<br>\r\n"
					 + "<br>\r\n"
					 + "1. All these settings are located on the top of the General Settings page in the admin panel.<br>\r\n"
					 + "2. You can change all the header area color and see the changes reflected live. Use your company color to make Jitbit look like it's your app.<br>\r\n"
					 + "3. Upload your logo and favicon.<br>\r\n"
					 + "4. If you have the relevant skills you can add some custom JavaScript and CSS code. Do that at your own risk since it can break some feature if you are not careful.<br>\r\n"
					 + "<br>\r\n"
					 + "<span style='color:#999999'>This article is for demonstration purposes only. You can delete it if you want.</span>");

		var widgetArticleId = await KBUtils.CreateKBArticleAsync(instanceId, testUserId, categoryid, "How to install the support widget",
							"Jitbit Helpdesk comes with two widgets you can add to your web site. Widgets are a great way of making it easier for your visitors to contact you from any page on your site.<br>\r\n"
							  + "<br>\r\n"
							  + "You can find both widgets by going to the admin panel – <b>Support Widget</b>. We have two options for you there:<br>\r\n"
							  + "<br>\r\n"
							  + "<b>Lightweight widget</b><br>\r\n"
							  + "This widget is a popup that is located at the bottom of the browser window. If you click on the tab that says \"Contact us\", the widget will slide up. You have a number of options you can customize: the tab text (that says \"Contact us\" by default), widget position and colors to better match your web site.<br>\r\n"
							  + "<br>\r\n"
							  + "The lightweight widget also comes with live chat functionality built-in. \r\n"
							  + "<br><br>\r\n"
							  + "The only downside to the lightweight widget is that it doesn't support custom fields. So if you use them please consider the second widget.<br>\r\n"
							  + "<br>\r\n"
							  + "<b>Support form link</b><br>\r\n"
							  + "This widget can be bound to any link on your web site.When a visitor clicks on that link a fully featured new ticket form shows up in a popup. Essentially this is just the Jitbit new ticket form in a popup window.<br>\r\n"
							  + "<br>\r\n"
							  + "<b>Installation</b><br>\r\n"
							  + "Both widgets require you to add some HTML and JS code to your website.You can find the specific code in the admin panel.<br>\r\n"
							  + "<br>\r\n"
							  + "The Javascript code we provide is harmless for your site. It won't crash the rest of your code because it is isolated, and it won't affect your performance and load times because it loads asynchronously.<br>\r\n"
							  + "<br>\r\n"
							  + "<span style='color:#999999'>This article is for demonstration purposes only. You can delete it if you want.</span>");

		var rulesArticleId = await KBUtils.CreateKBArticleAsync(instanceId, testUserId, categoryid, "Introduction to Automation Rules",
							 "The \"Automation Rules\" module performs automatic actions triggered by certain conditions.<br>\r\n"
							   + "<br>\r\n"
							   + "<b>For example</b>:<br>\r\n" +
							   "<ul> <li> When a support ticket hasn't been updated for 4 hours - alert administrators and send an apology to the customer</li>"
												 + "<li>When a ticket is created and the subject line contains \"billing\" - move the ticket to \"billing\" category and assign it to John.</li>" +
							   "<li>When a ticket is closed - send an additional email to the customer</li></ul>\r\n"
							   + "Basically, all automation rules have a formula: <b> When ABC happens - and XYZ conditions are met - do SOMETHING.</b>\r\n" +
							   " <b> To create a new automation rule:</b>\r\n\t\t" +
								"<ol>\r\n\t\t" +
								"<li> navigate to \"Administrator - Automation rules - Create\"</li>" +
								" <li> add a \"trigger\" (e.g. \"ticket is being created\")</li>" +
								" <li> (optional) add one or more \"conditions\" (e.g. \"ticket category is XXX\")</li>" +
								" <li> add an \"action\" (e.g. \"close the ticket\")</li>" +
								" <li> hit \"save\"</li>\r\n\t\t" +
								"</ol>\r\n" +
							   "<br>\r\n\t\t" +
								"<span style='color:#999999'>This article is for demonstration purposes only. You can delete it if you want.</span>");


		//ticket 1 - automation
		var subj = "[Hint #5] Check out Automation Rules";
		var newTicketMsg = "You can trust our Automation Rules module to do the most boring parts of your work. " +
		"Automation Rules are smart filters that let you perform various actions automatically, depending on different conditions. For example: " +
		"\"When a ticket has not been updated for 5 hours - send an escalation alert to X\". This powerful tool will save hours for your team.<br>\r\n"
					   + "<br>\r\n"
					   + "This is one of the most used and loved features by our current customers. Check out <a href='../Admin/Rules'>Automation Rules</a> in the admin panel. We think you'll love it.<br>\r\n"
					   + "<br>\r\n"
					   + "<i>P.S. This ticket is just a part of our welcome-process to get you familiar with the app. Simply close or delete it after reading.</i>";
		// Hint tickets are created from the highest number down. Their ids are kept so each can be
		// paired with its KB article later.
		var ruleTicketID = await AddNewTicketAsync(testUserId, categoryid, subj, newTicketMsg, 0, instanceId, skipGettingKBSuggestions: true);

		//ticket "widget hint"
		subj = "[Hint #4] Install the support widget with live chat on your website";
		newTicketMsg = "Jitbit Helpdesk features a lightweight widget that you can install on your web site. Make it easy for your visitors to contact you at any point. <br>\r\n" +
		 "<br>\r\n" +
		 "This widget allows your users to submit support tickets and, also, provides live chat features for realtime communication.\r\n<br>\r\n" +
		 "The widget is customizable – you can change the colors so it fits right in on your site:<br>\r\n" +
		 "<br>\r\n" +
		 "<img src='https://www.jitbit.example/images/screenshots/widgetfollowup.png'/><br>\r\n" +
		 "<br>\r\n" +
		 "Check out <a href='../Admin/Widget'>Support Widget</a> in the admin panel.<br>\r\n" +
		 "<br>\r\n" +
		 "<i>P.S. This ticket is just a part of our welcome-process to get you familiar with the app. Simply close or delete it after reading.</i>";
		var widgetTicketId = await AddNewTicketAsync(testUserId, categoryid, subj, newTicketMsg, 0, instanceId, skipGettingKBSuggestions: true);

		//--ticket 2 - "design hint"
		subj = "[Hint #3] Customize your helpdesk looks";
		newTicketMsg = "The default Jitbit design looks great, but why not change it so it looks more like a part of your website? You can change the colors and upload your logo in seconds. Give it a try at the top of the <a href='../Admin/GeneralSettings'>General Settings</a> page in the admin panel.<br>\r\n" +
					  "<br>\r\n" +
							 "If you have any developers at hand you can go even further and make use of the \"Custom CSS\" and \"Custom JS\" settings.<br>\r\n" +
					  "<br>\r\n" +
					  "<i>P.S. This ticket is just a part of our welcome-process to get you familiar with the app. Simply close or delete it after reading.</i>";
		var designTicketId = await AddNewTicketAsync(testUserId, categoryid, subj, newTicketMsg, 0, instanceId, skipGettingKBSuggestions: true);

		//--ticket 3 - "invite hint"
		subj = "[Hint #2] Invite your team";
		newTicketMsg = "We've designed Jitbit for teams, and it really shines when you start working together. Why not invite them now to try the app?<br>\r\n" +
					   "<br>\r\n" +
					   "Just go to the admin panel – <a href='../Admin/Users'>Users</a> and click the <b>Add User</b> button. Then create a user and choose \"technician\" or \"administrator\" role on the next screen. They will get an invite email with the URL, login and a password.<br>\r\n" +
					   "<br>\r\n" +
					   "We hope you will enjoy working in our app with your team.<br>\r\n" +
					   "<br>\r\n" +
					   "<i>P.S. This ticket is just a part of our welcome-process to get you familiar with the app. Simply close or delete it after reading.</i>";



		var techTicketId = await AddNewTicketAsync(testUserId, categoryid, subj, newTicketMsg, 0, instanceId, skipGettingKBSuggestions: true);


		//ticket 3 - hints, only in the multitenant app
		if (Jitbit.Utils.Instance.IsMultiInstanceApp)
		{
			subj = "[Hint #1] Connect your mailbox";
			newTicketMsg = "First things first. You need to connect the email address where your customers send their questions to Jitbit.<br>\r\n"
							 + "<br>\r\n"
							 + "The easiest way to do that is to set up email forwarding to <b>support@{0}.jitbit.example</b>. This is a built-in mailbox we created for you. After you're done, every email sent to your support address will instantly create a new ticket in Jitbit Helpdesk or added as a reply to an existing ticket.<br>\r\n"
							 + "<br>\r\n"
							 + "You can try it yourself: send an email to your support address or to <b><a href='mailto:support@{0}.jitbit.example'>support@{0}.jitbit.example</a></b> and go back to the main ticket list. Your new ticket should be there at the top.<br>\r\n"
							 + "<br>\r\n"
							 + "If you want to connect your IMAP, Exchange or Microsoft 365 mailboxes directly to Jitbit you can do so on <a href='../Admin/EmailServers'>Email Settings</a> page.\r\n" +
					  "<br>\r\n" +
					  "<br>\r\n" +
					  "<i>P.S. This ticket is just a part of our welcome-process to get you familiar with the app. Simply close or delete it after reading.</i>";

			string instanceName = Jitbit.Utils.Instance.GetInstanceName(instanceId);
			await AddNewTicketAsync(testUserId, categoryid, subj, newTicketMsg.Replace("{0}", instanceName), 0, instanceId, skipGettingKBSuggestions: true);
		}

		//ticket 4 - test ticket
		subj = WelcomeTicketSubj;
		newTicketMsg = "First off, welcome and thanks for trying our Help Desk. We hope you're gonna like it.<br>\r\n" +
					   "<br>\r\n" +
					   "This is a test ticket, feel free to play around with it. Try adding a reply below, changing the ticket status using the blue button above (\"takeover\", \"close\") and changing other info using the sidebar on the right &rarr;<br>\r\n" +
					   "<br>\r\n" +
					   "When done, take a look at the other tickets we've created for you - these are some suggestions on what to do next to get the most out of your trial with Jitbit.<br>";

		if (instanceId != 0)
			newTicketMsg += string.Format(
				"<br>\nAlso, please note that we've created an email address for you - <b><a href='mailto:support@{0}.jitbit.example'>support@{0}.jitbit.example</a></b>. " +
				"All emails sent to this address will be converted to tickets or replies to existing tickets. You can add more mailboxes in the admin panel.",
				Jitbit.Utils.Instance.GetInstanceName(instanceId));

		newTicketMsg += "<br>\n<br>\nIf you have any questions, feel free to contact us at <a href='mailto:support@fenbenex.example'>support@fenbenex.example</a>. Thanks and enjoy your helpdesk.";

		// The 100 ms pause makes the welcome ticket's creation time later than the hint tickets'.
		await Task.Delay(100); //to make sure they'll be listed in correct order

		var firstTicketId = await AddNewTicketAsync(testUserId, categoryid, subj, newTicketMsg, 0, instanceId, skipGettingKBSuggestions: true);

		//update the related articles cache
		try
		{
			// Each ticket is paired with its matching sample article in the suggestions cache. A
			// failure here is reported and does not stop the rest of the setup.
			using var cn = DBUtils.GetNewOpenConnection();
			KBUtils.SaveSimilarArticleForTicketToCache(firstTicketId, sampleArticleId, cn);
			KBUtils.SaveSimilarArticleForTicketToCache(techTicketId, techsArticleId, cn);
			KBUtils.SaveSimilarArticleForTicketToCache(designTicketId, designArticleId, cn);
			KBUtils.SaveSimilarArticleForTicketToCache(ruleTicketID, rulesArticleId, cn);
			KBUtils.SaveSimilarArticleForTicketToCache(widgetTicketId, widgetArticleId, cn);
		}
		catch (Exception exx)
		{
			ExceptionHandler.SendErrorReport(exx);
		}


		// Restores the notification setting saved before the samples were created.
		Settings.Get(instanceId).EmailNotificationsEnabled = tmp;


		//save some default comment templates
		TicketComments.SaveCommentTemplate("Hope that helped", "Hope that helped, please let us know if you have any further questions.", instanceId);
		TicketComments.SaveCommentTemplate("Looking into this", "Thanks for reporting. We are looking into this and will get back to you ASAP.", instanceId);

		//--create a default feature suggestion for them
		var firstIdeaId = await Ideas.AddIdea(instanceId, "Example feature request", "I suggest you add a feature XXX so we can YYY (test suggesiton feel free to delete).", testUserId);
		// The two calls use different third arguments, giving the first idea two upvotes.
		Ideas.Upvote(firstIdeaId, 0, "123"); //two upvotes for the first one
		Ideas.Upvote(firstIdeaId, 0, "124");
		var secondIdeaId = await Ideas.AddIdea(instanceId, "Add a version that runs on Windows Phone", "We need a Windows phone app! (test suggesiton feel free to delete).", testUserId);

		//--finally, just in case
		//also set the user agreement and disable pop-ups for such user (otherwise they redirect to instance Settings)
		UserUtils.UpdateUser(testUserId, null, null, null, null, null, null, null, null, false, 0, 0, true);

		// true means the sample content was created on this call.
		return true;
	}

	/// <summary>
	/// Clears both the customer-update and tech-view flags. OUTPUT returns the updated row for the
	/// comment. A system comment is added only when a user id is given.
	/// </summary>
	public static void RemoveBadges(int ticketId, int userId = 0)
	{
		using var cn = DBUtils.GetNewOpenConnection();
		var t = cn.Query<TicketBasicInfoWithBody>("UPDATE hdIssues SET UpdatedByUser=0, UpdatedForTechView = 0 OUTPUT inserted.IssueID as TicketID, inserted.* WHERE IssueID = @ticketId",
			new { ticketId }).FirstOrDefault();
		if (userId != 0)
			CommentBuffer.AddSystemComment(t, userId, $"{LangStrings.Deleted} '{LangStrings.UpdByCust}' {LangStrings.And___or.ToLower()} '{LangStrings.UpdForTech}'", suppressLastUpdated: true);
	}
	public static void SetUpdatedByCustomerBadge(int ticketId)
	{
		using var cn = DBUtils.GetNewOpenConnection();
		cn.Execute("UPDATE hdIssues SET UpdatedByUser=1, UpdatedByPerformer=0 WHERE IssueID = @ticketId", new { ticketId });
	}
	public static void SetUpdatedByTechBadge(int ticketId)
	{
		// RemoveBadges runs first, so the tech-view flag is also cleared before the performer flag
		// is set.
		RemoveBadges(ticketId);
		using var cn = DBUtils.GetNewOpenConnection();
		cn.Execute("UPDATE hdIssues SET UpdatedByPerformer=1, UpdatedByUser=0 WHERE IssueID = @ticketId", new { ticketId });
	}
	public static void SetUpdatedForTechsViewBadge(int ticketId)
	{
		// RemoveBadges clears UpdatedByUser as well, so after this call only UpdatedForTechView is
		// set.
		RemoveBadges(ticketId);
		using var cn = DBUtils.GetNewOpenConnection();
		cn.Execute("UPDATE hdIssues SET UpdatedForTechView=1 WHERE IssueID = @ticketId", new { ticketId });
	}

	/// <summary>
	/// Soft-deletes the ticket without an audit entry, disables the submitter's account and writes
	/// one audit entry. It returns false when the ticket is missing, or when the acting user is the
	/// submitter, so nobody disables their own account this way.
	/// </summary>
	public static async Task<bool> MarkAsSpamAsync(int ticketId, int currentUserId = 0)
	{
		var ticket = GetTicketBasicInfo(ticketId);
		if (ticket == null)
			return false;

		var submitterId = ticket.UserID;
		if (currentUserId != 0 && submitterId == currentUserId)
			return false; //we can't delete our own account. This would mean spammer had created a ticket for themselves! No way!

		//1) Delete current ticket - as a spam
		await DeleteTicketAsync(ticketId, true).ConfigureAwait(false);

		//2) Disable spammer's account silently
		var name = UserUtils.GetUserNameById(submitterId);
		UserUtils.Disable(submitterId, ticket.InstanceID);

		//logging
		AuditLog.Log($"marked ticket ##{ticketId} by {name} as spam", ticket.InstanceID, currentUserId);

		return true;
	}

	/// <summary>
	/// Links the two tickets, adds a comment on the duplicate pointing to the primary, then closes
	/// the duplicate with notifications and the mandatory-field check suppressed. The ticket loaded
	/// here is passed to CloseIssue so it is not read again.
	/// </summary>
	public static async Task CloseDuplicate(int primaryId, int duplicateId, UserInfo user)
	{
		LinkTickets(primaryId, duplicateId); //link them up so they know they are dupes

		//add a system comment their solution is here
		var dupTicket = GetTicketInfoWithBody(duplicateId, null);
		CommentBuffer.AddSystemComment(dupTicket, user.UserID, "This ticket was closed as a duplicate of ##" + primaryId);

		await CloseIssue(duplicateId, user, true, true, null, false, false, dupTicket);//execute some code - notify on mail etc
	}

	/// <summary>
	/// Builds an iCalendar document with one event per ticket that has a due date, with lines
	/// separated by "\n". Empty input returns an empty byte array. DTSTART is the due date
	/// converted to UTC from the time zone of the first ticket's instance, and that zone is used
	/// for every ticket.
	/// </summary>
	public static byte[] ExportToICal(IEnumerable<TicketBasicInfo> tickets)
	{
		if (!tickets.Any())
			return Array.Empty<byte>();
		var calendar = new StringBuilder();
		calendar.Append("BEGIN:VCALENDAR");
		calendar.Append("\nVERSION:2.0");
		calendar.Append("\nMETHOD:PUBLISH");

		var nowTime = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ");
		string instanceTimeZone = Settings.Get(tickets.First().InstanceID).TimezoneID;

		foreach (var t in tickets.Where(t => t.DueDate.HasValue))
		{
			calendar.Append("\nBEGIN:VEVENT");

			// Due dates are stored in instance time, so ToUtc converts them before formatting with
			// the trailing Z that marks UTC.
			calendar.Append("\nDTSTART:").Append(t.DueDate.Value.ToUtc(instanceTimeZone).ToString("yyyyMMddTHHmmssZ")); //end time
			calendar.Append($"\nUID:{t.TicketID}@jitbit.helpdesk");
			calendar.Append("\nDTSTAMP:").Append(nowTime);
			calendar.Append("\nSUMMARY:").Append(t.Subject);
			calendar.Append("\nDESCRIPTION:").Append(GetIssueUrl(t.TicketID, t.InstanceID));
			calendar.Append("\nPRIORITY:5");
			calendar.Append("\nCLASS:PUBLIC");
			calendar.Append("\nEND:VEVENT");
		}
		calendar.Append("\nEND:VCALENDAR");

		return Encoding.UTF8.GetBytes(calendar.ToString());
	}

	/// <summary>
	/// ExecuteScalar&lt;int&gt; gives 0 when the ticket has no parent.
	/// </summary>
	public static int GetParentTicketId(int id)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			return cn.ExecuteScalar<int>("SELECT ParentID FROM hdSubIssues WHERE ChildID=@id", new { id });
	}
}
