/*
 * Manages tags stored per instance in hdTags and their links to tickets, knowledge-base articles,
 * ideas and assets through the hdIssueTags, KBArticleTags, IdeaTags and AssetTags tables. Names
 * are resolved to IDs through AddOrGetTag, and tag strings are turned into Tag lists by
 * GetTagsFromTagString, which the multi-tag methods then write as link rows. Adding tags to a
 * ticket resets the ticket grid cache and runs the instance's TagAdded automation rules. Changing
 * article tags clears the article-list cache and the per-instance article-tag cache kept here.
 * Each method opens its own connection for its statements.
 */
using System.Collections;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using Dapper;
using HelpDesk.Controllers;

namespace HelpDesk.BusinessLayer
{
	public class TagUtils
	{
		/// <summary>
		/// Serializes the look-up-then-insert in AddOrGetTag so two threads of this process cannot
		/// both insert the same name; it does not coordinate across processes.
		/// </summary>
		private static object _lockObject = new object();

		/// <summary>
		/// Per-instance cache of tag/article pairs read by GetAllTagsAndArticles and dropped by
		/// ClearKbTagsCache whenever article links change.
		/// </summary>
		private static FastCache<int, List<ArticleTag>> _articleTagsCache = new FastCache<int, List<ArticleTag>>(10000);

		public static Tag AddOrGetTag(string name, int instanceId)
		{
			// Names are stored trimmed and lower-case, so "  Urgent " and "urgent" resolve to the
			// same row.
			name = name.Trim().ToLower();
			var tag = new Tag { Name = name };

			lock (_lockObject)
			{
				var existingId = GetTagID(name, instanceId);

				if (existingId.HasValue)
				{
					tag.TagID = existingId.Value;
				}
				else
				{
					// @@IDENTITY comes back as a numeric value, so it is read as decimal and
					// narrowed to int.
					using (var cn = DBUtils.GetNewOpenConnection())
						tag.TagID = (int) cn.ExecuteScalar<decimal>(@"INSERT INTO hdTags (Name, InstanceID) VALUES (@Name, @InstanceID) SELECT @@IDENTITY",
							new { Name = name, InstanceID = instanceId });
				}
			}

			return tag;
		}

		/// <summary>
		/// Matches the name exactly as passed, with no trimming or lower-casing, so callers must
		/// normalize first as AddOrGetTag does; blank names return null without a query.
		/// </summary>
		public static int? GetTagID(string name, int instanceId)
		{
			if (string.IsNullOrWhiteSpace(name)) return null;
			
			using (var cn = DBUtils.GetNewOpenConnection())
				return cn.ExecuteScalar<int?>("SELECT TagID FROM hdTags WHERE Name=@Name AND InstanceID=@InstanceID",
					new { Name = name, InstanceID = instanceId});
		}
		
		/// <summary>
		/// Returns null when the ID does not exist or belongs to another instance.
		/// </summary>
		public static string GetTagName(int tagId, int instanceId)
		{
			using (var cn = DBUtils.GetNewOpenConnection()) 
				return cn.ExecuteScalar<string>("SELECT Name FROM hdTags WHERE TagID=@tagId AND InstanceID=@InstanceID",
					new {tagId, InstanceID = instanceId});
		}

        /// <summary>
        /// Parses the tag string, creating any unknown tags, and always replaces the ticket's
        /// current tags with the result, which is returned to the caller.
        /// </summary>
        public static async Task<List<Tag>> MultitagTicket(string tags, int instanceId, int ticketId, bool skipAutomation = false)
        {
            var tagList = GetTagsFromTagString(tags, instanceId);
            await MultitagTicket(tagList, instanceId, ticketId, true, skipAutomation);
            return tagList;
        }


        public static async Task MultitagTicket(IEnumerable<Tag> tagList, int instanceId, int ticketId, bool removeExistingTags = true, bool skipAutomation = false)
        {
	        // A ticket ID of 0 writes nothing, runs no rules and leaves the grid cache untouched.
	        if (ticketId == 0) return;
	        
	        using (var cn = DBUtils.GetNewOpenConnection())
	        {
		        // UnTagTicket uses its own connection, so the old links are deleted before any of
		        // the inserts below.
		        if (removeExistingTags) UnTagTicket(ticketId);

		        foreach (var tag in tagList)
		        {
			        // The existence check keeps a tag listed twice, or already on the ticket when
			        // existing tags are kept, from producing a second link row.
			        cn.Execute(@"if not exists (SELECT TagID FROM hdIssueTags WHERE TagID=@TagID and IssueID=@IssueID)
						INSERT INTO hdIssueTags (TagID, IssueID) VALUES (@TagID, @IssueID)",
				        new {tag.TagID, IssueID = ticketId});
		        }
	        }
	        
	        if (!skipAutomation && tagList.Any())
	        {
		        // Rules receive every tag in the list, including ones that were already on the
		        // ticket, and run with user ID 0.
		        var rules = AutomationRule.GetRulesByInstanceId(instanceId).Where(x => x.Type == TriggerType.TagAdded);

		        if (rules.Any())
		        {
			        var ticketInfo = AutomationTicketInfo.Create(TicketUtils.GetTicketBasicInfo(ticketId));
			        foreach (var rule in rules)
				        await rule.ProcessRuleAsync(ticketInfo, 0, new AutomationRule.ExtraTicketData
				        {
					        TagIDs = tagList.Select(t => t.TagID).ToArray()
				        });
		        }
	        }

	        TicketsController.ResetGridCache(instanceId);
        }

        /// <summary>
        /// Only basic data
        /// </summary>
        public static List<ArticleTag> GetAllTagsAndArticles(int instanceId)
        {
	        // Built once per instance and reused for 60 minutes unless cleared; one row per
	        // tag/article pair, and tags with no article are not included because of the inner
	        // join.
	        return _articleTagsCache.GetOrAdd(instanceId, i =>
	        {
		        using (var cn = DBUtils.GetNewOpenConnection())
			        return cn.Query<ArticleTag>(@"SELECT hdTags.TagID, hdTags.Name, KBArticleTags.ArticleID
							FROM hdTags INNER JOIN KBArticleTags ON hdTags.TagID=KBArticleTags.TagID
							where hdtags.InstanceID=@InstanceID", new {InstanceID = i}).AsList();
	        }, TimeSpan.FromMinutes(60));
        }

        private static void ClearKbTagsCache(int instanceId) => _articleTagsCache.Remove(instanceId);

        public static async Task<int> TagTicket(int tagId, string tagName, int ticketId, int instanceId, int userId = 0, AutomationTicketInfo ticketInfo = null)
        {
	        // With neither an ID nor a name there is nothing to attach, and 0 is returned.
	        if (tagId == 0 && tagName == null) return tagId;

	        // Only the name is used here; AddOrGetTag returns the existing ID if that name is
	        // already stored.
	        if (tagId == 0) // adding tag first time
	        {
		        tagId = AddOrGetTag(tagName, instanceId).TagID;
	        }
	        else if (tagName != null) //tag renaming
	        {
		        // The stored tag is never renamed: a different name switches to (or creates)
		        // another tag. E.g. tag 5 stored as "urgent" with tagName "Urgent" keeps ID 5,
		        // while tagName "vip" attaches the ID of "vip" instead.
		        tagName = tagName.ToLower();
		        if (tagName != GetTagName(tagId, instanceId))
			        tagId = AddOrGetTag(tagName, instanceId).TagID;
	        }

	        using (var cn = DBUtils.GetNewOpenConnection())
	        {
		        try
		        {
			        // If the link already exists nothing is inserted, but the cache reset and
			        // rules below still run.
			        cn.Execute(@"if not exists (SELECT TagID FROM hdIssueTags WHERE TagID=@TagID and IssueID=@IssueID)
					INSERT INTO hdIssueTags (TagID, IssueID) VALUES (@TagID, @IssueID)", new {TagID = tagId, IssueID = ticketId});
		        }
		        catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
		        {
			        //ignore unique constraint violation
			        return tagId;
		        }
	        }

	        TicketsController.ResetGridCache(instanceId);

	        // Rules run for this single tag, with the caller's user ID.
	        var rules = AutomationRule.GetRulesByInstanceId(instanceId).Where(x => x.Type == TriggerType.TagAdded);

	        if (rules.Any())
	        {
		        // The ticket info is loaded only when at least one rule exists, unless the caller
		        // already supplied it.
		        if (ticketInfo == null)
			        ticketInfo = AutomationTicketInfo.Create(TicketUtils.GetTicketBasicInfo(ticketId));

		        foreach (var rule in rules)
			        await rule.ProcessRuleAsync(ticketInfo, userId, new AutomationRule.ExtraTicketData
			        {
				        TagIDs = new[] {tagId}
			        });
	        }

	        return tagId;
        }

        /// <summary>
        /// With a tag ID of 0 the name is resolved or created; any other ID is linked as given,
        /// without checking its instance.
        /// </summary>
        public static void TagKBArticle(int tagId, string tagName, int articleId, int instanceId)
		{
			if (tagId == 0) // adding tag first time
				tagId = AddOrGetTag(tagName, instanceId).TagID;

			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute(@"if not exists (SELECT TagID FROM KBArticleTags WHERE TagID=@TagID and ArticleID=@ArticleID)
					INSERT INTO KBArticleTags (TagID, ArticleID) VALUES (@TagID, @ArticleID)", new { TagID = tagId, ArticleID = articleId });

            // Both caches hold article/tag data for the instance, so both are cleared after the
            // link is written.
            KBUtils.ClearArticleListCache(instanceId);
            ClearKbTagsCache(instanceId);
        }

		public static void MultitagKbArticle(string tags, int instanceId, int articleId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// All current links are removed first, so afterwards the article carries exactly
				// the tags parsed from the string.
				cn.Execute(@"DELETE FROM KBArticleTags WHERE ArticleID=@articleId", new {articleId});

				// Parsing can insert new hdTags rows through AddOrGetTag on separate connections.
				var tagList = GetTagsFromTagString(tags, instanceId);

				// Two entries that resolve to one ID, e.g. "a;a", produce one link because of the
				// existence check.
				foreach (var tag in tagList)
					cn.Execute(@"if not exists (SELECT TagID FROM KBArticleTags WHERE TagID=@TagID and ArticleID=@ArticleID)
						INSERT INTO KBArticleTags (TagID, ArticleID) VALUES (@TagID, @ArticleID)",
						new { tag.TagID, ArticleID = articleId });
			}
            KBUtils.ClearArticleListCache(instanceId);
            ClearKbTagsCache(instanceId);
		}

        /// <summary>
        /// Same as TagKBArticle but for ideas; no cache is cleared.
        /// </summary>
        public static void TagIdea(int tagId, string tagName, int ideaId, int instanceId)
        {
			if (tagId == 0) // adding tag first time
				tagId = AddOrGetTag(tagName, instanceId).TagID;

            using (var cn = DBUtils.GetNewOpenConnection())
                cn.Execute(@"if not exists (SELECT TagID FROM IdeaTags WHERE TagID=@TagID and IdeaID=@ideaId)
					INSERT INTO IdeaTags (TagID, IdeaID) VALUES (@TagID, @ideaId)", new { TagID = tagId, ideaId });
		}

		/// <summary>
		/// Replaces all of the idea's tags with those parsed from the string; the existence check
		/// absorbs duplicates within it.
		/// </summary>
		public static void MultitagIdea(string tags, int instanceId, int ideaId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				cn.Execute(@"DELETE FROM IdeaTags WHERE IdeaID=@ideaId", new {ideaId});

				var tagList = GetTagsFromTagString(tags, instanceId);

				foreach (var tag in tagList)
					cn.Execute(@"if not exists (SELECT TagID FROM IdeaTags WHERE TagID=@TagID and IdeaID=@ideaId)
						INSERT INTO IdeaTags (TagID, IdeaID) VALUES (@TagID, @ideaId)",
						new { tag.TagID, ideaId });
			}
		}


		/// <summary>
		/// Removes every tag from the ticket; no cache is reset and no rule runs.
		/// </summary>
		public static void UnTagTicket(int ticketId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("DELETE FROM hdIssueTags WHERE IssueID=@IssueID", new { IssueID = ticketId });
		}
		
		/// <summary>
		/// The new name is written as given, without trimming or lower-casing, and the update is
		/// not limited to an instance; blank names are ignored.
		/// </summary>
		public static void RenameTag(int tagId, string name)
		{
			if (string.IsNullOrWhiteSpace(name)) return;
			
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE hdTags SET Name=@name WHERE TagID=@tagId", new {tagId, name});
		}

		/// <summary>
		/// Removes one tag from the ticket; a tag ID of 0 is a no-op.
		/// </summary>
		public static void UnTagTicket(int ticketId, int tagId)
		{
			if (tagId == 0) return;

			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("DELETE FROM hdIssueTags WHERE IssueID=@IssueID AND TagID=@TagID", new { IssueID = ticketId, TagID = tagId });
		}

		/// <summary>
		/// Both article caches are cleared after the link is removed, as in TagKBArticle.
		/// </summary>
		public static void UnTagKBArticle(int articleId, int tagId, int instanceId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("DELETE FROM KBArticleTags WHERE ArticleID=@ArticleID AND TagID=@TagID", new { ArticleID = articleId, TagID = tagId });
            ClearKbTagsCache(instanceId);
            KBUtils.ClearArticleListCache(instanceId);
        }

		public static void UnTagIdea(int ideaId, int tagId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("DELETE FROM IdeaTags WHERE IdeaID=@ideaId AND TagID=@tagId", new { ideaId, tagId });
		}

		public static IEnumerable<Tag> GetAllPossibleTags(int instanceId, bool returnCounts = false)
		{
			// Without counts only ID and name are returned, in no set order. With counts, each CTE
			// left-joins a single link table and groups before the next join, so counts do not
			// multiply: a tag on 3 tickets and 2 articles yields 3 and 2 rather than 6 and 6. Tags
			// with no links get 0, and rows are ordered by name.
			var selectSql = !returnCounts
				? @"SELECT hdTags.TagID, hdTags.Name FROM hdTags WHERE hdTags.InstanceID=@InstanceID"
				: @"WITH
						tags1 (TagID, Name, TicketCount)
						as
						(
							SELECT hdTags.TagID, hdTags.Name, COUNT(hdIssueTags.IssueID) AS TicketCount
							FROM hdTags 
							LEFT JOIN hdIssueTags ON hdTags.TagID = hdIssueTags.TagID  
							WHERE hdTags.InstanceID=@InstanceID
							GROUP BY hdTags.TagID, hdTags.Name
						),
						tags2 (TagID, Name, TicketCount, KBArticleCount)
						as
						(
							SELECT tags1.TagID, tags1.Name, tags1.TicketCount, COUNT(KBArticleTags.ArticleID) AS KBArticleCount
							FROM tags1 
							LEFT JOIN KBArticleTags ON tags1.TagID = KBArticleTags.TagID  
							group by tags1.TagID, tags1.Name, tags1.TicketCount
						),
						tags3 (TagID, Name, TicketCount, KBArticleCount, IdeaCount)
						as
						(
							SELECT tags2.TagID, tags2.Name, tags2.TicketCount, tags2.KBArticleCount, COUNT( IdeaTags.IdeaID) AS IdeaCount
							FROM tags2 
							LEFT JOIN IdeaTags ON tags2.TagID = IdeaTags.TagID  
							group by tags2.TagID, tags2.Name, tags2.TicketCount, tags2.KBArticleCount
						),
						tags4 (TagID, Name, TicketCount, KBArticleCount, IdeaCount, AssetCount)
						as
						(
							SELECT tags3.TagID, tags3.Name, tags3.TicketCount, tags3.KBArticleCount, tags3.IdeaCount, COUNT(AssetTags.AssetID) AS AssetCount 
							FROM tags3 
							LEFT JOIN AssetTags ON tags3.TagID = AssetTags.TagID  
							group by tags3.TagID, tags3.Name, tags3.TicketCount, tags3.KBArticleCount, tags3.IdeaCount
						)

						SELECT * FROM tags4 ORDER BY Name";
			
			using (var cn = DBUtils.GetNewOpenConnection())
				return cn.Query<Tag>(selectSql, new {InstanceID = instanceId});
		}

		/// <summary>
		/// Example string: "tag1:2;tag2:5;tag3:7", "tag1;tag2;tag3"
		/// </summary>
		public static List<Tag> GetTagsFromTagString(string tags, int instanceId)
		{
			var tagList = new List<Tag>();

			foreach (var tagData in StringUtils.GetPairsFromTaggingString(tags))
			{
				Tag tag;

				if (tagData.Item2 == 0) tag = AddOrGetTag(tagData.Item1, instanceId); // adding a new tag or a tag with potentially wrong TagId (e.g. sent by a mobile client)
				else tag = new Tag { Name = tagData.Item1, TagID = tagData.Item2 }; // tag with id specified, not touching the DB
				
				tagList.Add(tag);
			}

			return tagList;
		}

		public static List<Tag> GetTicketTags(int ticketId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				return cn.Query<Tag>("SELECT hdTags.TagID, hdTags.Name\r\n\t\t\t\t\t\tFROM hdTags INNER JOIN hdIssueTags ON hdTags.TagID=hdIssueTags.TagID\r\n\t\t\t\t\t\twhere hdIssueTags.IssueID=@IssueID ORDER BY hdTags.Name", new Params { { "IssueID", ticketId } }).AsList();
		}

        /// <summary>
        /// IDs only, in no set order.
        /// </summary>
        public static List<int> GetTicketTagIds(int ticketId)
        {
            using (var cn = DBUtils.GetNewOpenConnection())
                return cn.Query<int>(@"SELECT TagID FROM hdIssueTags where IssueID=@ticketId", new Params{{ "ticketId", ticketId}}).AsList();
        }

        public static List<Tag> GetIdeaTags(int ideaId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				return cn.Query<Tag>(@"SELECT hdTags.TagID, hdTags.Name
						FROM hdTags INNER JOIN IdeaTags ON hdTags.TagID=IdeaTags.TagID
						where IdeaTags.IdeaID=@ideaId ORDER BY hdTags.Name", new { ideaId }).AsList();
		}

		public static List<Tag> GetKBArticleTags(int articleId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// KBArticleCount is a constant 0 here, so callers get the column without counting.
				const string selectSql = @"SELECT hdTags.TagID, hdTags.Name, 0 AS KBArticleCount
					FROM hdTags
					INNER JOIN KBArticleTags ON KBArticleTags.TagID=hdTags.TagID
					WHERE KBArticleTags.ArticleID=@ArticleID ORDER BY hdTags.Name";
				return cn.Query<Tag>(selectSql, new { ArticleID = articleId }).AsList();
			}
		}
		
		/// <summary>
		/// Runs across every instance, deleting tags that have no link in any of the four link
		/// tables.
		/// </summary>
		public static async Task DeleteUnusedTags()
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				await cn.ExecuteAsync(@"DELETE FROM hdTags
						WHERE TagID NOT IN (SELECT TagID FROM hdIssueTags)
						AND  TagID NOT IN (SELECT TagID FROM KBArticleTags)
						AND  TagID NOT IN (SELECT TagID FROM IdeaTags)
						AND TagID NOT IN (SELECT TagID FROM AssetTags)");

			}
		}

		public static void DeleteTag(int tagId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// Links are deleted before the tag row so no link is left pointing at a missing
				// tag.
				cn.Execute("DELETE FROM hdIssueTags WHERE TagID=@tagId", new {tagId});
				cn.Execute("DELETE FROM KBArticleTags WHERE TagID=@tagId", new {tagId});
				cn.Execute("DELETE FROM IdeaTags WHERE TagID=@tagId", new {tagId});
				cn.Execute("DELETE FROM AssetTags WHERE TagID=@tagId", new {tagId});
				cn.Execute("DELETE FROM hdTags WHERE TagID=@tagId", new {tagId});
			}
		}
		
		/// <summary>
		/// Copies each link of the source tag to the target unless the target already has it, then
		/// deletes the source and its links. E.g. merging 3 into 7: a ticket with both keeps one
		/// link to 7; a ticket with only 3 gains 7.
		/// </summary>
		public static void MergeTags(int tagFromId, int tagToId)
		{
			if (tagFromId == tagToId) return; //same tag

			//move all tag-associations from one to another
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				cn.Execute(@"INSERT INTO hdIssueTags (TagID, IssueID) SELECT @tagToId, IssueID FROM hdIssueTags
							WHERE TagID=@tagFromId AND IssueID NOT IN (SELECT IssueID FROM hdIssueTags WHERE TagID=@tagToId)", new { tagFromId, tagToId });

				cn.Execute(@"INSERT INTO KBArticleTags (TagID, ArticleID) SELECT @tagToId, ArticleID FROM KBArticleTags
							WHERE TagID=@tagFromId AND ArticleID NOT IN (SELECT ArticleID FROM KBArticleTags WHERE TagID=@tagToId)", new { tagFromId, tagToId });

				cn.Execute(@"INSERT INTO IdeaTags (TagID, IdeaID) SELECT @tagToId, IdeaID FROM IdeaTags
							WHERE TagID=@tagFromId AND IdeaID NOT IN (SELECT IdeaID FROM IdeaTags WHERE TagID=@tagToId)", new { tagFromId, tagToId });

				cn.Execute(@"INSERT INTO AssetTags (TagID, AssetID) SELECT @tagToId, AssetID FROM AssetTags
							WHERE TagID=@tagFromId AND AssetID NOT IN (SELECT AssetID FROM AssetTags WHERE TagID=@tagToId)", new { tagFromId, tagToId });
			}

			DeleteTag(tagFromId);
		}

		/// <summary>
		/// Tags on the asset, sorted by name.
		/// </summary>
		public static IEnumerable<Tag> GetAssetTags(int assetId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				return cn.Query<Tag>(@"SELECT hdTags.TagID, hdTags.Name
						FROM hdTags INNER JOIN AssetTags ON hdTags.TagID=AssetTags.TagID
						where AssetTags.AssetID=@assetId ORDER BY hdTags.Name", new { assetId }).AsList();

		}

		/// <summary>
		/// As TagKBArticle, instanceId is only used when a tag has to be created; no cache is
		/// cleared.
		/// </summary>
		public static void TagAsset(int tagId, string tagName, int assetId, int instanceId)
		{
			if (tagId == 0) // adding tag first time
				tagId = AddOrGetTag(tagName, instanceId).TagID;

			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute(@"if not exists (SELECT TagID FROM AssetTags WHERE TagID=@TagID and AssetID=@assetId)
					INSERT INTO AssetTags (TagID, AssetID) VALUES (@TagID, @assetId)", new { TagID = tagId, AssetId = assetId });
		}

		public static void UnTagAsset(int assetId, int tagId, int instanceId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("DELETE FROM AssetTags WHERE AssetID=@assetId AND TagID=@tagId", new { AssetId = assetId, TagID = tagId });
		}
		
		/// <summary>
		/// Only tags of this instance that are linked to at least one asset are returned.
		/// </summary>
		public static IEnumerable<Tag> GetTagsForAllAssets(int instanceId) //used for autocomplete - to optimize size reasons, we are returning only those tags that will be used on frontend
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				return cn.Query<Tag>("SELECT TagID, Name FROM hdTags WHERE InstanceID=@instanceId AND TagID IN (SELECT TagID FROM AssetTags)", new { instanceId });
		}
		
		/// <summary>
		/// Prefix match on the trimmed query; a null or empty query returns an empty sequence
		/// without a query.
		/// </summary>
		public static IEnumerable<Tag> TagSearch(string q, int instanceId)
		{
			var tags = Enumerable.Empty<Tag>();

			if (string.IsNullOrEmpty(q)) return tags;
			q = q.Trim();

			using (var cn = DBUtils.GetNewOpenConnection())
				tags = cn.Query<Tag>("SELECT TagID, Name FROM hdTags WHERE InstanceID=@instanceId AND Name LIKE @Name", new {instanceId, Name = q + "%"});

			return tags;
		}
	}
}
