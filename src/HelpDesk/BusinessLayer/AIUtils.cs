/*
 * Sends help-desk data to an external AI service, deriving every endpoint from one configured URL
 * by replacing its "/keywords/extract" segment: image screening, similar-article lookup, article
 * indexing and index deletion. Each public method returns early with false, an empty string or
 * nothing when that URL is empty, and most also skip work on single-instance installs or while the
 * app is starting or shutting down. The reindex job reads unindexed knowledge-base articles, posts
 * them one at a time and writes the GPTIndexed flag back, so later runs resume where earlier ones
 * stopped.
 */
using Dapper;
using Jitbit.Utils;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
    public static class AIUtils
    {
        /// <summary>
        /// Static initializers run once, when the class is first used, so these settings keep the
        /// values they had then for the life of the process.
        /// </summary>
        private static string _AIUrl = Startup.StaticConfiguration["AIUrl"];
        private static string _AIKey = Startup.StaticConfiguration["AIKey"];
        /// <summary>
        /// Passed as the timeout argument of every request in this class.
        /// </summary>
        private static int _timeout = 60000;
        /// <summary>
        /// One completed task is shared by every early exit, so skipped calls do not allocate a new
        /// task.
        /// </summary>
        private static readonly Task<string> _emptyStringResult = Task.FromResult("");

        public class AISimilarArticles
        {
            public int[] Result { get; set; }
        }

        /// <summary>
        /// Returns true only when the service replies with something other than "NONE"; every
        /// failed guard and every exception gives false.
        /// </summary>
        public static async Task<bool> IsSocialGarbageImage(string filename, MemoryStream filedata)
        {
            if (string.IsNullOrEmpty(_AIUrl))
                return false;

            // Do not perform AI checks during app startup
            if (Jitbit.Utils.Instance.IsMultiInstanceApp && Startup.IsAppStartingOrShuttingDown())
                return false;

            if (string.IsNullOrEmpty(filename) || filedata == null || filedata.Length == 0)
                return false;

            // The extension check is case-sensitive, so "PHOTO.PNG" returns false without a
            // request.
            if (!(filename.EndsWith(".png") || filename.EndsWith(".jpg") || filename.EndsWith(".jpeg")))
                return false;

            // Only images of at most 7000 bytes are sent: a 6500-byte file is posted, while a
            // 7001-byte file returns false.
            if (filedata.Length > 7000)
                return false;


            // For example, a configured ".../keywords/extract" becomes ".../image".
            var apiUrl = _AIUrl.Replace("/keywords/extract", "/image");

            // StreamContent reads from the current position, so without this rewind a stream the
            // caller has just written would upload an empty body.
            filedata.Seek(0, SeekOrigin.Begin);
            var multipartContent = new MultipartFormDataContent("N9VRQSH0KS");
            var streamContent = new StreamContent(filedata);
            // The image is sent as the form field "file", with its original filename.
            multipartContent.Add(streamContent, "file", filename);

            try
            {
                var result = await JitbitHttpClient.SendAsync(new HttpMessage()
                {
                    RequestUri = new Uri(apiUrl),
                    Method = HttpMethod.Post,
                    Headers = { { "x-api-key", _AIKey } },
                    Content = multipartContent
                }, _timeout);

                // Any reply other than exactly "NONE", including an empty one, counts as a
                // positive match.
                if (result != "NONE")
                    return true;
            }
            catch (Exception ex)
            {
                // The error is reported and swallowed, then control falls through to return false.
                ExceptionHandler.SendErrorReport(ex);
            }

            return false;
        }

        /// <summary>
        /// Not async: the HTTP task is handed straight back, so the caller awaits the raw response
        /// string and sees any exception from the request itself.
        /// </summary>
        public static Task<string> GetSimilarArticleIds(string text, int instanceId, bool useLocalModel)
        {
            if (string.IsNullOrEmpty(_AIUrl))
                return _emptyStringResult;

            // Do not perform AI checks during app startup
            if (Jitbit.Utils.Instance.IsMultiInstanceApp && Startup.IsAppStartingOrShuttingDown())
                return _emptyStringResult;

            // Markup is stripped before the length check, so HTML tags do not count toward the
            // limit.
            text = StringUtils.StripHTMLFast(text); //remove noise

            // The limit applies to the stripped text: 20001 characters returns an empty result
            // without calling the service.
            if(text.Length > 20000) //too long GPT will fail and return nothing, skip the call
                return _emptyStringResult;

            var apiUrl = _AIUrl.Replace("/keywords/extract", "/similar");

            return JitbitHttpClient.SendAsync(new HttpMessage()
            {
                RequestUri = new Uri(apiUrl),
                Method = HttpMethod.Post,
                Headers = { { "x-api-key", _AIKey } },
                Content = new StringContent(
                    new JsonObject
                    {
                        ["query"] = text,
                        ["instanceId"] = instanceId,
                        ["useLocalModel"] = useLocalModel,
                    }.ToString(),
                    Encoding.UTF8,
                    "application/json")
            }, _timeout);
        }

        /// <summary>
        /// Runs two passes of at most 100 articles each, first for instances with the AI
        /// integration and KB option enabled, then for all others. Each pass marks a different
        /// model flag.
        /// </summary>
        public static async Task KBGPTReindexJob(CancellationToken cancellationToken)
        {
            if (!Jitbit.Utils.Instance.IsMultiInstanceApp)
                return;

            if (string.IsNullOrEmpty(_AIUrl))
                return;

            await ProcessArticles(false, cancellationToken);
            await ProcessArticles(true, cancellationToken);
        }

        private static async Task ProcessArticles(bool useLocalModel, CancellationToken cancellationToken)
        {
            // Selects unindexed articles from instances that have the KB enabled and belong to
            // non-trial customers, skipping one test account. Flipping between IN and NOT IN puts
            // every instance's articles in exactly one of the two passes.
            var query = @"
			SELECT TOP 100 KBArticles.InstanceID, ArticleID, Subject, Body
			FROM KBArticles
			JOIN hdSettings ON KBArticles.InstanceID=hdSettings.InstanceID
			JOIN Instances ON KBArticles.InstanceID = Instances.InstanceID
			JOIN jitbit_web.dbo.AllowedHostedServices on AllowedHostedServices.CustomerID = Instances.CustomerID
			JOIN hdUsers on KBArticles.CreatedByUserID = hdUsers.UserID
			WHERE GPTIndexed=0 AND hdSettings.DisableKB=0 AND AllowedHostedServices.IsTrial = 0 AND hdUsers.UserName <> 'Jitbit Test User' AND KBArticles.InstanceID " + (useLocalModel ? "NOT IN" : "IN") + @" 
			(SELECT InstanceID FROM Integrations WHERE GPTEnabled=1 AND GPTIncludeKB=1)";

            IEnumerable<KBArticle> rows;
            // Dapper's Query buffers its results by default, so the rows are fully read before the
            // connection is disposed.
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                rows = conn.Query<KBArticle>(query);
            }

            var url = _AIUrl.Replace("/keywords/extract", "/index_article");

            foreach (var article in rows)
            {
                // Cancellation is checked only between articles. Articles not yet sent keep
                // GPTIndexed=0, so the next run picks them up.
                if (cancellationToken.IsCancellationRequested)
                    return; //we run called every minute, halt, we need to prioritize the current calls

                // The indexed text is the subject, a newline, then the body converted from BBCode
                // to HTML and stripped to plain text.
                var payload = new JsonObject
                {
                    ["instanceId"] = article.InstanceID,
                    ["articleId"] = article.ArticleId,
                    ["body"] = article.Subject + "\n" + StringUtils.StripHTMLFast(StringUtils.BBCode2HTML(article.Body, "")),
                    ["useLocalModel"] = useLocalModel
                };

                try
                {
                    var result = await JitbitHttpClient.SendAsync(
                        new HttpMessage()
                        {
                            RequestUri = new Uri(url + "?articleId=" + article.ArticleId.ToString()),
                            Method = HttpMethod.Post,
                            Headers = { { "x-api-key", _AIKey } },
                            Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json")
                        }, _timeout);

                    using (var conn = DBUtils.GetNewOpenConnection())
                    {
                        // This reply resets every article of the instance to unindexed and ends
                        // this pass, so a later run reindexes the whole instance. The second pass
                        // in KBGPTReindexJob still runs.
                        if (result == "wrong_dimensions")
                        {
                            // Mark all articles for this instance for reindexing
                            conn.Execute("UPDATE KBArticles SET GPTIndexed=0 WHERE InstanceID=@InstanceID", new { article.InstanceID });
                            return;
                        }
                        else
                        {
                            // Mark this article as successfully indexed
                            conn.Execute("UPDATE KBArticles SET GPTIndexed=1 WHERE ArticleID=@ArticleID", new { article.ArticleId });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After a failure the loop moves to the next article, and this one stays
                    // unindexed so a later run retries it.
                    ExceptionHandler.SendErrorReport($"Error indexing KB, article {article.ArticleId}", ex);
                }
            }
        }

        /// <summary>
        /// Removes a single article from the chosen model's index. It does not change GPTIndexed.
        /// </summary>
        public static async Task KBGPTDeleteIndex(int articleId, int instanceId, bool useLocalModel)
        {
            if (!Jitbit.Utils.Instance.IsMultiInstanceApp)
                return;

            if (string.IsNullOrEmpty(_AIUrl))
                return;

            var deleteIndexUrl = _AIUrl.Replace("/keywords/extract", "/delete_article");
            var payload = new JsonObject
            {
                ["articleId"] = articleId,
                ["instanceId"] = instanceId,
                ["useLocalModel"] = useLocalModel
            };
            try
            {
                await JitbitHttpClient.SendAsync(
                    new HttpMessage()
                    {
                        RequestUri = new Uri(deleteIndexUrl),
                        Method = HttpMethod.Post,
                        Headers = { { "x-api-key", _AIKey } },
                        Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json")
                    }, _timeout);
            }
            catch (Exception ex)
            {
                ExceptionHandler.SendErrorReport(ex);
            }
        }

        /// <summary>
        /// Drops the instance's whole collection with a GET request, then sets every article of
        /// that instance back to unindexed so the reindex job can add them again.
        /// </summary>
        public static async Task KBGPTDeleteIndexForInstance(int instanceId)
        {
            if (!Jitbit.Utils.Instance.IsMultiInstanceApp)
                return;

            if (string.IsNullOrEmpty(_AIUrl))
                return;

            var deleteIndexUrl = _AIUrl.Replace("/keywords/extract", "/delete_collection");
            try
            {
                await JitbitHttpClient.SendAsync(
                    new HttpMessage()
                    {
                        RequestUri = new Uri(deleteIndexUrl + "?instanceId=" + instanceId.ToString()),
                        Method = HttpMethod.Get,
                        Headers = { { "x-api-key", _AIKey } }
                    }, _timeout);

                // Reached only if the request did not throw, so a failed delete leaves the flags
                // unchanged.
                using (var conn = DBUtils.GetNewOpenConnection())
                {
                    conn.Execute("UPDATE KBArticles SET GPTIndexed = 0 WHERE InstanceID = @InstanceID", new { instanceId });
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.SendErrorReport(ex);
            }
        }
    }
}
