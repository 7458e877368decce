/*
 * Models for the knowledge base: browsing by tag or category, one article with its attachments and
 * tags, a multi-criteria search, and input for creating an article. Which articles a user sees
 * depends on whether the current user is a tech and, in search, on whether that user is an admin.
 * KBSearchModel.Search builds WHERE text and a DynamicParameters set side by side, runs one query,
 * logs searches by non-techs, and attaches tags from one list of all tags. NewKBArticleModel
 * creates the article first and then adds tags and attachments using the new id.
 */
#nullable disable

using Dapper;
using HelpDesk.BusinessLayer;
using HelpDesk.Resources;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace HelpDesk.Models
{
	public class KBModel
	{
		/// <summary>
		/// Read once in the constructor and passed to the article lookup.
		/// </summary>
		private bool _isCurUsertech;

		public List<KBArticle> Articles { get; private set; }

		public IEnumerable<CategoryTicketCount> Categories { get; private set; }

		public IEnumerable<Tag> Tags { get; private set; }

		public int? CategoryID { get; private set; }
		public string CategoryName { get; private set; }
		public string CategoryNotes { get; private set; }
		public int? TagID { get; private set; }
		public string TagName { get; private set; }
		
		/// <summary>
		/// A null tag or category means no filter on that field.
		/// </summary>
		public KBModel(int instanceId, int? tagid=null, int? categoryId = null)
		{
			CategoryID = categoryId;
			TagID = tagid;

			_isCurUsertech = UserUtils.IsCurrentUserTech();

			Articles = KBUtils.GetArticlesForUser(tagid, categoryId, _isCurUsertech, instanceId, UserUtils.CurrentUserID);

			// The tag list is built only when neither filter is set. It groups article tags by id
			// and name, sorts them by name and counts articles per tag, so a tag on two articles
			// gets KBArticleCount 2. Tags stays null when a filter is set.
			if (!tagid.HasValue && !categoryId.HasValue)
			{
				Tags = Articles.SelectMany(a => a.Tags, (a, t) => new { a, t }).GroupBy(
					a => new { a.t.TagID, a.t.Name }, a => a.t).OrderBy(
						grp => grp.Key.Name).Select(grp => new Tag { TagID = grp.Key.TagID, Name = grp.Key.Name, KBArticleCount = grp.Count() });
			}
			else if (tagid.HasValue)
			{
				// Reached only when a tag is set, because the first branch covers the case with no
				// filters.
				TagName = TagUtils.GetTagName(tagid.Value, instanceId);
			}

			if (!categoryId.HasValue)
			{
				// Without a category filter, articles are grouped by CategoryID. The first article
				// of each group supplies the category fields, and the group size becomes
				// TicketCount.
				Categories = Articles.GroupBy(a => a.CategoryID).Select(g => new { cat = g.First(), TicketCount = g.Count() })
					.Select(a => new { cat = a, sec = new TicketCategory { CategoryID = a.cat.CategoryID, Name = a.cat.CategoryName, Section = a.cat.SectionName, NameWithSection = a.cat.NameWithSection, SectionID = a.cat.SectionID }, a.TicketCount })
					.Select(a => new CategoryTicketCount { Category = a.sec, TicketCount = a.TicketCount });
			}
			else
			{
				// With a category filter, name and notes come from the first article; both stay
				// null when the category has no visible articles.
				if (Articles.Count > 0)
				{
					var f = Articles[0];
					CategoryName = f.CategoryName;
					CategoryNotes = f.CategoryNotes;
				}
			}


		}

	}

	public class KBArticleModel : KBArticle
	{
		public string CreatorUsername { get; set; }
		public string UpdaterUsername { get; set; }

		/// <summary>
		/// Returns null when the article is not in this instance. The section name becomes a
		/// "Section - " prefix, and the left joins leave usernames null when the creator or updater
		/// row is missing.
		/// </summary>
		public static KBArticleModel CreateModel(int articleId, int instanceId, bool skipAttachments = false)
		{
			KBArticleModel model;
			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			{
				model = DBUtils.Query<KBArticleModel>(cn, @"SELECT ArticleID, Subject, Body, KBArticles.ForTechsOnly, KBArticles.CategoryID,
						ISNULL(hdSections.Name + ' - ', '') + hdCategories.Name as CategoryName, KBArticles.DateCreated, LastUpdated, hdCategories.Notes AS CategoryNotes
						, CreatedByUserID, LastUpdatedByUserID, hdUsers.UserName as CreatorUsername, hdUsers_1.UserName as UpdaterUsername
					FROM KBArticles
					INNER JOIN hdCategories ON hdCategories.CategoryID = KBArticles.CategoryID
					LEFT OUTER JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
					LEFT OUTER JOIN hdUsers ON KBArticles.CreatedByUserID=hdUsers.UserID
					LEFT OUTER JOIN hdUsers hdUsers_1 ON KBArticles.LastUpdatedByUserID=hdUsers_1.UserID
					WHERE KBArticles.InstanceID=@instanceId
					AND ArticleID = @articleId",
					new { instanceId = instanceId, articleId = articleId
					}).FirstOrDefault();

				if (model == null)
					return null;

				// Attachments are stored under IssueID set to the article id; rows marked
				// HiddenFromKB are left out.
				model.Attachments = DBUtils.Query<FileAttachment>(cn, @"SELECT hdFileAttachments.IssueID, hdFileAttachments.UserID, FileID, FileName,
							hdFileAttachments.GoogleDriveUrl, InstanceID, FileSize
						FROM hdFileAttachments
						WHERE hdFileAttachments.IssueID=@IssueID AND hdFileAttachments.HiddenFromKB=0 ORDER BY FileName", new { IssueID = articleId });
			}

			model.Tags = TagUtils.GetKBArticleTags(articleId);

			return model;
		}
	}

	/// <summary>
	/// Search criteria bound from the form; Search fills Articles.
	/// </summary>
	public class KBSearchModel
	{
		public string Query { get; set; }

		public int CatId { get; set; }

		public string SearchTags { get; set; }

		public DateTime? DateCreatedFrom { get; set; }

		public DateTime? DateCreatedTo { get; set; }

		public DateTime? DateUpdatedFrom { get; set; }

		public DateTime? DateUpdatedTo { get; set; }

		public IEnumerable<KBArticleModel> Articles { get; private set; }

		/// <summary>
		/// Each condition added here starts with AND, so the instance condition can be put in front
		/// later.
		/// </summary>
		public void Search(int instanceId)
		{
			string select = "SELECT Subject, hdCategories.Name as CategoryName, ArticleID, Body ";
			string from = @"FROM KBArticles
						INNER JOIN hdCategories ON KBArticles.CategoryID = hdCategories.CategoryID ";
			string where = "";

			var queryParams = new DynamicParameters();
			queryParams.Add("@InstanceID", instanceId);

			// Non-techs never see tech-only articles or categories. They see a restricted category
			// only through a user or company permission; an anonymous user (id 0) gets just the
			// unrestricted ones. The parenthesis opened here is closed after the permission
			// clauses.
			if (!UserUtils.IsCurrentUserTech())
			{
				where += @" AND KBArticles.ForTechsOnly = 0
						AND hdCategories.ForTechsOnly = 0
						AND (hdCategories.ForSpecificUsers = 0 ";

				if (UserUtils.CurrentUserID != 0)
				{
					where += " OR KBArticles.CategoryID IN (SELECT CategoryID FROM hdCategorySubmitPermissions WHERE UserID = @UserID)";
					queryParams.Add("@UserID", UserUtils.CurrentUserID);

					var cid = UserUtils.CurrentUserInfo.CompanyId;
					if (cid != null)
					{
						where += "OR KBArticles.CategoryID IN (SELECT CategoryID FROM hdCategorySubmitPermissionsByCompany WHERE CompanyID = @CompanyID) ";
						queryParams.Add("@CompanyID", cid.Value);
					}
				}

				where += " ) ";
			}
			else if (!UserUtils.IsCurrentUserAdmin()) // current user is tech
			{
				// Techs who are not admins see tech-only articles only in their allowed
				// categories; admins get no access condition.
				string CatsString = TicketCategories.GetAllowedCategoriesStringForCurrentTech();
				where += $" AND (KBArticles.ForTechsOnly = 0 OR KBArticles.CategoryID IN ({CatsString})) ";
			}


			if (CatId > 0)
			{
				where += " AND KBArticles.CategoryID=@CategoryID ";
				queryParams.Add("@CategoryID", CatId);
			}

			if (!string.IsNullOrEmpty(Query))
			{
				// Splits on spaces and commas, removes duplicates and keeps words of three or more
				// characters, so "how to reset vpn" gives how, reset and vpn. Each word must
				// appear in the subject or the body.
				var words = Query.Split(' ', ',').Distinct().Where(x => x.Length > 2).ToArray();
				if (words.Any())
				{
					List<int> tagIds = new List<int>();
					where += " AND (";
					for (int i = 0; i < words.Length; i++)
					{
						if (i > 0)
							where += " AND ";

						where += $" (KBArticles.Subject LIKE @Query{i} OR KBArticles.Body LIKE @Query{i}) ";
						queryParams.Add($"@Query{i}", "%" + words[i] + "%");

						//add matching tags to weight search
						var tagId = TagUtils.GetTagID(words[i], instanceId);
						if (tagId.HasValue)
							tagIds.Add(tagId.Value);
					}


					// Because AND binds tighter than OR, this adds a second way to match: an
					// article that carries all of the words' tags matches even without the text.
					// If "reset" and "vpn" are tags 5 and 9, articles tagged with both qualify.
					if (tagIds.Count == words.Length)
					{
						//all words match some existing tag, do additional filtering by tag
						where += $@" OR KBArticles.ArticleID IN (SELECT ArticleID FROM KBArticleTags WHERE TagID IN ({String.Join(",", tagIds)}) GROUP BY ArticleID HAVING COUNT(TagID) >= {tagIds.Count} ) ";
					}

					where += " )";
				}
			}

			if (!string.IsNullOrWhiteSpace(SearchTags))
			{
				// An article needs any one of the listed tags; if no tag resolves, no tag
				// condition is added.
				var tags = TagUtils.GetTagsFromTagString(SearchTags, instanceId);

				if (tags.Any())
				{
					where += " AND KBArticles.ArticleID IN (SELECT ArticleID FROM KBArticleTags WHERE ";

					where += tags.Select(x => " TagID=" + x.TagID).Aggregate((x, y) => x + " OR " + y);

					where += ")";
				}
			}

			// All four date bounds are exclusive.
			if (DateCreatedFrom != null)
			{
				where += " AND KBArticles.DateCreated > @DateCreatedFrom ";
				queryParams.Add("@DateCreatedFrom", DateCreatedFrom.Value);
			}

			if (DateCreatedTo != null)
			{
				where += " AND KBArticles.DateCreated < @DateCreatedTo ";
				queryParams.Add("@DateCreatedTo", DateCreatedTo.Value);
			}


			if (DateUpdatedFrom != null)
			{
				where += " AND LastUpdated > @DateUpdatedFrom ";
				queryParams.Add("@DateUpdatedFrom", DateUpdatedFrom.Value);
			}

			if (DateUpdatedTo != null)
			{
				where += " AND LastUpdated < @DateUpdatedTo ";
				queryParams.Add("@DateUpdatedTo", DateUpdatedTo.Value);
			}

			// The query runs only when some condition exists, or when there is search text and
			// full-text search is installed. For example, an admin who searches only "vpn" with no
			// full-text index gets an empty result.
			if (!string.IsNullOrEmpty(where) || (!string.IsNullOrEmpty(Query) && DBUtils.IsFullTextInstalled()))
			{
				where = " WHERE KBArticles.InstanceID=@InstanceID " + where;
				var sql = select + from + where;

				using (SqlConnection cn = DBUtils.GetNewOpenConnection())
				{
					Articles = DBUtils.Query<KBArticleModel>(cn, sql, queryParams);
					// Only searches by non-techs are logged, with the result count and the
					// instance's current date.
					if(!string.IsNullOrEmpty(Query) && !UserUtils.IsCurrentUserTech())
						cn.Execute(@"INSERT INTO KBSearchLog (InstanceID, Date, Query, NumResults) VALUES (@InstanceID, @Date, @Query, @NumResults)", new
						{
							NumResults = Articles.Count(),
							Query = Query,
							Date = DateTimeUtils.GetCurrTime(instanceId).Date,
							InstanceID = instanceId
						});
				}

				// All tags are loaded once and matched to each article in memory.
				var alltags = TagUtils.GetAllTagsAndArticles(instanceId);

				foreach (var a in Articles)
				{
					a.Tags = alltags.Where(t => t.ArticleID == a.ArticleId).Select(at => new Tag { Name = at.Name, TagID = at.TagID }).ToList();
				}
			}
			else
				Articles = Enumerable.Empty<KBArticleModel>();

		}
	}

	public class NewKBArticleModel : IValidatableObject
	{
		[Required]
		public string Subject { get; set; }

		public string Body { get; set; }
		/// <summary>
		/// A CategoryID of 0 fails validation with the localized "specify a category" message.
		/// </summary>
		[Range(1, Int32.MaxValue, ErrorMessageResourceType = typeof(LangStrings), ErrorMessageResourceName = "Please_specify_a_category")]
		public int CategoryID { get; set; }

		public int TicketID { get; set; }

		public string Tags { get; set; }

		public bool ForTechsOnly { get; set; }

		public List<FileAttachment> Attachments { get; set; }

		/// <summary>
		/// Creates the article to get its id, then applies the tag string if one was given, then
		/// adds each attachment in turn.
		/// </summary>
		public async Task<int> CreateArticle(int instanceId)
		{
			int articleid = await KBUtils.CreateKBArticleAsync(instanceId, UserUtils.CurrentUserID, CategoryID, Subject, Body, ForTechsOnly, TicketID);

			if(!string.IsNullOrEmpty(Tags))
				TagUtils.MultitagKbArticle(Tags, instanceId, articleid);

			foreach (var a in Attachments)
				await BusinessLayer.Attachments.AddAttachmentAsync(articleid, UserUtils.CurrentUserID, a);

			return articleid;
		}

		/// <summary>
		/// Fails only when an Attachments list exists but is empty and the body is blank; a null
		/// list passes.
		/// </summary>
		IEnumerable<ValidationResult> IValidatableObject.Validate(ValidationContext validationContext)
		{
			if (Attachments != null && string.IsNullOrWhiteSpace(Body) && !Attachments.Any())
				yield return new ValidationResult("Either body or an attachment should be passed", new string[] { "Body" });
		}
	}

}
