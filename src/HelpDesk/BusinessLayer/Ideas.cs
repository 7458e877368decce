/*
 * Stores feature ideas posted to a per-instance forum in SQL through Dapper, together with their
 * comments, upvotes, status and subscribers, and each method opens and disposes its own
 * connection. Posting an idea or a comment sanitizes the body, inserts the row, subscribes the
 * author and then, if the instance has email notifications on, mails a link to the idea. New ideas
 * go to admins; comments and status changes go to subscribers plus the idea's author. In each of
 * these mails the user who caused the change and users with SendEmail off are left out. Deleting
 * an idea removes its comments, subscribers and tags before the idea row.
 */
using System.Net;
using Dapper;

namespace HelpDesk.BusinessLayer;

public static class Ideas
{
    /// <summary>
    /// Returns 0 without writing anything when userId is 0 or both subject and body are empty;
    /// otherwise it returns the new IdeaID. skipNotification suppresses only the admin email, not
    /// the author's subscription.
    /// </summary>
    public static async Task<int> AddIdea(int instanceId, string subject, string body, int userId, bool skipNotification = false)
    {
        if (userId == 0 || (string.IsNullOrEmpty(subject) && string.IsNullOrEmpty(body)))
            return 0;

        // Only the body is sanitized before storage; the subject is stored as given and
        // HTML-encoded only where it is placed into the email.
        body = StringUtils.SanitizeHtml(body, htmlDecode: false, encodeHTML: true);

        int newIdeaId;

        using (var conn = DBUtils.GetNewOpenConnection())
        {
            // The INSERT and the SCOPE_IDENTITY select run as one batch, so the id returned
            // belongs to the row just inserted. IdeaDate comes from the instance's clock via
            // DateTimeUtils.
            newIdeaId = conn.ExecuteScalar<int>(@"INSERT INTO Ideas (UserID, Subject, Body, InstanceID, IdeaDate)
					VALUES (@userId, @subject, @body, @instanceId, @IdeaDate)
					SELECT CAST(SCOPE_IDENTITY() as int)", new
            {
                userId,
                instanceId,
                subject,
                body,
                IdeaDate = DateTimeUtils.GetCurrTime(instanceId)
            });
        }

        //subscribe for future updates
        AddIdeaSubscriber(userId, newIdeaId);

        //notify admins
        if (!skipNotification)
        {
            var instanceInfo = Settings.Get(instanceId);
            if (instanceInfo.EmailNotificationsEnabled)
            {
                // The poster is dropped from the admin list, so an admin who posts an idea is not
                // mailed about it.
                var emailTo = UserUtils.GetAdminUsers(instanceId).Where(a => a.SendEmail && a.UserID != userId).Select(a => a.Email).ToArray();
                var userName = UserUtils.GetUserFullName(userId);
                var link = VariousUtils.GetApplicationURL(instanceId) + "Ideas/" + newIdeaId;
                // Sent after the connection is disposed, so the idea row and subscription are
                // already written when sending starts.
                await SendMail.SendAsync(emailTo, instanceInfo.Title + ": new idea posted", $"A new idea has been posted to the forum - <b>{WebUtility.HtmlEncode(subject)}</b> by <b>{WebUtility.HtmlEncode(userName)}</b> - please review it here: <a href='{link}'>{link}</a>", instanceId);
            }
        }

        return newIdeaId;
    }

    /// <summary>
    /// Returns null when no row matches; Body is not selected here, unlike GetIdeaInfoWithBody.
    /// </summary>
    public static IdeaInfo GetIdeaInfo(int ideaId)
    {
        using var conn = DBUtils.GetNewOpenConnection();
        return conn.Query<IdeaInfo>(@"SELECT IdeaID, InstanceID, Subject, Upvotes, IdeaDate, Status, UserID FROM Ideas WHERE IdeaID=@ideaId", new { ideaId }).FirstOrDefault();
    }

    public static int GetIdeaCount(int userId)
    {
        using var conn = DBUtils.GetNewOpenConnection();
        return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Ideas WHERE UserID=@userId", new { userId });
    }

    public static IdeaInfo GetIdeaInfoWithBody(int ideaId)
    {
        using var conn = DBUtils.GetNewOpenConnection();
        return conn.Query<IdeaInfo>(@"SELECT IdeaID, InstanceID, Subject, Upvotes, IdeaDate, Status, UserID, Body FROM Ideas WHERE IdeaID=@ideaId", new { ideaId }).FirstOrDefault();
    }

    /// <summary>
    /// Returns 0 for a null or whitespace body or an unknown idea. Note that the whitespace check
    /// runs on the raw body, before sanitizing.
    /// </summary>
    public static async Task<int> AddIdeaComment(int ideaId, int instanceId, string body, int userId, bool forTechsOnly)
    {
        if (string.IsNullOrWhiteSpace(body))
            return 0;

        body = StringUtils.SanitizeHtml(body, htmlDecode: false, encodeHTML: true);
        var idea = GetIdeaInfo(ideaId);
        if (idea == null) return 0;

        int commentId;
        using (var conn = DBUtils.GetNewOpenConnection())
        {
            commentId = conn.ExecuteScalar<int>(@"INSERT INTO IdeaComments (IdeaID, UserID, Body, CommentDate, ForTechsOnly)
					VALUES (@ideaId, @userId, @body, @CommentDate, @forTechsOnly)
					SELECT CAST(SCOPE_IDENTITY() as int)", new
            {
                ideaId,
                userId,
                body,
                CommentDate = DateTimeUtils.GetCurrTime(instanceId),
                forTechsOnly
            });
        }

        //subscribe for future updates
        AddIdeaSubscriber(userId, ideaId);

        var instanceInfo = Settings.Get(instanceId);
        if (instanceInfo.EmailNotificationsEnabled)
        {
            // With forTechsOnly, subscribers are limited to admins and users with category
            // permissions. The author lookup can yield null, which the Where clause filters out.
            var allEmails = GetIdeaSubscribers(ideaId, forTechsOnly).Concat(new[] { UserUtils.GetUserInfoById(idea.UserID) })
                .Where(u => u != null && u.UserID != userId && u.SendEmail)
                .Select(u => u.Email).ToArray();

            var fullIdeaLink = VariousUtils.GetApplicationURL(instanceId) + "Ideas/" + ideaId;
            await SendMail.SendAsync(allEmails, instanceInfo.Title + ": idea updated", $"The idea you're following on our forum - <b>{WebUtility.HtmlEncode(idea.Subject)}</b> - has just been updated, please review the new comment here: <a href='{fullIdeaLink}'>{fullIdeaLink}</a>", instanceId);
        }

        return commentId;
    }

    /// <summary>
    /// Logged-in voters are tracked by user id and anonymous ones (userId 0) by a hash of the IP.
    /// Each kind is kept as a comma-separated string column on the Ideas row, and a repeat vote
    /// returns without any change.
    /// </summary>
    public static void Upvote(int ideaId, int userId, string ipAddress)
    {
        using var conn = DBUtils.GetNewOpenConnection();
        // Returns early when the idea does not exist, so nothing is updated.
        var upvotes = conn.Query("SELECT UpvoteUserIds, UpvoteIpHashes FROM Ideas WHERE IdeaID=@ideaId", new { ideaId }).AsList();
        if (upvotes.Count == 0)
            return;

        // Null columns are treated as empty lists.
        string voterUsers = upvotes[0].UpvoteUserIds ?? "";
        string voterIpHashes = upvotes[0].UpvoteIpHashes ?? "";
        var votedUsersSet = new HashSet<int>(voterUsers.StringToIntArray());
        var votedIpHashesSet = new HashSet<int>(voterIpHashes.StringToIntArray());

        if (userId != 0 && votedUsersSet.Contains(userId))
            return;

        // Anonymous votes are keyed by string.GetHashCode of the IP text.
        if (userId == 0 && votedIpHashesSet.Contains(ipAddress.GetHashCode()))
            return; //already voted with the same ip?

        if (userId != 0) //is logged in? add him to the list
            voterUsers += "," + userId;

        // Every append adds a leading comma, so the list starts with ','. Trimming drops one entry
        // at a time from the front until the length is at most 1000, e.g. ",5,17" becomes "5,17"
        // and then "17". Voters trimmed away this way are no longer recognised and can vote again.
        while (voterUsers.Length > 1000) //aprox 200 users
            voterUsers = voterUsers[(voterUsers.IndexOf(',') + 1)..];

        if (userId == 0) //same with the ip hash
            voterIpHashes += "," + ipAddress.GetHashCode();

        while (voterIpHashes.Length > 1000) //aprox 200 users
            voterIpHashes = voterIpHashes[(voterIpHashes.IndexOf(',') + 1)..];

        // Upvotes is incremented in SQL, while both lists are written back in full from the
        // strings built above.
        conn.Execute("UPDATE Ideas SET Upvotes = Upvotes+1, UpvoteUserIds=@strUsers, UpvoteIpHashes=@strIpHashes WHERE IdeaID=@ideaId", new { ideaId, strUsers = voterUsers, strIpHashes = voterIpHashes });
    }

    /// <summary>
    /// Child rows in IdeaComments, IdeaSubscribers and IdeaTags are removed before the Ideas row
    /// itself.
    /// </summary>
    public static void Delete(int ideaId)
    {
        using var conn = DBUtils.GetNewOpenConnection();

        conn.Execute("DELETE FROM IdeaComments WHERE IdeaID=@ideaId", new { ideaId });
        conn.Execute("DELETE FROM IdeaSubscribers WHERE IdeaID=@ideaId", new { ideaId });
        conn.Execute("DELETE FROM IdeaTags WHERE IdeaID=@ideaId", new { ideaId });
        conn.Execute("DELETE FROM Ideas WHERE IdeaID=@ideaId", new { ideaId });
    }

    /// <summary>
    /// Does nothing for an unknown idea. The status is stored as its integer enum value.
    /// </summary>
    public static async Task SetStatus(int ideaId, IdeaStatus status, int changeUserId)
    {
        var idea = GetIdeaInfo(ideaId);
        if (idea == null)
            return;

        using (var conn = DBUtils.GetNewOpenConnection())
        {
            conn.Execute("UPDATE Ideas SET Status=@status WHERE IdeaID=@ideaId", new { ideaId, status = (int)status });
        }

        var instanceInfo = Settings.Get(idea.InstanceID);
        // A change to Declined is saved without sending any mail.
        if (status != IdeaStatus.Declined && instanceInfo.EmailNotificationsEnabled)
        {
            var allEmails = GetIdeaSubscribers(ideaId, returnTechsOnly: false).Concat(new[] { UserUtils.GetUserInfoById(idea.UserID) })
                .Where(u => u != null && u.UserID != changeUserId && u.SendEmail)
                .Select(u => u.Email).ToArray();

            var fullIdeaLink = VariousUtils.GetApplicationURL(idea.InstanceID) + "Ideas/" + ideaId;
            // The status name shown in the mail comes from its enum description.
            await SendMail.SendAsync(allEmails, instanceInfo.Title + ": idea status update", $"The idea you're following has changed its status. <b>{WebUtility.HtmlEncode(idea.Subject)}</b> - has been moved to <b>{status.GetEnumDescription()}</b> <a href='{fullIdeaLink}'>{fullIdeaLink}</a>", idea.InstanceID);
        }
    }

    public static void AddIdeaSubscriber(int userId, int ideaId)
    {
        using var conn = DBUtils.GetNewOpenConnection();
        // The existence check and the insert run in one batch, keeping a single row per user and
        // idea, so posting and commenting repeatedly do not add duplicates.
        conn.Execute(@"if not exists (SELECT UserID FROM IdeaSubscribers WHERE UserID=@userId and IdeaID=@ideaId)
					INSERT INTO IdeaSubscribers (IdeaID, UserID) VALUES (@ideaId, @userId)", new { ideaId, userId });
    }

    public static void RemoveIdeaSubscriber(int userId, int ideaId)
    {
        using var conn = DBUtils.GetNewOpenConnection();
        conn.Execute("DELETE FROM IdeaSubscribers WHERE IdeaID=@ideaId AND UserID=@userId", new { ideaId, userId });
    }

    public static bool IsUserSubscribedToIdea(int userId, int ideaId)
    {
        // Anonymous users (userId 0) are never subscribed.
        if (userId == 0) return false;
        using var conn = DBUtils.GetNewOpenConnection();
        // ExecuteScalar yields 0 when no row is found, which cannot equal the nonzero userId, so
        // the comparison gives false.
        var subsUsername = conn.ExecuteScalar<int>("SELECT UserID FROM IdeaSubscribers WHERE IdeaID=@ideaId AND UserID=@userId", new { ideaId, userId });
        return subsUsername == userId;
    }

    /// <summary>
    /// Get all potential email receivers for this idea
    /// </summary>
    public static IEnumerable<UserInfo> GetIdeaSubscribers(int ideaId, bool returnTechsOnly)
    {
        using var conn = DBUtils.GetNewOpenConnection();
        var techsCondition = "";
        if (returnTechsOnly)
        {
            // Counts as a tech any administrator, or any user with at least one row in
            // hdCategoryPermissions, whatever the category.
            techsCondition = " AND (hdUsers.IsAdministrator=1 OR hdUsers.UserID IN (SELECT UserID FROM hdCategoryPermissions)) ";
        }

        // Users with SendEmail off are excluded in SQL. Dapper's Query buffers by default, so the
        // rows are read before the connection is disposed.
        return conn.Query<UserInfo>(@"SELECT hdUsers.UserID, hdUsers.Username, hdUsers.Email, hdUsers.SendEmail
					FROM IdeaSubscribers JOIN hdUsers ON hdUsers.UserID = IdeaSubscribers.UserID
					WHERE IdeaSubscribers.IdeaID=@ideaId AND hdUsers.SendEmail=1" + techsCondition, new { ideaId });
    }

    /// <summary>
    /// Maps five statuses to CSS badge classes; any other value gets an empty string.
    /// </summary>
    public static string GetCssBadgeByStatus(IdeaStatus status)
    {
        if (status == IdeaStatus.New)
            return "new-badge";

        if (status == IdeaStatus.Implemented)
            return "tech-badge";

        if (status == IdeaStatus.Declined)
            return "closed-badge";

        if (status == IdeaStatus.Considering)
            return "cust-badge";

        if (status == IdeaStatus.InProgress)
            return "fortech-badge";

        return "";
    }

    public static void DeleteComment(int commentId, int ideaId)
    {
        using (var conn = DBUtils.GetNewOpenConnection())
        {
            // Both ids must match, so a comment id paired with the wrong idea deletes nothing.
            conn.Execute("DELETE FROM IdeaComments WHERE IdeaID=@ideaId AND CommentID=@commentId", new { ideaId, commentId });
        }
    }
}
