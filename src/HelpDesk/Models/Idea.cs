/*
 * Models for the ideas area: input for a new idea, a paged and filtered list of one instance's
 * ideas, and a single idea with its author, comments and tags. The IdeasListModel constructor
 * builds one string of extra WHERE conditions. It uses that string for a capped SELECT and for a
 * COUNT, so rows and page count follow the same filter, and it then pages the rows in memory.
 * ViewIdeaModel.Create loads the idea row first and fetches author, comments and tags only when
 * that row exists.
 */
#nullable disable

using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;

namespace HelpDesk.Models
{
	/// <summary>
	/// Form input for a new idea; only Subject and Body are required by validation.
	/// </summary>
	public class NewIdeaModel
	{
		[Required]
		public string Subject { get; set; }

		[Required]
		public string Body { get; set; }

		public int TicketId { get; set; }
		public string Tags { get; set; }
	}

	public class IdeasListModel
	{
		/// <summary>
		/// Used both for the TOP cap of the SELECT and for the page count.
		/// </summary>
		public const int PAGE_SIZE = 20;

		public IEnumerable<IdeaInfo> Ideas { get; private set; }

		public bool ShowAll { get; set; }

		public int CurrentPageNumber { get; set; }

		public int PageCount { get; private set; }

		public string SortBy { get; private set; }

		public string FilterBy { get; private set; }

		public string SearchString { get; private set; }

		public int TagID { get; private set; }

		/// <summary>
		/// Stays empty unless the list is unfiltered.
		/// </summary>
		public IEnumerable<Tag> Tags { get; private set; } = Enumerable.Empty<Tag>();

		/// <summary>
		/// The page number is zero-based; null filter, sort and search arguments fall back to the
		/// defaults chosen below.
		/// </summary>
		public IdeasListModel(int instanceId, bool showAll = false, int page = 0, string sortBy = null, string filterBy = null, string searchString = null, int tagId = 0)
		{
			ShowAll = showAll;
			CurrentPageNumber = page;
			SortBy = sortBy;
			FilterBy = filterBy;
			SearchString = searchString ?? "";
			TagID = tagId;

			// The search term applies only when it is longer than two characters. The string keeps
			// its whitespace even when both parts are empty, which the IsNullOrWhiteSpace test
			// further down relies on.
			string query = $@"
						{(SearchString.Length > 2 ? " AND Subject LIKE @SearchString " : "")}
						{(TagID > 0 ? " AND IdeaID in (SELECT IdeaID FROM IdeaTags WHERE TagID=@TagID) " : "")}";

			// The filters are exclusive, so only the first match applies: a status name or number,
			// own ideas, subscribed ideas, ideas under four upvotes, or one author. If none
			// matches and ShowAll is false, Implemented and Declined ideas are hidden.
			if (Enum.TryParse(FilterBy, out IdeaStatus newStatus))
			{
				query += " AND Status=" + (int)newStatus;
			}
			else if (FilterBy == "Own")
			{
				query += " AND UserID=" + UserUtils.CurrentUserID;
			}
			else if (FilterBy == "SubscribedTo")
			{
				query += $" AND IdeaID IN (SELECT IdeaID FROM IdeaSubscribers WHERE UserID={UserUtils.CurrentUserID})";
			}
			else if (FilterBy == "NoUpvotes")
			{
				query += " AND Upvotes<4 ";
			}
			else if (FilterBy?.StartsWith("From") ?? false)
			{
				// "From42" parses to user 42; text after "From" that is not an integer makes
				// int.Parse throw.
				var userId = int.Parse(FilterBy.AsSpan(4), NumberStyles.Integer);
				query += " AND UserID=" + userId;
			}
			else if (!ShowAll)
			{
				query += " AND Status<>" + (int)IdeaStatus.Implemented + " AND Status<>" + (int)IdeaStatus.Declined + " ";
			}

			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			{
				// Reads every row up to the end of the requested page, so page 2 reads TOP 60.
				// "date" sorts newest first, "-date" oldest first, and anything else sorts by
				// upvotes, then newest.
				Ideas = DBUtils.Query<IdeaInfo>(cn, $@"SELECT TOP {PAGE_SIZE * (CurrentPageNumber + 1)} IdeaID, Subject, Upvotes, IdeaDate, Status
						FROM Ideas WHERE InstanceID=@instanceId {query}
						ORDER BY " + (sortBy == "date" ? "IdeaDate DESC"
						: (sortBy == "-date" ? "IdeaDate ASC"
						: "Upvotes DESC, IdeaDate DESC")), new { instanceId = instanceId, SearchString = "%" + SearchString + "%", TagID = TagID });
				// Counts with the same conditions and parameters, so PageCount matches the
				// filtered list.
				var NumberOfRecords = cn.ExecuteScalar<int>(
					"SELECT COUNT(*) FROM Ideas WHERE InstanceID=@instanceId " + query, new { instanceId = instanceId,
								SearchString = "%" + SearchString + "%", TagID = TagID });

				// 45 matches give 44/20+1 = 3 pages and 40 give 2; zero matches give -1/20+1 = 1,
				// because integer division truncates toward zero.
				PageCount = (NumberOfRecords - 1) / PAGE_SIZE + 1;
				Ideas = Ideas.GetPage(PAGE_SIZE, CurrentPageNumber).ToList();


				// Tags are loaded only when no condition was added, and only tags that some idea
				// actually uses.
				if (string.IsNullOrWhiteSpace(query))
				{
					Tags = DBUtils.Query<Tag>(cn, @"SELECT TagID, Name FROM hdTags WHERE InstanceID=@instanceId AND TagID IN (SELECT TagID FROM IdeaTags)",
					new { instanceId = instanceId });
				}
			}
		}
	}

	/// <summary>
	/// One idea with its author, comments and tags; instances are built through Create.
	/// </summary>
	public class ViewIdeaModel : IdeaInfo
	{
		public UserInfo User { get; set; }
		public IEnumerable<IdeaComment> Comments { get; private set; } = Enumerable.Empty<IdeaComment>();

		public IEnumerable<Tag> Tags { get; private set; }

		private ViewIdeaModel() { }

		/// <summary>
		/// Returns null when no idea has this id within the instance; otherwise it fills User,
		/// Comments and Tags.
		/// </summary>
		public static ViewIdeaModel Create(int ideaId, int instanceId)
		{
			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			{
				ViewIdeaModel model = DBUtils.Query<ViewIdeaModel>(cn, @"SELECT IdeaID, Subject, Upvotes, IdeaDate, Status, Body, UserID FROM Ideas WHERE IdeaID=@ideaId AND InstanceID=@instanceId",
					new { ideaId = ideaId, instanceId = instanceId }).FirstOrDefault();

				if (model != null)
				{
					model.User = UserUtils.GetUserInfoById(model.UserID);

					// The inner join leaves out comments whose user has no hdUsers row; comments
					// come in CommentID order.
					model.Comments = DBUtils.Query<IdeaComment>(cn, @"SELECT CommentID, IdeaComments.UserID, Body, CommentDate, ForTechsOnly, Email, UserName, FirstName, LastName
						FROM IdeaComments JOIN hdUsers ON IdeaComments.UserID=hdUsers.UserID
						WHERE IdeaID=@ideaId ORDER BY CommentID",
						new { ideaId = ideaId });

					model.Tags = TagUtils.GetIdeaTags(ideaId);
				}
				return model;

			}
		}
	}

	/// <summary>
	/// One comment row, with the author's name and email fields taken from hdUsers by the join in
	/// ViewIdeaModel.Create.
	/// </summary>
	public class IdeaComment
	{
		/// <summary>
		/// CommentID
		/// </summary>
		public int CommentID { get; set; }

		/// <summary>
		/// Body
		/// </summary>
		public string Body { get; set; }

		/// <summary>
		/// UserID
		/// </summary>
		public int UserID { get; set; }

		/// <summary>
		/// CommentDate
		/// </summary>
		public DateTime CommentDate { get; set; }

		/// <summary>
		/// ForTechsOnly
		/// </summary>
		public bool ForTechsOnly { get; set; }

		public string UserName { get; set; }
		public string Email { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
	}
}
