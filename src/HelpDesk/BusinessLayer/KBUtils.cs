/*
 * Stores, edits and deletes knowledge-base articles, and sends notification mail when articles are
 * created or updated. It also keeps category and article subscriptions, logs article views and
 * builds per-user article lists. GetArticlesForUser is the central read path, and both the
 * similar-article lookups and the cached suggestions go through it. Its unfiltered results are
 * kept in a static per-instance cache, and ClearArticleListCache removes a whole instance's entry.
 * CreateKBArticleAsync and UpdateKBArticleAsync write the row first, then save inline attachments,
 * which can rewrite the body, then notify subscribers.
 */
using Jitbit.Utils;
using Dapper;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Text;
using HtmlAgilityPack;
using Amazon.S3;
using Amazon.S3.Model;
using System.Security.Principal;

namespace HelpDesk.BusinessLayer
{
	public static class KBUtils
	{
		#region update
		
		/// <summary>
		/// Escapes and sanitizes the input, saves the row, rewrites the body if inline attachments
		/// were extracted, and finally queues a mail alert to article and category subscribers.
		/// </summary>
		public static async Task UpdateKBArticleAsync(int articleId, string subject, string body, bool techsOnly, int categoryId, int instanceId, int userId)
		{
			if(string.IsNullOrEmpty(subject)) //fix for when editing not-loaded articles
				return;

			// Only angle brackets are escaped, so the subject is stored HTML-safe and can go
			// straight into the mail body later.
			subject = subject.Replace("<", "&lt;").Replace(">", "&gt;");

			//just in case...
			var sanitizer = new HtmlSanitizer(true, false, ["button", "input", "textarea", "iframe"]);
			body = sanitizer.Sanitize(body);

			// The same statement resets GPTIndexed to 0, so the edited article is marked as not
			// indexed.
			await using(var cn = DBUtils.GetNewOpenConnection())
				cn.Execute( 
						"UPDATE KBArticles SET Subject=@subject, Body=@body, ForTechsOnly = @techsOnly, LastUpdated = @LastUpdated, CategoryID=@categoryId, LastUpdatedByUserID=@userId, GPTIndexed=0 WHERE ArticleID=@articleId",
					new { articleId, subject, body, techsOnly, categoryId, LastUpdated = DateTimeUtils.GetCurrTime(instanceId), userId });
					
			// Inline attachments are saved only after the row update, and against the article ID.
			// If any are found, the rewritten body is stored with a second UPDATE.
			var inlineAttachmentsResult = await Attachments.SaveInlineAttachmentsAsync(articleId, userId, instanceId, body);
			if(inlineAttachmentsResult.HasInlineAttachments){
				body = inlineAttachmentsResult.UpdatedBody;
				await using(var cn = DBUtils.GetNewOpenConnection())
					cn.Execute("UPDATE KBArticles SET Body=@Body WHERE ArticleID=@ArticleID", new {Body = body, ArticleID = articleId});
			}

			var settings = Settings.Get(instanceId);
			if (settings.EmailNotificationsEnabled)
			{
				// The article ID is passed here so that article subscribers are included along
				// with category subscribers, and the techsOnly flag limits both lists to admins or
				// users with permissions on the category.
				var emails = GetKBSubscribers(instanceId, categoryId, articleId, techsOnly).Select(x => x.Email).ToArray();
				if (settings.SendTechEmailOnKBUpdate)
				{
					await using (var cn = DBUtils.GetNewOpenConnection())
						emails = emails.Union(UserUtils.GetTechUsersForCategory(instanceId, categoryId, cn).Where(x => x.SendEmail).Select(x => x.Email))
							.Distinct()
							.ToArray();
				}

				// The recipient list is computed before queuing, so the background closure
				// captures a finished array. The debounce key is per article, with a 5000 ms
				// delay.
				BackgroundLauncherService.QueueBackgroundWorkItem(abortToken =>
				{
					Debouncer.Debounce("KBAlert" + articleId, async () =>
					{
						var url = VariousUtils.GetApplicationURL(instanceId) + "KB/View/" + articleId + "-" + subject.FormatForURL();

						await SendMail.SendAsync(emails,
							settings.Title + " - KB updated - " + subject,
							"The knowledge-base article <b>" + subject + "</b> has just been updated<br><br>Please review the changes here: " + url,
							instanceId);
					},
					5000,
					abortToken);
				});
			}
		}
		
		#endregion
		
		/// <summary>
		/// View counts are kept per article per day. The debounce key includes both the article and
		/// the instance, with a 500 ms delay.
		/// </summary>
		public static void LogArticleView(int articleId, int instanceId)
		{
			var abortToken = BackgroundLauncherService.AppIsStoppingToken;
			Debouncer.Debounce("KBLog" + articleId+"-"+instanceId, async () =>
			{
				// Only the date part of the instance's current time is used, so every view on the
				// same local day increments a single row.
				var curDate = DateTimeUtils.GetCurrTime(instanceId).Date;
				await using (var cn = DBUtils.GetNewOpenConnection())
					cn.Execute(
						@"UPDATE KBViewLog SET NumViews=NumViews+1 WHERE ArticleID=@articleId and Date=@curDate;
							IF @@ROWCOUNT = 0 BEGIN
								INSERT INTO KBViewLog (ArticleID, Date, NumViews) VALUES (@articleId, @curDate, 1)
							END",
					new { articleId, curDate });
			},
			500,
			abortToken);
		}
		

		/// <summary>
		/// Removes view and search log rows older than 180 days, using the database server's clock
		/// and the reports connection.
		/// </summary>
		public static void PurgeLogs()
		{
			using (var cn = DBUtils.GetNewOpenReportsConnection())
			{
				cn.Execute("DELETE FROM KBViewLog WHERE [Date] < getdate()-180");
				cn.Execute("DELETE FROM KBSearchLog WHERE [Date] < getdate()-180");
			}
		}


		/// <summary>
		/// Returns the new article ID, or 0 when the ticket given in fromTicketId already has an
		/// article.
		/// </summary>
		public static async Task<int> CreateKBArticleAsync(int instanceId, int userId, int categoryId, string subject, string body, bool forTechsOnly = false, int fromTicketId = 0)
		{
			// The subject is cut to 1000 characters with "..." appended when trimmed, then escaped
			// the same way as in UpdateKBArticleAsync.
			subject = subject.SmartTrim(1000, ' ', "...").Replace("<", "&lt;").Replace(">", "&gt;");

			//just in case...
			var sanitizer = new HtmlSanitizer(true, false, ["button", "input", "textarea", "iframe"]);
			body = sanitizer.Sanitize(body);

			int newId;

			await using(var cn = DBUtils.GetNewOpenConnection())
			{
				// Article IDs are taken from the hdIssues identity. A placeholder ticket is
				// inserted and deleted at once, so article IDs and ticket IDs never collide, and
				// an article made from a ticket can reuse that ticket's ID.
				if (fromTicketId == 0) //just create a new article
				{
					newId = await cn.ExecuteScalarAsync<int>(
						@"INSERT INTO hdIssues (UserID, CategoryID, Subject, Body, InstanceID)
					VALUES (@userId, @categoryId, 'dummy', 'dummy', @instanceId)
					SELECT CAST(SCOPE_IDENTITY() as int)",
						new { userId, categoryId, instanceId }
						);
					
					//delete that entry
					await cn.ExecuteAsync("delete from hdIssues where IssueID=@newId", new { newId });
				}
				else //we create an article from a ticket
				{
					// The ticket's own ID becomes the article ID, so the existence check below
					// stops a second article from being created for the same ticket.
					newId = fromTicketId;

					//check if the ticket is already in KB - a technical possibility
					if (DBUtils.Query<int>(cn, "SELECT ArticleID FROM KBArticles WHERE ArticleID=@fromTicketId", new { fromTicketId }).Any())
					{
						return 0;
					}
				
					//unhide all attachments of that ticket
					await cn.ExecuteAsync(
						"UPDATE hdFileAttachments SET HiddenFromKB=0 WHERE IssueID=@fromTicketId",
						new { fromTicketId });
					//hide original eml and attachments eml
					await cn.ExecuteAsync(
						"UPDATE hdFileAttachments SET HiddenFromKB=1 WHERE IssueID=@fromTicketId  AND (FileName LIKE 'OriginalEmail%' OR FileName LIKE 'TicketEditLog%' OR FileName LIKE 'ReplyEditLog%')",
						new { fromTicketId });
				}
				
				await cn.ExecuteAsync(
					@"INSERT INTO KBArticles (ArticleID, InstanceID, CategoryID, [Subject], Body, ForTechsOnly, DateCreated, LastUpdated, CreatedByUserID)
					VALUES (@newId, @instanceId, @categoryId, @subject, @body, @forTechsOnly, @dateCreated, @lastUpdated, @userId)",
					new
					{
						newId,
						instanceId,
						categoryId,
						subject,
						body,
						forTechsOnly,
						dateCreated = DateTimeUtils.GetCurrTime(instanceId),
						lastUpdated = DateTimeUtils.GetCurrTime(instanceId),
						userId
					});
			}
			
			// This has to run after the INSERT because the attachments are saved against newId.
			var inlineAttachmentsResult = await Attachments.SaveInlineAttachmentsAsync(newId, userId, instanceId, body);
			if(inlineAttachmentsResult.HasInlineAttachments){
				body = inlineAttachmentsResult.UpdatedBody;
				await using(var cn = DBUtils.GetNewOpenConnection())
					cn.Execute("UPDATE KBArticles SET Body=@Body WHERE ArticleID=@ArticleID", new {Body = body, ArticleID = newId});
			}

			//send emails, if any
			var settings = Settings.Get(instanceId);
			var url = $"{VariousUtils.GetApplicationURL(instanceId)}KB/View/{newId}-{subject.FormatForURL()}";
			if (settings.EmailNotificationsEnabled)
			{
				// An article ID of 0 makes GetKBSubscribers return only category subscribers,
				// since a new article has no subscribers of its own.
				var emails = GetKBSubscribers(instanceId, categoryId, 0, forTechsOnly).Select(x => x.Email).ToArray();
				if (settings.SendTechEmailOnKBUpdate)
				{
					await using (var cn = DBUtils.GetNewOpenConnection())
						emails = emails.Union(UserUtils.GetTechUsersForCategory(instanceId, categoryId, cn).Where(x => x.SendEmail).Select(x => x.Email)).ToArray();
				}

				await SendMail.SendAsync(emails, settings.Title + " - New Knowledge-Base Article",
					$"<b>{subject}</b><br><br>A knowledge-base article has just been created at <b>{settings.Title}</b><br><br>Continue reading at: {url}",
					instanceId);
			}

			// The Teams notification is sent whatever the e-mail setting is, and it gets the final
			// body after any inline-attachment rewrite.
			Integrations.MsTeams.SendNewKbNotification(subject, body, url, settings);

			return newId;
		}

		
		/// <summary>
		/// Builds one batch of UPDATE statements that numbers the articles from 1 in array order.
		/// For example, [42, 7] sets article 42 to 1 and article 7 to 2.
		/// </summary>
		public static void ChangeArticlesOrderAfterDragAndDrop(int[] orderedArticleIds)
		{
			var query = "";
			for (int i = 0; i < orderedArticleIds.Length; i++)
			{
				query += String.Format("UPDATE KBArticles SET OrderByNumber = {0} WHERE ArticleId = {1} ", i + 1, orderedArticleIds[i]);

			}
			using(var cn = DBUtils.GetNewOpenConnection())
				cn.Execute(query);
		}

		/// <summary>
		/// The "if not exists" guard makes repeated subscriptions a no-op, so there is at most one
		/// row per user and category.
		/// </summary>
		public static void AddCategorySubscriber(int userId, int categoryId)
		{
			using(var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("if not exists (SELECT UserID FROM KBSubscribers WHERE UserID=@userId and CategoryID=@categoryId)\r\n" +
				                                "\t\t\t\t\tINSERT INTO KBSubscribers (CategoryID, UserID) VALUES (@categoryId, @userId)",
					new { categoryId, userId });
		}

		public static void RemoveCategorySubscriber(int userId, int categoryId)
		{
			using(var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("DELETE FROM KBSubscribers WHERE CategoryID=@categoryId AND UserID=@userId",  new { categoryId, userId });
		}
		
		/// <summary>
		/// Uses the same guard as AddCategorySubscriber, applied to the per-article subscription
		/// table.
		/// </summary>
		public static void AddArticleSubscriber(int userId, int articleId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("if not exists (SELECT UserID FROM KBArticleSubscribers WHERE UserID=@userId and ArticleID=@articleId)\r\n"+
				                                "\t\t\t\t\tINSERT INTO KBArticleSubscribers (ArticleID, UserID) VALUES (@articleId, @userId)",
					new { articleId, userId });
		}

		public static void RemoveArticleSubscriber(int userId, int articleId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("DELETE FROM KBArticleSubscribers WHERE ArticleID=@articleId AND UserID=@userId", new { articleId, userId });
		}

		/// <summary>
		/// Dapper's ExecuteScalar&lt;int&gt; returns 0 when no row matches, so a missing
		/// subscription reads as false.
		/// </summary>
		public static bool IsUserSubscribedToCategory(int userId, int categoryId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				return cn.ExecuteScalar<int>("SELECT UserID FROM KBSubscribers WHERE CategoryID=@categoryId AND UserID=@userId", new { categoryId, userId }) != 0;
			}
		}
		
		public static bool IsUserSubscribedToArticle(int userId, int articleId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				return cn.ExecuteScalar<int>("SELECT UserID FROM KBArticleSubscribers WHERE ArticleID=@articleId AND UserID=@userId", new { articleId, userId }) != 0;
			}
		}

		/// <summary>
		/// Returns category subscribers combined with article subscribers, limited to users in the
		/// instance who have SendEmail enabled. An articleId of 0 skips the article query.
		/// </summary>
		public static IEnumerable<UserInfo> GetKBSubscribers(int instanceId, int categoryId, int articleId = 0, bool returnTechsOnly = false)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				var articleSubs = Enumerable.Empty<UserInfo>();
				string categoryPermissionsQuery = "";
				// When returnTechsOnly is set, both queries keep only administrators and users
				// listed in hdCategoryPermissions for the category. That is why categoryId is also
				// passed to the article query.
				if (returnTechsOnly){
					categoryPermissionsQuery =
						" AND (hdUsers.IsAdministrator=1 OR hdUsers.UserID IN (SELECT UserID FROM hdCategoryPermissions WHERE CategoryID=@categoryId)) ";					
				}
				
				if(articleId != 0)
					articleSubs = DBUtils.Query<UserInfo>(cn,
						"SELECT hdUsers.UserID, hdUsers.Username, hdUsers.Email\r\n" +
						"					FROM KBArticleSubscribers JOIN hdUsers ON hdUsers.UserID = KBArticleSubscribers.UserID\r\n" +
						"					WHERE KBArticleSubscribers.ArticleID=@articleId AND hdUsers.InstanceID=@instanceId AND hdUsers.SendEmail=1"+categoryPermissionsQuery,
						new { instanceId, articleId, categoryId });

				var categorySubs = DBUtils.Query<UserInfo>(cn,
						"SELECT hdUsers.UserID, hdUsers.Username, hdUsers.Email\r\n" +
						"					FROM KBSubscribers JOIN hdUsers ON hdUsers.UserID = KBSubscribers.UserID\r\n" +
						"					WHERE KBSubscribers.CategoryID=@categoryId AND hdUsers.InstanceID=@instanceId AND hdUsers.SendEmail=1"+categoryPermissionsQuery,
					new { instanceId, categoryId });

				return categorySubs.Union(articleSubs);
			}
		}

		/// <summary>
		/// Deletes the article row, its tag links and any cached ticket suggestions, then its
		/// attachments. It writes an audit entry and finally removes the article from the AI index.
		/// </summary>
		public static async Task DeleteArticleFromKBAsync(int articleId, int instanceId)
		{
			await using (var cn = DBUtils.GetNewOpenConnection())
			{
				cn.Execute("DELETE FROM KBArticles WHERE ArticleID=@ArticleID", new { ArticleID = articleId });
				cn.Execute("DELETE FROM KBArticleTags WHERE ArticleID=@ArticleID", new { ArticleID = articleId });
				cn.Execute("DELETE FROM KBSuggestionsCache WHERE ArticleID=@ArticleID", new { ArticleID = articleId });
			}
			
			await Attachments.DeleteAllKBArticleAttachmentsAsync(articleId);

			AuditLog.Log("deleted KB article ##" + articleId, instanceId);

			//kb gpt - delete
			var instanceSettings = Settings.Get(instanceId);
			// This is true when GPT is disabled or KB articles are excluded from GPT.
			// GetSimilarFromKB passes the same expression to the AI call.
			var thisInstanceHasGPTEnabledAndArticles = !instanceSettings.Integration.GPTEnabled || !instanceSettings.Integration.GPTIncludeKB;
			await AIUtils.KBGPTDeleteIndex(
				articleId, instanceId,
				thisInstanceHasGPTEnabledAndArticles
				);
		}
		
		public static void ChangeArticleCategory(int articleId, int categoryId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE KBArticles SET CategoryID=@categoryId WHERE ArticleID=@articleId", new { articleId, categoryId });
		}

		/// <summary>
		/// Returns whether the article exists in the instance. If a principal is given, it also
		/// returns whether that user may see the article. A null principal skips every permission
		/// check.
		/// </summary>
		public static bool ArticleIdExists(int articleId, int instanceId, IPrincipal checkPermissionsForThisUser = null)
		{
			if (articleId == 0)
				return false;

			// An unauthenticated principal is refused outright unless the instance allows
			// anonymous KB access.
			if (checkPermissionsForThisUser != null && !checkPermissionsForThisUser.Identity.IsAuthenticated)
				if (!Settings.Get(instanceId).AllowAnonymousKBAccess)
					return false;

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				var result = DBUtils.Query<KBArticle>(cn, "SELECT ArticleID, CategoryID, ForTechsOnly FROM KBArticles WHERE ArticleID=@articleId AND InstanceID=@instanceId",
					new { articleId, instanceId });

				if (result.Count == 0)
					return false;

				// Administrators skip the checks below. Non-techs are refused when either the
				// article or its category is tech-only.
				if (checkPermissionsForThisUser != null && !checkPermissionsForThisUser.IsAdmin())
				{
					var article = result[0];

					if (!checkPermissionsForThisUser.IsTech() && article.ForTechsOnly)
						return false;

					var category = DBUtils.Query<TicketCategory>(cn, "SELECT CategoryID, ForTechsOnly, ForSpecificUsers FROM hdCategories WHERE CategoryID=@CategoryID",
						new { article.CategoryID }).First();

					if (!checkPermissionsForThisUser.IsTech() && category.ForTechsOnly)
						return false;

					// For a category limited to specific users, access depends on whether the
					// category is in the user's list of categories with submit permission.
					if (category.ForSpecificUsers)
					{
						return TicketCategories.GetCategories(instanceId, CategoriesListType.WithSubmitPermissions, checkPermissionsForThisUser, true)
								.Select(c => c.CategoryID)
								.Contains(category.CategoryID);
					}
				}

				return true;
			}
		}

		/// <summary>
		/// Reads the suggestions stored by GetAndSaveSimilarFromKBToCache through the
		/// KBSuggestionsCache join in GetArticlesForUser. Because similarToTicketId is set, the
		/// per-user list cache is bypassed.
		/// </summary>
		public static List<KBArticle> GetSimilarFromKBCache(int ticketId, int userId, bool isTech, int instanceId)
		{
			return GetArticlesForUser(null, null, isTech, instanceId, userId, ticketId);
		}

		/// <summary>
		/// Recomputes the suggested articles for a ticket and replaces its rows in
		/// KBSuggestionsCache. It uses a null user and tech mode, so no per-user access filter
		/// applies at this point; filtering happens when the suggestions are read back.
		/// </summary>
		public static async Task GetAndSaveSimilarFromKBToCache(TicketBasicInfoWithBody ticket)
		{
			if (Settings.Get(ticket.InstanceID).DisableKB)
				return;

			// Exceptions are reported and logged but not rethrown, so a failure only leaves the
			// ticket with no or stale suggestions.
			try
			{
				var articles = await GetSimilarFromKB(ticket.Subject, ticket.Body, ticket.InstanceID, null, true);
				await using (var cn = DBUtils.GetNewOpenConnection())
				{
					//delete existing
					await cn.ExecuteAsync("DELETE FROM KBSuggestionsCache WHERE IssueID=@TicketID", new {ticket.TicketID});

					foreach (var article in articles.DistinctBy(a => a.ArticleId))
					{
						SaveSimilarArticleForTicketToCache(ticket.TicketID, article.ArticleId, cn);
					}
				}
			}
			catch (Exception e)
			{
				ExceptionHandler.SendErrorReport(e);
				ExceptionHandler.LogException(e);
			}
		}

		/// <summary>
		/// Uses the caller's open connection. Errors 2601 and 2627 are SQL Server's duplicate-key
		/// errors, so an article that is already cached for the ticket is silently skipped.
		/// </summary>
		public static void SaveSimilarArticleForTicketToCache(int ticketId, int articleId, SqlConnection cn)
		{
			try
			{
				cn.Execute("INSERT INTO KBSuggestionsCache (IssueID, ArticleID) VALUES (@ticketId, @articleID)", new { ticketId, articleID = articleId });
			}
			catch (SqlException sqlException) when (sqlException.Number == 2601 || sqlException.Number == 2627)
			{
				//duplicates are okay
			}
		}

		private static JsonSerializerOptions _jsonSerializerOptions = new JsonSerializerOptions() { PropertyNameCaseInsensitive = true };

		/// <summary>
		/// Returns null for a blank subject. In multi-instance mode it asks the AI service for
		/// article IDs first. Otherwise, or when the AI response is empty or cannot be used, it
		/// falls back to matching tag words against the subject.
		/// </summary>
		public static async Task<List<KBArticle>> GetSimilarFromKB(string subj, string body, int instanceId, int? userId = null, bool isTech = false)
		{
			if (String.IsNullOrWhiteSpace(subj))
				return null;
		
			//send internal request for similar docs to AI API
			if (Instance.IsMultiInstanceApp)
			{
				var instanceSettings = Settings.Get(instanceId);
				// The AI query text is the subject plus the body with HTML stripped.
				var aiResponse = await AIUtils.GetSimilarArticleIds(subj + " " + body.StripHTMLFast(false), instanceId,
					!instanceSettings.Integration.GPTEnabled || !instanceSettings.Integration.GPTIncludeKB);
				if (!string.IsNullOrEmpty(aiResponse))
				{
					try
					{
						var aiArticlesResponse = JsonSerializer.Deserialize<AIUtils.AISimilarArticles>(aiResponse, _jsonSerializerOptions);
						// An explicit empty result from the AI is taken as the answer, so no tag
						// fallback runs in that case.
						if (aiArticlesResponse.Result is { Length: 0 })
							return new List<KBArticle>();

						var resultsFromAi = GetArticlesForUser(articleIds: aiArticlesResponse.Result, isCurUsertech: isTech, instanceId: instanceId, userId: userId, tagId: null, categoryId: null).ToList();
						
						return resultsFromAi;
					}
					catch
					{
						//continue on error
					}
				}
			}

			//backup - legacy method
			
			var results = new List<KBArticle>();
			// A multi-word tag contributes only its words longer than 3 characters, while a
			// single-word tag is used whole. For example, "reset password" gives "reset" and
			// "password", and "VPN" stays "VPN". A case-insensitive match anywhere in the subject
			// adds the article once.
			foreach (var article in GetArticlesForUser(null, null, isTech, instanceId, userId: userId))
			{
				foreach (var tagname in article.Tags)
				{
					var words = tagname.Name.Split(' ');
					if (words.Length > 1)
						words = words.Where(w => w.Length > 3).ToArray();

					foreach (var word in words)
					{
						if (subj.IndexOf(word, StringComparison.OrdinalIgnoreCase) > -1)
						{
							if (!results.Where(a => a.ArticleId == article.ArticleId).Any())
							{
								results.Add(article);
							}
						}
					}
				}
			}

			// At most 10 matches are returned, in the order given by GetArticlesForUser.
			return results.Take(10).ToList();
		}

		/// <summary>
		/// Holds one FastCache per instance, keyed by user ID or by -1 for unrestricted lists. It
		/// only ever holds unfiltered article lists.
		/// </summary>
		private static ConcurrentDictionary<int, FastCache<int, List<KBArticle>>> _kbCacheByInstance = new ConcurrentDictionary<int, FastCache<int, List<KBArticle>>>();

		public static void ClearArticleListCache(int instanceId)
		{
			if (_kbCacheByInstance.TryRemove(instanceId, out var kbArticleCache))
				kbArticleCache.Dispose();
		}
		
		/// <summary>
		/// Builds and runs the article query with optional tag, category, suggestion and ID
		/// filters, applies the user's access rules, and attaches tags and URL IDs.
		/// </summary>
		public static List<KBArticle> GetArticlesForUser(int? tagId, int? categoryId, bool isCurUsertech, int instanceId, int? userId = null, int? similarToTicketId = null, int[] articleIds = null)
		{
			// Admins and calls without a user get no access filter and share cache key -1.
			var hasUserAccessLimits = userId != null && !UserUtils.IsAdmin(userId.Value);
			int userIdKey = hasUserAccessLimits ? userId.Value : -1; //cache key
			
			var kbArticleCache = _kbCacheByInstance.GetOrAdd(instanceId, _ => new FastCache<int, List<KBArticle>>(10000));

			// The cache is read only when no filter argument is set, because only unfiltered lists
			// are ever stored.
			if (tagId == null && categoryId == null && similarToTicketId == null && articleIds == null && kbArticleCache.TryGet(userIdKey, out List<KBArticle> val))
				return val;

			#region create sql query

			var param = new DynamicParameters();
			param.Add("@InstanceID", instanceId);
			param.Add("@CategoryID", categoryId);
			param.Add("@TagID", tagId);
			
			// The selected ForTechsOnly is forced to 1 when the category is tech-only, so callers
			// see the stricter of the article and category flags.
			var sql = new StringBuilder(
				@"SELECT KBArticles.ArticleID, KBArticles.Subject, KBArticles.CategoryID, KBArticles.DateCreated,
					KBArticles.LastUpdated, KBArticles.OrderByNumber, hdSections.Name as Section, hdSections.SectionID,
					hdCategories.Name AS CategoryName, hdCategories.Notes AS CategoryNotes,
					ISNULL(hdSections.Name + ' / ','') + hdCategories.Name as NameWithSection,
					ISNULL(hdSections.OrderByNumber, -10000) as SectionOrder, CASE WHEN hdCategories.ForTechsOnly=1 THEN CAST(1 as bit) ELSE KBArticles.ForTechsOnly END AS ForTechsOnly, hdSections.Name as SectionName, hdSections.SectionID, KBArticles.CreatedByUserID

				FROM KBArticles WITH(NOLOCK)
									JOIN hdCategories ON hdCategories.CategoryID = KBArticles.CategoryID
									LEFT OUTER JOIN hdSections ON hdCategories.SectionID = hdSections.SectionID");
			if (similarToTicketId != null)
			{
				sql.Append(" JOIN KBSuggestionsCache WITH(NOLOCK) ON KBArticles.ArticleID = KBSuggestionsCache.ArticleID AND KBSuggestionsCache.IssueID=@similarToTicketId ");
				param.Add("@similarToTicketId", similarToTicketId);
			}

			sql.Append(" WHERE KBArticles.InstanceID=@InstanceID");
			// An empty or null ID array adds no filter.
			if (articleIds is { Length: > 0 })
			{
				// Dapper expands an array parameter used with IN into one parameter per element.
				sql.Append(" AND KBArticles.ArticleID IN @articleIds ");
				param.Add("@articleIds", articleIds);
			}

			if (hasUserAccessLimits)
			{
				int[] cats = [];
				// Non-techs never see tech-only articles or articles in tech-only categories.
				if (!isCurUsertech)
				{
					sql.Append(@" AND KBArticles.ForTechsOnly = 0
						AND hdCategories.ForTechsOnly = 0");
				}
				else //isTech==true - show tech Articles
				{
					// Techs may see tech-only articles only in categories allowed for them, with
					// at most 2000 of those category IDs used.
					cats = TicketCategories.GetAllowedCategoriesForTech(userId.Value).Take(2000).ToArray();
					sql.Append(" AND (KBArticles.ForTechsOnly = 0 OR KBArticles.CategoryID IN @categories ) ");
					param.Add("@categories", cats);
				}

				// For categories limited to specific users, a user ID of 0 keeps only unrestricted
				// categories. Otherwise, techs also get their allowed categories, and every user
				// gets the categories where they or their company have submit permission.
				sql.Append(" AND (hdCategories.ForSpecificUsers = 0 ");
				if (userId != 0) //anonymous user
				{
					if (isCurUsertech)
					{
						sql.Append(" OR KBArticles.CategoryID IN @categories "); //we'll include categories where this user is a tech
						param.Add("@UserID", userId);
						param.Add("@categories", cats);
					}

					sql.Append(" OR KBArticles.CategoryID IN (SELECT CategoryID FROM hdCategorySubmitPermissions WHERE UserID = @UserID) ");
					param.Add("@UserID", userId);

					var userCompany = UserUtils.GetUserInfoById(userId.Value).CompanyId;
					if (userCompany != null)
					{
						sql.Append(" OR KBArticles.CategoryID IN (SELECT CategoryID FROM hdCategorySubmitPermissionsByCompany WHERE CompanyID = @CompanyID) ");
						param.Add("@CompanyID", userCompany.Value);
					}
				}

				sql.Append(" ) ");
			}

			if (categoryId != null)
				sql.Append(" AND KBArticles.CategoryID = @CategoryID ");

			if (tagId != null)
				sql.Append(" AND ArticleID IN (SELECT ArticleID FROM KBArticleTags WHERE TagID = @TagID) ");

			sql.Append(" ORDER BY SectionOrder, hdSections.SectionID, hdCategories.OrderByNumber, KBArticles.OrderByNumber, ArticleID DESC");

			#endregion

			List<KBArticle> result;
			using (var cn = DBUtils.GetNewOpenConnection())
				result = DBUtils.Query<KBArticle>(cn, sql.ToString(), param);

			// Tags are loaded once for the whole instance and matched in memory, and the load is
			// skipped when the query returned nothing.
			var tagList = result.Count == 0 ? Enumerable.Empty<ArticleTag>() : TagUtils.GetAllTagsAndArticles(instanceId);

			foreach (var article in result)
			{
				article.UrlId = article.ArticleId + "-" + article.Subject.FormatForURL();
				article.Tags = tagList.Where(t => t.ArticleID == article.ArticleId)
					.Select(at => new Tag { Name = at.Name, TagID = at.TagID })
					.ToList();
			}

			// Only unfiltered results are cached, for 10 minutes, under the same key used for the
			// lookup above.
			if (tagId == null && categoryId == null && similarToTicketId == null && articleIds == null)
			{
				kbArticleCache.AddOrUpdate(userIdKey, result, TimeSpan.FromMinutes(10));
			}

			return result;
		}
	}
}
