/*
 * Gathers what a ticket's comment thread needs: ticket header fields from a ViewTicketModel or
 * from a query on hdIssues, the comments visible to the current user with the newest first, the
 * attachments matched to each comment, and the subscriber list. The main constructor does all of
 * this loading in sequence, and GetComments can also be called on its own. A second constructor
 * wraps a single comment, and GetUserNameByEmail memoizes name lookups per model instance.
 */
using HelpDesk.BusinessLayer;

using Jitbit.Utils;
using Dapper;

namespace HelpDesk.Models
{
    public class TicketCommentsModel
    {
        public List<TicketComment> Comments { get; private set; }
        public IEnumerable<UserInfo> Subscribers { get; private set; }
        public bool IsSubscriberOfThisIssue { get; private set; }
        public int TicketId { get; private set; }
        public int StatusId { get; private set; }
        public int TicketFromUserId { get; private set; }
        public int? TicketAssigneeUserId { get; private set; }
        public int CategoryID { get; private set; }
        public DateTime LastUpdated { get; private set; }
        private IEnumerable<FileAttachment> Attachments { get; set; }
        public bool IsCurrentUserTechInThisCategory { get; private set; }
        /// <summary>
        /// Scopes GetUserNameByEmail lookups; either constructor sets it.
        /// </summary>
        private int _instanceId;

        public TicketCommentsModel(int ticketId, IEnumerable<FileAttachment> attachments, ViewTicketModel viewTicketModel = null, int startingFromCommentId = 0, IEnumerable<UserInfo> preCachedSubscibers = null)
        {
            TicketId = ticketId;

            if (viewTicketModel != null)
            {
                TicketFromUserId = viewTicketModel.UserID;
                StatusId = viewTicketModel.StatusID;
                CategoryID = viewTicketModel.CategoryID;
                LastUpdated = viewTicketModel.LastUpdated;
                IsCurrentUserTechInThisCategory = viewTicketModel.IsCurrentUserTechInThisCategory;
                TicketAssigneeUserId = viewTicketModel.AssignedToUserID;
                _instanceId = viewTicketModel.InstanceID;
            }
            else
            {
                TicketBasicInfo ticket;
                using (var conn = DBUtils.GetNewOpenConnection())
                {
                    ticket = DBUtils.Query<TicketBasicInfo>(conn, "SELECT UserID, StatusID, CategoryID, LastUpdated, AssignedToUserID, InstanceID FROM hdIssues WHERE IssueID=@IssueID",
                        new { IssueID = ticketId }).FirstOrDefault();
                }

                // For an unknown ticket the constructor stops here, so Comments, Attachments and
                // Subscribers stay null.
                if (ticket == null)
                {
                    return;
                }

                TicketFromUserId = ticket.UserID;
                StatusId = ticket.StatusID;
                CategoryID = ticket.CategoryID;
                LastUpdated = ticket.LastUpdated;
                // Admins count as techs of every category for comment visibility.
                IsCurrentUserTechInThisCategory = UserUtils.IsCurrentUserAdmin() || TicketCategories.IsTechInCategory(UserUtils.CurrentUserID, CategoryID);
                TicketAssigneeUserId = ticket.AssignedToUserID;
                _instanceId = ticket.InstanceID;
            }

            Comments = GetComments(ticketId, IsCurrentUserTechInThisCategory, startingFromCommentId);

            Attachments = attachments;

            // Attachments with CommentID 0 belong to no comment and land under key 0, which is
            // used below for the original-email files. ToDictionary throws if two attachments
            // share a FileID.
            var attachmentsLookup = Attachments.ToLookup(a => a.CommentID);
            var attachmentDictionary = Attachments.ToDictionary(a => a.FileID);

            if (Attachments.Any())
            {
                List<(int FileID, int CommentID)> duplicateFileCommentIds;
                using (var conn = DBUtils.GetNewOpenConnection())
                {
                    // DuplicateFiles links a file to further comments, so one attachment can
                    // appear under several comments. Only the first 500 file IDs are sent.
                    duplicateFileCommentIds = DBUtils.Query<(int FileID, int CommentID)>(conn, "SELECT FileID, CommentID FROM DuplicateFiles WHERE FileID IN @files", new { files = Attachments.Select(a => a.FileID).Take(500).ToArray() });
                }

                // Comments are ordered by CommentID descending, so the last element is the oldest
                // comment; the value is 0 when there are no comments.
                var lastCommentId = Comments.LastOrDefault()?.CommentID ?? 0;

                // Only the first 200 (newest) comments get attachments; the rest keep the empty
                // default list. With more than 200 comments, the oldest comment, and so the
                // original-email step, is not reached.
                foreach (var comment in Comments.Take(200))
                {
                    var commentId = comment.CommentID;
                    // Combines the comment's own attachments with duplicates mapped to it. For
                    // example, file 9 owned by comment 3 and listed in DuplicateFiles for comment
                    // 5 shows under both comments.
                    comment.Attachments = attachmentsLookup[comment.CommentID]
                        .Concat(attachmentDictionary.GetMultiple(duplicateFileCommentIds.Where(dupf => dupf.CommentID == commentId).Select(dupf => dupf.FileID)));

                    //set the CommentDate and CommentIsSystem properties for attachments
                    foreach (var attachment in comment.Attachments)
                    {
                        attachment.CommentDate = comment.CommentDate;
                        attachment.CommentIsSystem = comment.IsSystem;
                    }

                    //At the very end (oldest comment) - attach the original email files too
                    if (comment.CommentID == lastCommentId)
                    {
                        // Only hidden, unlinked files whose names start with "OriginalEmail" are
                        // added, using an ordinal, case-sensitive match.
                        comment.Attachments = comment.Attachments.Concat(
                            attachmentsLookup[0].Where(att => att.HiddenFromTickets && att.FileName.StartsWith("OriginalEmail", StringComparison.Ordinal)));
                    }
                }
            }

            Subscribers = preCachedSubscibers ?? TicketSubscribers.GetTicketSubscribersWithTechStatus(ticketId, CategoryID);
            IsSubscriberOfThisIssue = Subscribers.Select(x => x.UserID).Contains(UserUtils.CurrentUserID);
        }

        /// <summary>
        /// Builds the SQL by appending filters. Users who are not techs in the category see public
        /// comments plus their own non-system tech-only ones. A non-zero startingFromCommentId
        /// returns only comments with higher IDs. All three parameters are always bound, even when
        /// a filter is not appended.
        /// </summary>
        public static List<TicketComment> GetComments(int ticketId, bool isCurrentUserTechInThisCategory, int startingFromCommentId = 0)
        {
            string sql = @"SELECT hdComments.IssueID, hdComments.CommentID, hdComments.CommentDate, hdComments.Body, hdComments.ForTechsOnly,
						hdUsers.UserName, hdComments.UserID, hdUsers.FirstName, hdUsers.LastName, hdComments.IsSystem, hdUsers.Email,
						hdComments.Recipients, hdComments.EmailHeaders, hdComments.BouncedRecipients, hdComments.BounceReason
					FROM hdComments WITH (NOLOCK)
					LEFT OUTER JOIN hdUsers WITH (NOLOCK) ON hdComments.UserID = hdUsers.UserID
					WHERE hdComments.IssueID=@IssueID ";

            if (!isCurrentUserTechInThisCategory)
            {
                sql += " AND (hdComments.ForTechsOnly = 0 OR (hdComments.ForTechsOnly = 1 AND hdComments.UserID = @userID AND hdComments.IsSystem = 0))";
            }

            if (startingFromCommentId != 0)
            {
                sql += " AND hdComments.CommentID > @startingFromCommentId ";
            }

            sql += "ORDER BY CommentID DESC";

            using (var conn = DBUtils.GetNewOpenConnection())
            {
                return DBUtils.Query<TicketComment>(conn, sql, new Params
                {
                    ["IssueID"] = ticketId,
                    ["userID"] = UserUtils.CurrentUserID,
                    ["startingFromCommentId"] = startingFromCommentId
                }).AsList();
            }
        }

        /// <summary>
        /// Single-comment model: the ticket fields keep their defaults, and null subscribers become
        /// an empty sequence.
        /// </summary>
        public TicketCommentsModel(TicketComment comment, IEnumerable<UserInfo> subscribers)
        {
            _instanceId = comment.InstanceID;
            Comments = new List<TicketComment>(new[] { comment });
            Subscribers = subscribers ?? Enumerable.Empty<UserInfo>();
        }

        /// <summary>
        /// The cache lives as long as this model. Null names are cached too, and a null email
        /// throws from the dictionary.
        /// </summary>
        private Dictionary<string, string> _userNames = new Dictionary<string, string>();
        public string GetUserNameByEmail(string email)
        {
            if (_userNames.TryGetValue(email, out var name))
            {
                return name;
            }

            name = UserUtils.GetUserNameByEmail(email, _instanceId);
            _userNames.Add(email, name);
            return name;
        }
    }
}
