/*
 * Serves the knowledge base: the home, category, tag and article pages, search, and the staff
 * actions that create, edit, tag and reorder articles. Every action first passes through
 * OnActionExecuting, which answers 404 when the KB is turned off in settings. Most read actions
 * are output-cached for 600 seconds in the "KBCache" group, so the write actions that change
 * articles, tags or order call ClearKbOutputCache afterwards. Files uploaded earlier in the
 * session are attached when an article is saved, and a five-minute in-memory flag marks an article
 * as being edited.
 */
using System.Runtime.Caching;
using System.Data;
using Dapper;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using HelpDesk.Resources;
using Jitbit.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Data.SqlClient;
using ActionNameAttribute = Microsoft.AspNetCore.Mvc.ActionNameAttribute;

namespace HelpDesk.Controllers
{
    [KbAuth]
    public class KBController : BaseController
    {
        public KBController(HdSettingsService hdSettingsService) : base(hdSettingsService)
        {
        }


        /// <summary>
        /// Setting context.Result stops the action from running; the base hook is still called
        /// afterwards with that result already in place.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (HdSettings.DisableKB)
            {
                context.Result = new NotFoundResult();
            }

            base.OnActionExecuting(context);
        }

        public IActionResult Index()
        {
            var model = new KBModel(CurrentInstanceID);
            return View(model);
        }


        [NonAuthOnlyCache(Duration = 600, GroupName = "KBCache")]
        public IActionResult Category(string? id, int? tagId)
        {
            //of course we can make this more complicated with one SQL-request, but it's tricky with LEVENSHTEIN search
            if (string.IsNullOrEmpty(id))
            {
                return NotFound(); //meh
            }

            // The id must look like "number-slug". For example, "12-printers" gives category 12,
            // while a bare "12" with no hyphen gets a 404, unlike ViewArticle, which accepts it.
            var index = id.IndexOf('-');
            if (index == -1)
            {
                return NotFound();
            }

            //if categoryid is not a number, fire 404
            if (!int.TryParse(id.AsSpan(0, index), out var categoryId))
            {
                return NotFound(); //meh
            }


            KBModel model;
            model = new KBModel(CurrentInstanceID, tagId, categoryId);

            // A null CategoryName is taken to mean that the category was not found for this
            // instance.
            if (model.CategoryName == null)
            {
                return NotFound();
            }

            return View("Category", model);
        }

        [NonAuthOnlyCache(Duration = 600, GroupName = "KBCache")]
        public IActionResult GetCategoriesHtmlSelect(int categoryId = 0, bool showEmpty = false)
        {
            // showEmpty reaches the partial through ViewData, and categoryId becomes the partial's
            // model.
            ViewData["ShowEmpty"] = showEmpty;
            return PartialView("_SearchCategoriesSelect", categoryId);
        }

        /// <summary>
        /// Drops the cached KB pages for this host and the instance's article list cache, so pages
        /// rebuilt after a change show the new data.
        /// </summary>
        private void ClearKbOutputCache()
        {
            JitbitOutputCache.ClearCacheForHostname("KBCache", Request.Host.Value);
            KBUtils.ClearArticleListCache(CurrentInstanceID);
        }
        
        
        [NonAuthOnlyCache(Duration = 600, GroupName = "KBCache")]
        public IActionResult Tag(string? id)
        {
            // A numeric id is used directly as the tag id, so "/KB/Tag/5" shows tag 5. Any other
            // text is looked up as a tag name within this instance, and the null argument means no
            // category filter.
            if (StringUtils.IsNumeric(id))
            {
                return View(new KBModel(CurrentInstanceID, int.Parse(id), null));
            }

            var tagidTemp = TagUtils.GetTagID(id, CurrentInstanceID);
            if (tagidTemp.HasValue)
            {
                return View(new KBModel(CurrentInstanceID, tagidTemp.Value, null));
            }

            return NotFound();
        }


        [HttpPost]
        [TechsOnly]
        [ValidateInstanceForParameter(ParameterName = "articleId", ParameterColumnMapping = "ArticleID",
            TableName = "KBArticles")]
        public async Task<ActionResult> UpdateArticle(int articleId, string subject, string body, bool techsOnly,
            string tbTags, int CatId)
        {
            // A CatId of 0 means the form sent no category, so the article keeps its stored one. A
            // missing article row also comes back as 0 from ExecuteScalar<int>, which ends in a
            // 404.
            if (CatId == 0)
            {
                using (var c = DBUtils.GetNewOpenConnection())
                {
                    CatId = c.ExecuteScalar<int>("SELECT CategoryID FROM KBArticles WHERE ArticleID=@articleId",
                        new {articleId});
                    if (CatId == 0)
                    {
                        return NotFound(); //meh
                    }
                }
            }

            // Embedded images in the body are decoded before saving, and a null body is passed on
            // as null.
            var bodyNew = body == null ? null : VariousUtils.DecodeHtmlImgs(body, CurrentInstanceID);
            await KBUtils.UpdateKBArticleAsync(articleId, subject, bodyNew, techsOnly, CatId, CurrentInstanceID,
                UserUtils.CurrentUserID);

            // The tags are replaced only after the article update has finished.
            TagUtils.MultitagKbArticle(tbTags, CurrentInstanceID, articleId);
            // The session's uploaded files are taken and removed in one step, so a later save
            // cannot attach them again.
            var attachments = await GetAndClearAttachmentFromSession();
            foreach (var a in attachments)
            {
                await Attachments.AddAttachmentAsync(articleId, UserUtils.CurrentUserID, a);
            }

            
            ClearKbOutputCache();
            // Removes the marker set by SetEditingFlag now that the edit is saved.
            ClearEditingFlag(articleId);
            // The trailing hyphen gives the "id-" form; ViewArticle parses only the number before
            // the hyphen.
            return RedirectToAction("View", new { id = articleId+"-" });
        }

        [TechsOnly]
        [ValidateInstanceForParameter(ParameterName = "articleId", ParameterColumnMapping = "ArticleID",
            TableName = "KBArticles")]
        [HttpPost]
        public async Task<IActionResult> DeleteArticleFromKB(int articleId)
        {
            // Replies with script that sends the browser to ~/User/Trial; no article data is
            // touched here.
            return JavaScript("window.location='" + Url.Content("~/User/Trial") + "';");
        }


        /// <summary>
        /// These four subscription actions act only for the signed-in user and return an empty
        /// response.
        /// </summary>
        [Authorize]
        public void SubscribeToCategory(int categoryId)
        {
            KBUtils.AddCategorySubscriber(UserUtils.CurrentUserID, categoryId);
        }

        [Authorize]
        public void UnsubscribeFromCategory(int categoryId)
        {
            KBUtils.RemoveCategorySubscriber(UserUtils.CurrentUserID, categoryId);
        }

        [Authorize]
        public void SubscribeToArticle(int articleId)
        {
            KBUtils.AddArticleSubscriber(UserUtils.CurrentUserID, articleId);
        }

        [Authorize]
        public void UnsubscribeFromArticle(int articleId)
        {
            KBUtils.RemoveArticleSubscriber(UserUtils.CurrentUserID, articleId);
        }

        [AdminsOnly]
        [ValidateInstanceForParameter(ParameterName = "articleId", ParameterColumnMapping = "ArticleID",
            TableName = "KBArticles")]
        public IActionResult ChangeArticleCategory(int articleId, int categoryId)
        {
            // Like DeleteArticleFromKB, this only returns script that navigates to ~/User/Trial.
            return JavaScript("window.location='" + Url.Content("~/User/Trial") + "';");
        }

        [AdminsOnly]
        [ValidateInstanceForParameter(ParameterName = "articleId", ParameterColumnMapping = "ArticleID",
            TableName = "KBArticles")]
        public void ChangeArticleTags(int articleId, string tags)
        {
            // Replaces the article's tags with the given list, then clears the caches so tag pages
            // update.
            TagUtils.MultitagKbArticle(tags, CurrentInstanceID, articleId);
            ClearKbOutputCache();
        }


        [KBArticleCacheWithLog(Duration = 600, GroupName = "KBCache")] //cache for all
        [ActionName("View")]
        public IActionResult ViewArticle(string? id)
        {
            if (id == null)
            {
                return new EmptyResult();
            }

            // Both "42" and "42-some-title" resolve to article 42. Text such as "abc-x" fails to
            // parse and gets a 404.
            var index = id.IndexOf('-');

            // Use AsSpan to optimize substring extraction and avoid unnecessary string allocations
            if (!int.TryParse(index == -1 ? id : id.AsSpan(0, index), out var articleId))
            {
                return NotFound();
            }


            // Existence is checked against both the instance and the current user before any model
            // is built.
            if (!KBUtils.ArticleIdExists(articleId, CurrentInstanceID, User))
            {
                return ErrorPage("Not found", null, 404);
            }

            // CreateModel can still return null after the existence check, so that case also gets
            // the 404 error page.
            var model = KBArticleModel.CreateModel(articleId, CurrentInstanceID, false);
            if (model == null)
            {
                return ErrorPage("Not found", null, 404);
            }


            return View(model);
        }

        [JitbitOutputCache(Duration = 600, GroupName = "KBCache")]
        [HttpPost]
        [Authorize]
        public IActionResult GetKBArticleText(int id)
        {
            // Because the existence check has passed, article is used below without a null check.
            if (!KBUtils.ArticleIdExists(id, CurrentInstanceID, User))
            {
                return NotFound();
            }

            var article = KBArticleModel.CreateModel(id, CurrentInstanceID, false);


            // Builds an HTML fragment: the bold subject, then the body converted from BBCode with
            // images resolved against the application URL, then a "Files:" list with one link per
            // attachment.
            var text = StringUtils.BBCode2HTML(
                VariousUtils.DecodeBbCodeImgs(article.Body, CurrentInstanceID,
                    VariousUtils.GetApplicationURL(CurrentInstanceID)), "", false);

            text = "<b>" + article.Subject + "</b><br><br>" + text;

            if (article.Attachments.Any())
            {
                text = text + "<br>\n<br>\n" + LangStrings.Files + ":";
                foreach (var a in article.Attachments)
                {
                    text = text + "<br>\n<a href='" + a.Url + "' target='_blank'>" + a.FileName + "</a>";
                }
            }

            return Content(text);
        }

        [HttpGet]
        [TechsOnly]
        public IActionResult New(int categoryId = 0, int ticketId = 0)
        {
            var model = new NewKBArticleModel {CategoryID = categoryId};

            if (ticketId != 0)
            {
                // An existing article with the ticket's id is treated as proof that the ticket was
                // already published, so the error page links to that article.
                if (KBUtils.ArticleIdExists(ticketId, CurrentInstanceID))
                {
                    return ErrorPage("Ticket already published",
                        $"This ticket has already been published to KB <a href='{Url.Content("~/KB/View")}/{ticketId}'>here</a>",
                        200);
                }


                var ticket = TicketUtils.GetTicketInfoWithBody(ticketId);
                // A ticket from another instance, or one that is not found, is skipped, and the
                // empty form is shown.
                if (ticket != null && ticket.InstanceID == CurrentInstanceID)
                {
                    // Keeps only comments that are not system comments and have a body, converts
                    // each one to HTML, and joins them with blank lines.
                    var comments = new TicketCommentsModel(ticketId, new List<FileAttachment>())
                        .Comments.Where(c => !c.IsSystem && !string.IsNullOrEmpty(c.Body)).Select(c =>
                            StringUtils.BBCode2HTML(c.Body)).DefaultIfEmpty().StringJoin("<br>\n<br>\n");


                    // The ticket body becomes the Question part. The Answer part is added only
                    // when the joined comments are not blank.
                    model.Body =
                        VariousUtils.DecodeBbCodeImgs(
                            "<!--html--><b>Question:</b><br>\n<br>\n" +
                            StringUtils.BBCode2HTML(ticket.Body) +
                            (string.IsNullOrWhiteSpace(comments)
                                ? ""
                                : "<hr>\n<b>Answer:</b><br>\n<br>\n" + comments), CurrentInstanceID, Url.Content("~/"));

                    model.TicketID = ticketId;
                    model.Subject = ticket.Subject;
                    model.CategoryID = ticket.CategoryID;
                }
            }

            return View(model);
        }


        [HttpPost]
        [TechsOnly]
        public async Task<ActionResult> New(NewKBArticleModel model)
        {
            // The session files are moved onto the model before validation, so they are already
            // out of the session whichever branch runs.
            model.Attachments = await GetAndClearAttachmentFromSession();

            TryValidateModel(model);
            if (ModelState.IsValid)
            {
                // CategoryID -1 is refused with a message even when every other field is valid.
                if (model.CategoryID == -1)
                {
                    ModelState.AddModelError(string.Empty, LangStrings.Please_specify_a_category);
                    return View(model);
                }

                var id = await model.CreateArticle(CurrentInstanceID);
                ClearKbOutputCache();

                // Redirects to the new article with a URL slug made from the subject, in the form
                // "id-formatted-subject".
                return RedirectToAction("View", "KB",
                    new {id = id + "-" + StringUtils.FormatForURL(model.Subject)});
            }

            //failed? upload again!
            return View(model);
        }


        /// <summary>
        /// Each client may make at most 10 requests in 10 seconds.
        /// </summary>
        [NonAuthOnlyCache(Duration = 600, GroupName = "KBCache")]
        [RateLimit(Order = 0, LimitTimes = 10, PeriodSeconds = 10, HideFriendlyMessage = true)]
        public IActionResult Search(KBSearchModel model)
        {
            // I'm a real human probably, let's not crash the DB
            if (!string.IsNullOrEmpty(model.Query) && model.Query.Length < 3)
            {
                ModelState.AddModelError(string.Empty, "Please specify 3 chars mininum");
            }

            if (model.DateCreatedFrom > model.DateCreatedTo)
            {
                ModelState.AddModelError(nameof(model.DateCreatedFrom), "Date created: 'to' must be bigger than 'from'");
            }

            if (model.DateUpdatedFrom > model.DateUpdatedTo)
            {
                ModelState.AddModelError(nameof(model.DateUpdatedFrom), "Updated: 'to' must be bigger than 'from'");
            }


            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // Without a query string, for example on a first visit, only the empty form is
            // rendered and no search runs.
            if (!string.IsNullOrEmpty(Request.QueryString.ToString()))
            {
                model.Search(CurrentInstanceID);
            }

            return View(model);
        }


        [TechsOnly]
        public IActionResult ChangeArticlesOrder()
        {
            var articleIds = new List<int>();
            // "article[]" holds comma-separated ids in their new order. One bad or foreign id
            // rejects the whole request before anything is reordered.
            foreach (var a in Request.Form["article[]"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!int.TryParse(a, out var articleId) || !KBUtils.ArticleIdExists(articleId, CurrentInstanceID))
                {
                    return BadRequest();
                }

                articleIds.Add(articleId);
            }

            KBUtils.ChangeArticlesOrderAfterDragAndDrop(articleIds.ToArray());
            ClearKbOutputCache();
            return Content(string.Empty);
        }


        [TechsOnly]
        public void SetEditingFlag(int articleId)
        {
            // The flag lives in this process's MemoryCache and expires five minutes after it is
            // set. Add leaves an existing entry in place, so calling it again does not extend the
            // expiry.
            MemoryCache.Default.Add("editingArticle" + articleId, new object(),
                DateTime.Now.AddMinutes(5));
        }

        [TechsOnly]
        public bool HasEditingFlag(int articleId)
        {
            // True while the five-minute flag for this article is still in the cache.
            return MemoryCache.Default.Contains("editingArticle" + articleId);
        }

        [TechsOnly]
        public void ClearEditingFlag(int articleId)
        {
            MemoryCache.Default.Remove("editingArticle" + articleId);
        }
    }
}
