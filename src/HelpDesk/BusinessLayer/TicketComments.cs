using System;
using System.Collections;
using System.Collections.Concurrent;
using Jitbit.Utils;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using Dapper;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace HelpDesk.BusinessLayer
{
	public static class TicketComments
	{
		/// <summary>
		/// Keyed by e-mail address, each entry holds the IDs of up to 10 replies recently mailed
		/// there. A bounce can then be matched to a reply without searching hdComments. The cache
		/// holds at most 10000 addresses.
		/// </summary>
		private static FastCache<string , FixedSizedQueue<int>> _recentlyEmailedComments = new FastCache<string, FixedSizedQueue<int>>(10000);

		/// <summary>
		/// Overload for callers that already loaded the ticket. Passing it in skips the reload and
		/// lets the caller choose the subscriber and grid-cache behaviour.
		/// </summary>
		public static Task<HelpDesk.Models.TicketComment> AddCommentToTicketAsync(TicketBasicInfoWithBody ticket, int fromUserId, string comment, bool forTechsOnly, bool suppressNotification, List<int> recipientIds, bool suppressLastUpdatedWrite, bool isSystem = false, List<FileAttachment> attachments = null, string[] incomingEmailRecipients = null, string emailHeaders = null, bool doNotReopen = false, bool addAuthorToSubscribers = true, bool resetGridCache = true, UserInfo fromUserInfo = null, DateTime? commentDate = null)
		{
			return AddCommentToTicketAsync(ticket.TicketID, fromUserId, comment, forTechsOnly, suppressNotification, recipientIds, suppressLastUpdatedWrite, isSystem, attachments, incomingEmailRecipients, emailHeaders, doNotReopen, ticket, addAuthorToSubscribers, resetGridCache, fromUserInfo, commentDate);
		}

		/// <summary>
		/// Overload that loads the ticket by ID and always adds the author to subscribers and
		/// resets the grid cache.
		/// </summary>
		public static Task<HelpDesk.Models.TicketComment> AddCommentToTicketAsync(int issueID, int fromUserId, string comment, bool forTechsOnly, bool suppressNotification, List<int> recipientIds, bool suppressLastUpdatedWrite, bool isSystem = false, List<FileAttachment> attachments = null, string[] incomingEmailRecipients = null, string emailHeaders = null, bool doNotReopen = false)
		{
			return AddCommentToTicketAsync(issueID, fromUserId, comment, forTechsOnly, suppressNotification, recipientIds, suppressLastUpdatedWrite, isSystem, attachments, incomingEmailRecipients, emailHeaders, doNotReopen, null, true, true, null, default);
		}

		/// <summary>
		/// Returns null when nothing was saved: empty body with no attachments, ticket ID 0, a
		/// repeat within the duplicate window, or a ticket that cannot be found even after
		/// following a merge.
		/// </summary>
		private async static Task<HelpDesk.Models.TicketComment> AddCommentToTicketAsync(int issueID, int fromUserId, string comment, bool forTechsOnly, bool suppressNotification, List<int> recipientIds, bool suppressLastUpdatedWrite, bool isSystem = false, List<FileAttachment> attachments = null, string[] incomingEmailRecipients = null, string emailHeaders = null, bool doNotReopen = false, TicketBasicInfoWithBody ticket = null, bool addAuthorToSubscribers = true, bool resetGridCache = true, UserInfo fromUserInfo = null, DateTime? commentDate = default)
		{
			// A blank body is accepted only when at least one attachment comes with it.
			if (string.IsNullOrWhiteSpace(comment))
				if (attachments == null || attachments.Count == 0)
					return null;

			if (issueID == 0)
				return null;

			// Any text with no '<' or '>' is treated as plain text, so line breaks and special
			// characters become HTML before sanitizing.
			if (comment != null && !comment.Contains('<') && !comment.Contains('>'))
				comment = StringUtils.PlainTextToHtml(comment);//convert to HTML if body IS plain text

			comment = StringUtils.SanitizeHtml(comment?.Trim());

			//check if we shoud use cache
			if (!isSystem && comment != "")
			{
				//allow to re-try only after 5 minutes
				var cacheKey = $"prevComment{issueID}|{fromUserId}{forTechsOnly}{comment.GetDeterministicHashCode(true)}{attachments?.Select(a => a?.FileName + a?.FileData?.Length).StringJoin("").GetHashCode()}";
				// Duplicate guard. The key combines ticket, author, visibility, a body hash and
				// the attachment names plus sizes. Reading the key through the indexer counts as
				// access, so repeated retries keep extending the 5-minute sliding window.
				if (MemoryCache.Default[cacheKey] != null)
					return null;
				MemoryCache.Default.Add(cacheKey, new object(), new CacheItemPolicy { SlidingExpiration = TimeSpan.FromMinutes(5) });
			}

			//get_ticket_or fail!!
			if (ticket == null)
				ticket = TicketUtils.GetTicketInfoWithBody(issueID);

			// The ticket may have been merged into another one. In that case the reply goes to the
			// surviving ticket.
			if (ticket == null)
			{
				int mergedToTicketId = TicketUtils.FindMergedTicketId(issueID);
				// If the merge lookup returns the same ID, there is nowhere to redirect the reply,
				// so it is dropped.
				if (mergedToTicketId == issueID)//well shit happens
					return null;

				issueID = mergedToTicketId;
				ticket = TicketUtils.GetTicketInfoWithBody(issueID);

				if (ticket == null)
					return null;
			}

			List<int> issueSubscribers;
			int issueAssigneeId = ticket.AssignedToUserID is null ? 0 : Convert.ToInt32(ticket.AssignedToUserID);

			issueSubscribers = TicketSubscribers.GetTicketSubscribersIds(issueID);

			// Falls back to an empty UserInfo so that later property reads never see a null
			// author.
			fromUserInfo ??= UserUtils.GetUserInfoById(fromUserId, ticket.InstanceID) ?? new UserInfo();

			var emailNotificationToTechsOnly = forTechsOnly;

			// When the author is not subscribed and is not being added, e-mail notifications for
			// an incoming e-mail go to techs only.
			if (!isSystem && !issueSubscribers.Contains(fromUserId))
			{
				//don't add to subs for incoming emails (email-parser will take care of this)
				if (addAuthorToSubscribers)
					TicketSubscribers.AddSubscriber(issueID, fromUserId, notifyByEmail: true, from: fromUserInfo);
				else if (!string.IsNullOrEmpty(emailHeaders))//if it's an email and we are not putting the sender to subs
					emailNotificationToTechsOnly = true;
			}

			//handle mentions
			if (!isSystem && (incomingEmailRecipients == null || incomingEmailRecipients.Length > 0)) //process @-mentions if it's not an incoming email
				if (comment.Contains("data-mentioneduserid")) //fast check
				{
					if (recipientIds == null)
						recipientIds = new List<int>();

					recipientIds.AddRange(ExtractMentionedUsers(comment));
				}

			if (recipientIds != null && recipientIds.Count > 0)
			{
				// The author is removed so they are never notified or re-subscribed because of
				// their own reply.
				recipientIds.Remove(fromUserId);
				issueSubscribers.Remove(fromUserId);
				// The Contains check keeps a mentioned user from being subscribed twice. Unknown
				// user IDs are ignored.
				foreach (var userId in recipientIds)
					if (!issueSubscribers.Contains(userId) && UserUtils.UserExists(userId, ticket.InstanceID))
					{
						issueSubscribers.Add(userId);
						TicketSubscribers.AddSubscriber(issueID, userId);
					}
			}

			//add to DB
			var model = new HelpDesk.Models.TicketComment
			{
				Attachments = (attachments ?? new List<FileAttachment>()).Where(a => !a.HiddenFromTickets),
				CommentDate = commentDate ?? DateTimeUtils.GetCurrTime(ticket.InstanceID),
				ForTechsOnly = forTechsOnly,
				EmailHeaders = string.IsNullOrEmpty(emailHeaders) ? null : StringUtils.SmartTrim(emailHeaders, 2000),
				Body = comment,
				UserID = fromUserId == 0 ? null : fromUserId,
				IssueID = issueID,
				IsSystem = isSystem,
				InstanceID = ticket.InstanceID,

				//caching these so we won't depend on user ID when inserting into queue resend-email
				UserName = fromUserInfo.Username,
				FirstName = fromUserInfo.FirstName,
				LastName = fromUserInfo.LastName,
				Email = fromUserInfo.Email,

				Recipients = "",

				TicketSubject = ticket.Subject
			};



			//вставляем комментарий
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// SCOPE_IDENTITY in the same batch returns the ID of this insert, not one made by
				// a trigger.
				model.CommentID = cn.ExecuteScalar<int>(@"INSERT INTO hdComments
						(IssueID, UserID, Body, ForTechsOnly, CommentDate, IsSystem, EmailHeaders, InstanceID)
						VALUES (@IssueID, @UserID, @Body, @ForTechsOnly, @CommentDate, @IsSystem, @EmailHeaders, @InstanceID)
						SELECT CAST(SCOPE_IDENTITY() as int)", model);

				//update ticket last updated date (if not suppressed globally)
				if (!suppressLastUpdatedWrite)
				{
					// && binds tighter than ||. The author counts as the assigned tech if they are
					// the non-zero assignee, or an administrator, or a tech in the ticket's
					// category.
					var isFromAssignedTech = issueAssigneeId == fromUserId && fromUserId != 0 || fromUserInfo.IsAdministrator || TicketCategories.IsTechInCategory(fromUserId, ticket.CategoryID);
					ticket.LastUpdated = model.CommentDate;

					// Only a reply by staff on a ticket whose status is not 1 clears the shared
					// stats cache.
					if (!isSystem && isFromAssignedTech && ticket.StatusID != TicketStatus.New)
					{
						//reset global stats cache for everyone
						TicketStats.ResetSessionCacheForAllSessions(ticket.InstanceID);
						// The Unanswered counter drops only when the ticket was waiting on the
						// user and this reply is visible to them.
						if (ticket.UpdatedByUser && !forTechsOnly)
							TicketStats.InstanceStats(ticket.InstanceID).Decrement(GlobalStat.Unanswered);
					}

					if (!isSystem && fromUserId != 0)
					{
						//the user's SUBMITTING the ticket is ALWAYS trigger technical-needing-action (even if it's an other tech)
						ticket.UpdatedByUser = (ticket.UserID == fromUserId && ticket.AssignedToUserID != fromUserId) || !isFromAssignedTech;

						// The & operators here evaluate plain bools. The ticket counts as updated
						// by the performer only for a public reply by staff that did not set
						// UpdatedByUser.
						ticket.UpdatedByPerformer = !ticket.UpdatedByUser & isFromAssignedTech & !forTechsOnly;
						ticket.UpdatedForTechView = forTechsOnly;

						cn.Execute("UPDATE hdIssues SET UpdatedByUser=@UpdatedByUser, UpdatedByPerformer=@UpdatedByPerformer, UpdatedForTechView=@UpdatedForTechView, LastUpdated=@Curdate, LastUpdatedByUserID=@fromUserId WHERE IssueID=@IssueID",
							new { IssueID = issueID, ticket.UpdatedByUser, ticket.UpdatedByPerformer, ticket.UpdatedForTechView, Curdate = ticket.LastUpdated, fromUserId });
					}
					else //for comments from system - update LastUpdated normally
					{
						cn.Execute("UPDATE hdIssues SET LastUpdated=@Curdate WHERE IssueID=@IssueID", new { IssueID = issueID, Curdate = ticket.LastUpdated });
					}

					// Any reply that writes LastUpdated also clears this ticket's entries from
					// NonupdatedAutomationLog.
					cn.Execute("DELETE FROM NonupdatedAutomationLog WHERE IssueID=@IssueID", new { IssueID = issueID });
				}
			}

			//save attachments
			var oldComment = comment;
			if (attachments != null && attachments.Count > 0)
			{
				// Inline images arrive as src="att:name" markers. For example, "att:a.png" saved
				// as file 42 becomes "att42", and an unsaved file's marker becomes an empty src.
				var hasInlineAttachments = comment.IndexOf("src=\"att:") > -1;

				foreach(var attachment in attachments)
				{
					//if this is a "duplicate attachment" - add it
					if (attachment.FileID != 0)
					{
						// A non-zero FileID refers to an existing file. Only a link record to this
						// reply is added, with no new upload.
						using (var db = DBUtils.GetNewOpenConnection())
							Attachments.AddDuplicateFileRecord(attachment.FileID, model.CommentID, db);

						continue;
					}

					var fileName = attachment.FileName;
					int fileId = await Attachments.AddAttachmentAsync(issueID, fromUserId, attachment, model.CommentID, null, false);

					//replace inline-attachement MARKERS in DB-string with proper image IDs
					if (hasInlineAttachments && !isSystem)
						if (fileId != 0)
							comment = comment.Replace("\"att:" + fileName + "\"", "\"att" + fileId + "\"");
						else
							comment = comment.Replace("\"att:" + fileName + "\"", "\"\"");
				}
			}

			//HTML clean-up for system comments (which come from macros or automation rules) are skipped
			//we do not want to rewrite inline attachments from macros and scripts. Macro author is in charge
			if (!isSystem)
			{
				//extracts inline images from <img src='data:image/png;base64,xxxxxx'> to FileData byte array and saves them to DB
				comment = (await Attachments.SaveInlineAttachmentsAsync(issueID, fromUserId, ticket.InstanceID, comment, model.CommentID)).UpdatedBody;
			}

			//re-save to database (with replaced inline image IDs, if any)
			if (comment != oldComment)
			{
				model.Body = comment;
				using var cn2 = DBUtils.GetNewOpenConnection();
				cn2.Execute("UPDATE hdComments SET Body=@Body WHERE CommentID=@CommentID", model);
			}

			//notify
			var instanceSettings = Settings.Get(ticket.InstanceID);

			//handle realtime comment update
			var recipientsForSignalR = HelpdeskSignalrHub.GetTicketSubs(ticket.TicketID, forTechsOnly, !isSystem && fromUserId != 0);
			// The realtime push is not awaited, so a SignalR failure cannot fail the reply.
			_ = WebHelpers.SendAndForgetAsync(recipientsForSignalR, "newComment", model);

			if (!isSystem && !forTechsOnly)
			{
				//nothing to do if the ticket needs no takeover and its start date is already set
				var alreadyStarted = (issueAssigneeId != 0 || !instanceSettings.AutoAssignFirstReplier) && (issueAssigneeId != fromUserId || ticket.StatusID != TicketStatus.New) && ticket.StartDate != null;

				//take ticket over (for first time only or if it was closed!)
				//do not do it for internal staff comments
				if (!alreadyStarted && (fromUserInfo.IsAdministrator || TicketCategories.IsTechInCategory(fromUserId, ticket.CategoryID)))
				{
					//if assigneeID is 0, but AutoAssignFirstReplier is ON - take the ticket and assign to yourself
					//if assigneeID is NOT 0, but TicketStatus is closed - steal & reopen
					if (issueAssigneeId == 0 && instanceSettings.AutoAssignFirstReplier || issueAssigneeId == fromUserId && ticket.StatusID == TicketStatus.New)
						await TicketUtils.TakeoverTicket(issueID, fromUserInfo, ticket.InstanceID, ticket);

					else if (ticket.StartDate is null)//SLA
						using (var db = DBUtils.GetNewOpenConnection()) //so If AutoAssignFirstReplier is off (this way the tickets aren't automatically stolen from assignee), the performer is then saved to "StartDate"
							db.Execute("UPDATE hdIssues SET StartDate=@curdate WHERE IssueID = @IssueID", new { curdate = model.CommentDate, IssueID = issueID });
				}
			}

			//reopen ticket and write to status history
			if (!isSystem && !doNotReopen)
				await TicketUtils.ReOpenTicket(issueID, fromUserId, ticket);

			//AUTOMATION RULES
			if (!isSystem)
			{
				// Wrapping the ticket lets rules read the final reply body, including any replaced
				// inline image IDs.
				ticket = AutomationTicketInfo.Create(ticket);
				((AutomationTicketInfo)ticket).LatestCommentBody = model.Body;

				// Customer-update rules fire only when the author is the ticket's submitter.
				// General update rules fire for every non-system reply.
				foreach(var triggeredRule in AutomationRule.GetRulesByInstanceId(ticket.InstanceID).Where(x => x.Type == TriggerType.TicketUpdated || x.Type == TriggerType.TicketUpdatedByCustomer))
					if (triggeredRule.Type == TriggerType.TicketUpdated || (triggeredRule.Type == TriggerType.TicketUpdatedByCustomer && fromUserId == ticket.UserID))
						await triggeredRule.ProcessRuleAsync((AutomationTicketInfo)ticket, fromUserId);
			}

			//notify people by email (suppressNotification is set by low-level email parser and other API methods)
			IEnumerable<string> emailRecipients = Enumerable.Empty<string>();
			if (instanceSettings.EmailNotificationsEnabled && !suppressNotification)
			{
				//send emails
				emailRecipients = await SendNotifications.SendAsync(ticket, comment, NotificationType.NewReply, fromUserId, emailNotificationToTechsOnly, UserUtils.GetUserInfoById(recipientIds), attachments, incomingEmailRecipients, null, fromUserInfo, null, true, ex => {
					if (ex is MailAggregateException aggrEx)
						MarkCommentAsBounced(aggrEx.FailedRecipients.StringJoin(";"), aggrEx.Message, model.CommentID);
				});

				//save the recipients in the model before returning it
				model.Recipients = StringUtils.SmartTrim(string.Join(",", emailRecipients), 2000);
			}
			
			// Recipients stays "" unless notifications were sent. Only then is it stored and
			// recorded for bounce matching.
			if (model.Recipients != "")
			{
				using(var cn3 = DBUtils.GetNewOpenConnection())
					cn3.Execute("UPDATE hdComments SET Recipients=@Recipients WHERE CommentID=@CommentID", model);
				SaveRecentlySentCommentIdForEmail(emailRecipients, model.CommentID);
			}
			
			//notifications + signalr events
			_ = WebHelpers.SendAndForgetAsync(HelpdeskSignalrHub.GetGridSubs(ticket.InstanceID), "updateTicket", ticket);
			// This second push goes to all of the ticket's subscribers, including techs-only
			// viewers, and carries only status, category and subject.
			_ = WebHelpers.SendAndForgetAsync(HelpdeskSignalrHub.GetTicketSubs(issueID, false), "updateTicket", ticket.StatusID, ticket.CategoryID, ticket.Subject);

			if (resetGridCache)
				HelpDesk.Controllers.TicketsController.ResetGridCache(ticket.InstanceID);

			return model;
		}

		static List<int> ExtractMentionedUsers(string comment)
		{
			var result = new List<int>();

			// Takes the digits of every data-mentioneduserid="123" attribute. Repeated mentions
			// give repeated IDs.
			MatchCollection matches = Regex.Matches(comment, @"data-mentioneduserid=""(\d+)""");
			foreach (Match match in matches)
				if (match.Groups.Count > 1)
					result.Add(match.Groups[1].ValueSpan.IntParseFast());

			return result;
		}

		//find latest comment sent to provided email address and mark it as bounced
		public static void MarkCommentAsBounced(string recipientEmail, string bounceReason, int commentIdToMark = 0)
		{
			// With neither an address nor a reply ID there is nothing to match.
			if (string.IsNullOrEmpty(recipientEmail) && commentIdToMark == 0)
				return;

			int[] ids = null;
			// An explicit reply ID wins. Otherwise the address's recent-reply queue is used, and
			// with no queue nothing is marked.
			if (commentIdToMark != 0)
			{
				ids = new int[] { commentIdToMark };
			}
			else
			{
				//take the comments sent to this email address in the last 10 minutes
				if (_recentlyEmailedComments.TryGet(recipientEmail, out var queue))
					ids = queue.ToArray();
			}

			if (ids != null)
				using (var cn = DBUtils.GetNewOpenConnection())
					foreach (int commentId in ids)
					{
						string emails = "";
						//take latest comment
						var comment = cn.Query<(string BouncedRecipients, int IssueID)>("SELECT BouncedRecipients, IssueID FROM hdComments WHERE CommentID = @CommentId", new { CommentId = commentId }).FirstOrDefault();
						// A missing row yields the default tuple (null, 0). The return then ends
						// the whole method, not just this ID.
						if (comment.BouncedRecipients == null && comment.IssueID == 0)
							return;

						// This is a substring check, so an address already in the list is not
						// appended again, and the method returns.
						if (!string.IsNullOrEmpty(comment.BouncedRecipients) && comment.BouncedRecipients.Contains(recipientEmail))//do not mark it bounced twice
							return; 

						if (!string.IsNullOrEmpty(comment.BouncedRecipients))
							emails = comment.BouncedRecipients + ";" + recipientEmail;
						else
							emails = recipientEmail;

						// The address list is cut to 3000 characters and the reason to 1000.
						cn.Execute("UPDATE hdComments SET BouncedRecipients = @emails, BounceReason = @bounceReason WHERE CommentID = @commentId", new
						{
							emails = emails.Left(3000),
							bounceReason = bounceReason == null ? null : StringUtils.SmartTrim(bounceReason, 1000),
							commentId
						});

						//set ticket status to new + updated by performer + add big red marker
						_ = TicketUtils.ReOpenTicket(comment.IssueID, 0, null, true, $" (reason: possible email bounce in <a href='#tdComment{commentId}'>this reply</a>)");
						TicketUtils.SetUpdatedForTechsViewBadge(comment.IssueID);
					}
		}

		public static int GetCommentCountByUser(int userId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				return cn.ExecuteScalar<int>("SELECT COUNT(*) FROM hdComments WITH(NOLOCK) WHERE IsSystem=0 AND UserID=@userId", new { userId });
		}

		public async static Task ResendCommentToBouncedRecipients(int commentId, int instanceId)
		{
			var comment = HelpDesk.Models.TicketComment.GetCommentById(commentId);
			var recipienstEmails = (comment.BouncedRecipients ?? "").Split(';');

			if (recipienstEmails.Length == 0)
				return;

			var recipients = recipienstEmails.Select(x => UserUtils.GetUserInfoByEmail(x, instanceId)).Where(u => u != null);

			if (!recipients.Any())
				return;
			
			// Bounce data is cleared before resending, so new failures start a fresh list.
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE hdComments SET BouncedRecipients=NULL, BounceReason = NULL WHERE CommentID=@commentId", new
				{
					commentId
				});
			
			// The resend is recorded first, so a new bounce for these addresses can be matched to
			// this reply.
			SaveRecentlySentCommentIdForEmail(recipienstEmails, commentId);

			await SendNotifications.SendAsync(TicketUtils.GetTicketInfoWithBody(comment.IssueID), comment.Body, NotificationType.NewReply, originatorUserId: comment.UserID ?? 0, techsOnly: comment.ForTechsOnly, recipients: recipients);
		}

		static void SaveRecentlySentCommentIdForEmail(IEnumerable<string> emails, int commentId)
		{
			//each time someone adds a comment - we save this comment to a small memory cache
			//so if somebody is catching an incoming non-delivery email, we'd better know which comment it belongs to (i.e. which COMMENT caused the bounce)
			
			//it's for optimisation return-email-parsing - it would be heavy to search comments table by date or by email address
			foreach (var email in emails)
			{
				// Each address keeps up to 10 reply IDs for 10 minutes. AddOrUpdate refreshes the
				// expiry on every send.
				var emailQueue = _recentlyEmailedComments.GetOrAdd(email, k => new FixedSizedQueue<int>(10), TimeSpan.FromMinutes(10));
				emailQueue.Enqueue(commentId);
				_recentlyEmailedComments.AddOrUpdate(email, emailQueue, TimeSpan.FromMinutes(10));
			}
		}

		public static void UpdateCommentByID(int commentId, string comment, bool techsOnly)
		{
			// Edits are sanitized like new replies, but the ticket's LastUpdated and state are
			// left untouched.
			comment = StringUtils.SanitizeHtml(comment);

			//update comment, do NOT update ticket's last-updated
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE hdComments SET Body=@Body, ForTechsOnly=@ForTechsOnly WHERE CommentID=@CommentID", new { Body = comment, CommentID = commentId, ForTechsOnly = techsOnly });
		}

		public async static Task DeleteCommentByIDAsync(int commentId, int ticketId, int instanceId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				//deleting comment
				//get the comment body to insert it in audit log
				var body = cn.ExecuteScalar<string>("DELETE FROM hdComments OUTPUT deleted.Body WHERE CommentID=@CommentID AND IssueID=@IssueID", new { CommentID = commentId, IssueID = ticketId });
				if (body != null)
				{
					await Attachments.DeleteAttachmentByCommentIdAsync(commentId, ticketId);// this will clean-up attachments attached to the comment
					cn.Execute("DELETE FROM AutomationExecutionLog WHERE CommentID=@commentId", new { commentId });
					AuditLog.Log($"Deleted comment from ticket ##{ticketId}: {StringUtils.Left(body, 400)}...", instanceId);
				}
			}
		}

		public async static Task MoveCommentToTicket(int toTicketId, int commentId, int instanceId)
		{
			//make sure target ticket exists in the current instance
			if (!TicketUtils.TicketExists(toTicketId, instanceId))
				return;

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// Single throws if the comment ID does not exist.
				var comment = cn.Query<HelpDesk.Models.TicketComment>("SELECT CommentID, IssueID FROM hdComments WHERE CommentID=@commentId", new { commentId }).Single();

				//make sure source ticket exists in the current instance
				if (!TicketUtils.TicketExists(comment.IssueID, instanceId))
					return;

				// Attachments are moved before the comment row changes ticket, while its current
				// IssueID is still known.
				await Attachments.MoveAttchmentsBetweenTickets(comment.IssueID, toTicketId, instanceId, comment.CommentID, null, comment.CommentID).ConfigureAwait(false);

				cn.Execute("UPDATE hdComments SET IssueID=@toTicketId WHERE CommentID=@commentId", new { toTicketId, commentId });
			}
		}
		
		public static int SaveCommentTemplate(string name, string message, int instanceId, int[] categoryId = null, int? groupId = null)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// @@IDENTITY comes back as decimal, hence the cast.
				var newId = (int)cn.ExecuteScalar<decimal>("INSERT INTO hdCommentTemplates (InstanceID, Name, Body, GroupID) VALUES (@InstanceID, @Name, @Body, @groupId) SELECT @@IDENTITY", new { InstanceID = instanceId, Body = message, Name = name, groupId });

				// Opens its own connection. Categories are fully replaced.
				SetCommentTemplateCat(newId, categoryId);

				return newId;
			}
		}
		
		public static List<HelpDesk.Models.TicketComment> EnsureDateDescSort(this List<HelpDesk.Models.TicketComment> comments)
		{
			// Positive IDs first and a negative ID last means the list is mixed, so it is
			// re-sorted by date. For example, IDs [5, 3, -1] are ordered newest first.
			if (!comments.IsNullOrEmpty() && (comments[0].CommentID > 0) && (comments.Last().CommentID < 0))
				return comments.OrderByDescending(c => c.CommentDate).ToList();

			return comments;
		}


		#region template groups

		public static int CreateTemplateGroup(int instanceId, string groupName)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				return (int)cn.ExecuteScalar<decimal>("INSERT INTO CommentTemplateGroups (InstanceID, Name) VALUES (@instanceId, @groupName) SELECT @@IDENTITY", new { instanceId, groupName });
		}

		/// <summary>
		/// Deletes groups of any instance that no template references.
		/// </summary>
		static void CleanUnusedGroups()
		{
			//if app is starting - skip cleaning
			if (Startup.IsAppStartingOrShuttingDown())
				return;

			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("DELETE FROM CommentTemplateGroups WHERE NOT EXISTS (SELECT GroupID FROM hdCommentTemplates WHERE GroupID=CommentTemplateGroups.GroupID)");
		}

		#endregion

		public static void UpdateCommentTemplate(int id, int instanceId, string name, string message, int[] categoryId = null, int? groupId = null)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				cn.Execute("UPDATE hdCommentTemplates SET Name = @Name, Body = @Body, GroupID=@groupId WHERE [TemplateID] = @id AND InstanceID=@instanceId", new { Body = message, Name = name, id, instanceId, groupId });

				SetCommentTemplateCat(id, categoryId);
			}

			CleanUnusedGroups();
		}

		static void SetCommentTemplateCat(int templateId, int[] categoryId = null)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				//remove old ones
				cn.Execute("DELETE FROM CommentTemplateCategories WHERE TemplateID=@templateId", new { templateId });

				//insert new ones
				if (categoryId != null)
					if (categoryId.Length > 0)
						foreach (var c in categoryId)
							cn.Execute("INSERT INTO CommentTemplateCategories (TemplateID, CategoryID) VALUES (@templateId, @c)", new { templateId, c });
			}
		}

		public static IEnumerable<CommentTemplate> GetCommentTemplates(int instanceId, int categoryId = 0)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				var lookup = new Dictionary<int, CommentTemplate>();
				// One row per template and category pair. The lookup merges these rows into one
				// template carrying its list of CategoryIDs. With a category filter, templates
				// that have no category also match.
				cn.Query<CommentTemplate, int?, CommentTemplate>(@$"SELECT hdCommentTemplates.TemplateID, hdCommentTemplates.GroupID, hdCommentTemplates.Name, hdCommentTemplates.Body, CommentTemplateCategories.CategoryID
					FROM hdCommentTemplates
					LEFT JOIN CommentTemplateCategories ON CommentTemplateCategories.TemplateID = hdCommentTemplates.TemplateID
					WHERE InstanceID=@InstanceID {(categoryId == 0 ? "" : "AND (CommentTemplateCategories.CategoryID IS NULL OR hdCommentTemplates.TemplateID IN (SELECT TemplateID FROM CommentTemplateCategories WHERE CategoryID=@categoryId))")} ORDER BY Name",
					(t, catId) =>
					{
						if (!lookup.TryGetValue(t.TemplateId, out var template))
							lookup.Add(t.TemplateId, template = t);

						if (template.CategoryIDs == null)
							template.CategoryIDs = new List<int>();

						if (catId.HasValue)
							template.CategoryIDs.Add(catId.Value);

						return template;
					}, new { InstanceId = instanceId, categoryId }, buffered: true, splitOn: "CategoryID");

				//in case someone didn't set a name
				foreach (var tpl in lookup.Values.Where(tpl => string.IsNullOrEmpty(tpl.Name)))
					tpl.Name = tpl.Body.Left(25);

				return lookup.Values;
			}
		}

		public static IEnumerable<TemplateGroup> GetTemplateGroups(int instanceId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				return cn.Query<TemplateGroup>("SELECT GroupID, Name FROM CommentTemplateGroups WHERE InstanceID=@instanceId ORDER BY Name", new { instanceId });
		}

		public static void DeleteCommentTemplateByID(int templateId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// The group cleanup afterwards drops a group this deletion left empty.
				cn.Execute("DELETE FROM hdCommentTemplates WHERE TemplateID=@TemplateID", new { TemplateID = templateId });
				cn.Execute("DELETE FROM CommentTemplateCategories WHERE TemplateID=@TemplateID", new { TemplateID = templateId });
			}

			CleanUnusedGroups();
		}

		public class CommentTemplate
		{
			public int TemplateId { get; set; }
			public string Body { get; set; }
			public string Name { get; set; }
			public List<int> CategoryIDs { get; set; }
			public int? GroupID { get; set; }
		}

		public class TemplateGroup
		{
			public int GroupID { get; set; }
			public string Name { get; set; }
		}

	}
}
