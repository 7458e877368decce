/*
 * Serves the help desk's administrator pages. Each action either reads or changes the per-instance
 * settings object HdSettings, or calls a business-layer helper scoped to CurrentInstanceID. It
 * then renders a view, redirects back to a listing page, or returns a short text, JSON or CSV
 * response for script callers. Settings edits follow one pattern: change HdSettings or
 * HdSettings.Integration in memory, then persist with UpdateSettings, UpdateIntegrationSettings or
 * SaveToDb. Connections that use OAuth take two requests. One request sends the browser to the
 * provider's authorize page. The GET action of the same name then receives the returned code,
 * exchanges it for tokens and stores them.
 */
using Jitbit.Utils;
using MailKit.Security;
using HelpDesk.BusinessLayer;
using static HelpDesk.BusinessLayer.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.IO;
using Csv;
using Dapper;
using HelpDesk.Models;
using MailKit.Net.Smtp;
using MailKit.Net.Proxy;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Task = System.Threading.Tasks.Task;
using Microsoft.Data.SqlClient;

namespace HelpDesk.Controllers
{
    /// <summary>
    /// The AdminsOnly attribute on the class applies to every action below. WidgetTest additionally
    /// carries AllowAnonymous. Many actions also carry ValidateInstanceForParameter, which names a
    /// request parameter, a table and the column that the parameter's value is looked up by.
    /// </summary>
    [AdminsOnly]
    public class AdminController : BaseController
    {
        /// <summary>
        /// The controller declares no fields of its own. It only hands the settings service to the
        /// base class, and all state it touches lives in HdSettings, the session or the database.
        /// </summary>
        public AdminController(HdSettingsService hdSettingsService) : base(hdSettingsService) { }

        /// <summary>
        /// Runs before each action on this controller. It marks the Admin menu as active for the
        /// layout and adds an X-Frame-Options: DENY header so browsers refuse to show the page
        /// inside a frame. It then lets the base class run its own pre-action logic.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            ViewBag.ActiveMenu = MenuElements.Admin;

            // AutoLoginBuilder is the single action that skips the frame-blocking header, so only
            // that page can still be embedded in a frame.
            if (filterContext.RouteData.Values["Action"] as string != "AutoLoginBuilder")
                filterContext.HttpContext.Response.Headers.Append("X-Frame-Options", "DENY");

            base.OnActionExecuting(filterContext);
        }

        /// <summary>
        /// Renders any rule-editor partial whose name the caller supplies. ruleId defaults to 0,
        /// the same value EditRule stores in ViewData["RuleID"] when a new rule is being built.
        /// </summary>
        public IActionResult GetRulePartialView(String viewname, Int32 ruleId = 0)
        {
            ViewData["RuleID"] = ruleId;
            return PartialView(viewname);
        }

        /// <summary>
        /// Hands the purge to the background queue and answers "ok" at once. The HTTP request
        /// therefore never waits for deleted tickets to be removed, and the response does not
        /// report how the purge went.
        /// </summary>
        public IActionResult PurgeDeleted()
        {
            // The instance id is read into a local first so the queued lambda captures a plain
            // integer. It does not reach back into the controller after the request has completed.
            var instId = CurrentInstanceID;
            BackgroundLauncherService.QueueBackgroundWorkItem(cancellationToken => PurgeDeletedTicketsJob.PurgeDeletedTickets(cancellationToken, instId));
            return Content("ok");
        }

        /// <summary>
        /// The relative redirect "Companies" resolves against the current Admin URL, so the browser
        /// lands back on the Admin Companies list. CleanEmptyDepartments below works the same way
        /// for Departments.
        /// </summary>
        public IActionResult CleanEmptyCompanies()
        {
            UserUtils.DeleteEmptyCompanies(CurrentInstanceID);
            return Redirect("Companies");
        }

        public IActionResult CleanEmptyDepartments()
        {
            UserUtils.DeleteEmptyDepartments(CurrentInstanceID);
            return Redirect("Departments");
        }

        /// <summary>
        /// Supplies the field id and a data-property-name HTML attribute to the shared custom-field
        /// input partial. The rendered input then carries the name of the rule property it is meant
        /// to fill.
        /// </summary>
        public IActionResult RenderCustomFieldInputForRuleEditor(int fieldId, string dataPropertyName)
        {
            ViewData["FieldId"] = fieldId;
            ViewData["HtmlAttributes"] = new Dictionary<string, string> { { "data-property-name", dataPropertyName } };
            return PartialView("Rules/_CustomFieldInput");
        }

        public IActionResult AutoLoginBuilder()
        {
            return View();
        }

        public IActionResult CannedResponses()
        {
            return View();
        }

        /// <summary>
        /// Builds a CSV with one row per comment template, holding the Name and Body columns.
        /// AddRow starts a new row and the indexer fills that row's columns, so an instance without
        /// templates yields a file with no data rows.
        /// </summary>
        public IActionResult CannedResponsesCsv()
        {
            var templates = TicketComments.GetCommentTemplates(CurrentInstanceID);
            var csv = new CsvExport();
            foreach (var template in templates)
            {
                csv.AddRow();
                csv["Name"] = template.Name;
                csv["Body"] = template.Body;
            }

            return File(csv.ExportToBytes(), "text/csv; charset=UTF-8", "CannedResponses.csv");
        }

        /// <summary>
        /// Renders the email settings page and is also the return target of the Office 365 SMTP
        /// sign-in. When a code arrives, it is exchanged for tokens and the mailbox address is read
        /// from the email claim of the ID token. The SMTP settings are then switched to that
        /// mailbox on port 587 with SSL and saved. Any exception ends the request with the full
        /// exception text as plain content, and nothing is saved in that case.
        /// </summary>
        [OAuthHijackingPropection]
        public async Task<IActionResult> Email(string code, bool disconnectAuth = false)
        {
            if (!string.IsNullOrEmpty(code))
            {
                // The GCC client id is present only if the POST Email action kept it, which
                // happens when that form posted O365Gcc as "1". Its presence selects the US
                // government SMTP host instead of the commercial one.
                bool isGcc = !string.IsNullOrEmpty(HdSettings.Office365GccClientId);
                try
                {
                    // GetOAuthClientForEmail is asked for the client after isGcc is known. The
                    // token exchange and the host chosen below are expected to follow the same GCC
                    // or commercial choice.
                    var tokens = await HdSettings.GetOAuthClientForEmail().GetTokenJsonResponse(code);

                    //decode an email of user that logged in with O365, the new way
                    var customFields = System.Text.Json.JsonSerializer.Deserialize<UserController.JwtIdToken>(Jose.JWT.Payload(tokens.id_token));
                    // The decoded payload's email claim becomes SMTPUser, so the account that
                    // signed in is the one mail is sent as.
                    string mailboxName = customFields.email;

                    // Both tokens are kept: the access token for sending and the refresh token for
                    // renewing it later. Server, port and SSL are set together so a
                    // half-configured OAuth mailbox is never saved.
                    HdSettings.SMTPOAuthToken = tokens.access_token;
                    HdSettings.SMTPOAuthRefreshToken = tokens.refresh_token;
                    HdSettings.SMTPUser = mailboxName;
                    HdSettings.SMTPUseSSL = true;
                    HdSettings.SMTPServer = isGcc ? "smtp.office365.us" : "smtp.office365.com";
                    HdSettings.SMTPPort = 587;

                    // A single UpdateSettings call persists all six SMTP values at once, after
                    // every one of them has been assigned.
                    HdSettings.UpdateSettings();
                }
                catch (Exception ex)
                {
                    return Content("Failed to connect an Office 365 mailbox:\n\n" + ex.ToString());
                }
            }

            // Disconnecting clears only the two OAuth tokens. Server, user and port stay as they
            // were. The redirect drops the flag from the URL, so reloading the page does not
            // repeat the disconnect.
            if (disconnectAuth)
            {
                HdSettings.SMTPOAuthToken = HdSettings.SMTPOAuthRefreshToken = null;
                HdSettings.UpdateSettings();
                return RedirectToAction("Email");
            }

            //convert bbcode in mail templates to html for our editor to use
            HdSettings.EmailTemplates.EmailTemplate = StringUtils.EmailBBCode2Html(HdSettings.EmailTemplates.EmailTemplate);
            // The five templates are converted in the in-memory settings object just before the
            // editor renders them. UnregUserBounceBody is not among them, but the POST action
            // sanitizes all six before saving.
            HdSettings.EmailTemplates.NewIssueEmailTemplate = StringUtils.EmailBBCode2Html(HdSettings.EmailTemplates.NewIssueEmailTemplate);
            HdSettings.EmailTemplates.ClosedTicketEmailTemplate = StringUtils.EmailBBCode2Html(HdSettings.EmailTemplates.ClosedTicketEmailTemplate);
            HdSettings.EmailTemplates.NewIssueConfirmationBody = StringUtils.EmailBBCode2Html(HdSettings.EmailTemplates.NewIssueConfirmationBody);
            HdSettings.EmailTemplates.WelcomeEmailBody = StringUtils.EmailBBCode2Html(HdSettings.EmailTemplates.WelcomeEmailBody);

            return View(HdSettings);
        }

        /// <summary>
        /// Saves the email settings page. The steps run in this order: pick the SMTP mode, drop GCC
        /// credentials unless requested, optionally send a test email, optionally reset templates,
        /// sanitize and save everything. Finally it either starts the Office 365 sign-in or
        /// re-renders the page.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Email(InstanceSettings model, string SmtpSettings, string btnConnectO365, string O365Gcc)
        {
            // Clearing ModelState makes the form helpers render the values from HdSettings rather
            // than the raw posted strings. It also discards any binding errors from the
            // InstanceSettings parameter.
            this.ModelState.Clear();

            // On single-instance installs, default SMTP is turned off before the mode switch. The
            // default branch below then cannot leave it on.
            if (!Instance.IsMultiInstanceApp)
            {
                HdSettings.UseDefaultSmtp = false;
            }

            // With "o365", the tokens are kept and default SMTP is turned off. With "custom",
            // default SMTP is turned off and both OAuth tokens are erased. Any other value,
            // including a missing field, erases the tokens and leaves UseDefaultSmtp as it was,
            // except on single-instance installs, where it was already forced off above.
            switch (SmtpSettings)
            {
                case "o365":
                    HdSettings.UseDefaultSmtp = false;
                    break;
                case "custom":
                    HdSettings.UseDefaultSmtp = false;
                    HdSettings.SMTPOAuthToken = null;
                    HdSettings.SMTPOAuthRefreshToken = null;
                    break;
                default:
                    HdSettings.SMTPOAuthToken = null;
                    HdSettings.SMTPOAuthRefreshToken = null;
                    break;
            }

            // Any value other than "1", including a missing field, erases the stored GCC client id
            // and secret. This also makes the sign-in redirect below pick the commercial authorize
            // URL.
            if (O365Gcc != "1")
            {
                HdSettings.Office365GccClientId = null;
                HdSettings.Office365GccClientSecret = null;
            }

            //test custom smtp connection
            if (Request.Form["testsmtp"].FirstOrDefault() != null)
            {
                // The test address comes from a hidden form field. The send uses sendInBackground:
                // false so that a failure throws here and can be shown. The test runs before
                // UpdateSettings further down in this same request.
                string hiddenTestEmail = ((string)Request.Form["hiddenTestEmail"]);
                string testResults = "Sending test email to '" + hiddenTestEmail + "'...<br>";

                try
                {
                    // A successful send adds one line to the results. A failure adds the
                    // exception's messages and full text and sets ViewBag.TestError. Either way
                    // the action goes on to save the settings.
                    await SendMail.SendAsync([hiddenTestEmail], "test", "test", CurrentInstanceID, sendInBackground: false);
                    testResults += "Email sent successfully!";
                }
                catch (Exception ex)
                {
                    testResults += $"<b>ERROR sending email</b>:<br><br>{ExceptionHandler.GetExceptionMessages(ex)}<p class=admindescription>{ex}</p>";
                    ViewBag.TestError = true;
                }
                ViewBag.TestResults = testResults;
            }

            // Templates are reset before sanitizing, so the default templates pass through the
            // same SanitizeHtml calls and are saved like edited ones.
            if (Request.Form["btnResetTemplate"].FirstOrDefault() != null)
            {
                HdSettings.ResetEmailTemplatesToDefault();
            }

            // CKEDITOR mail body fields use allowed tags specified here: http://docs.ckeditor.com/#!/api/CKEDITOR.config-cfg-allowedContent
            HdSettings.EmailTemplates.ClosedTicketEmailTemplate = StringUtils.SanitizeHtml(HdSettings.EmailTemplates.ClosedTicketEmailTemplate, true, true);
            // All six templates are sanitized with both flags true. The category-specific
            // templates in EditCategoryEmails pass false as the first flag and cover four
            // templates.
            HdSettings.EmailTemplates.EmailTemplate = StringUtils.SanitizeHtml(HdSettings.EmailTemplates.EmailTemplate, true, true);
            HdSettings.EmailTemplates.NewIssueConfirmationBody = StringUtils.SanitizeHtml(HdSettings.EmailTemplates.NewIssueConfirmationBody, true, true);
            HdSettings.EmailTemplates.NewIssueEmailTemplate = StringUtils.SanitizeHtml(HdSettings.EmailTemplates.NewIssueEmailTemplate, true, true);
            HdSettings.EmailTemplates.WelcomeEmailBody = StringUtils.SanitizeHtml(HdSettings.EmailTemplates.WelcomeEmailBody, true, true);
            HdSettings.EmailTemplates.UnregUserBounceBody = StringUtils.SanitizeHtml(HdSettings.EmailTemplates.UnregUserBounceBody, true, true);

            // Settings and templates are both saved before the possible sign-in redirect below.
            // The chosen SMTP mode and cleared tokens therefore survive the trip to the provider
            // and back.
            HdSettings.UpdateSettings();
            HdSettings.EmailTemplates.SaveToDb();

            // Pressing the connect button sends the browser to the Office 365 authorize page. The
            // page is on the US government login host with the .us scope when a GCC client id is
            // kept, and on the commercial host otherwise. The state value is this installation's
            // escaped base URL followed by Admin%2FEmail, which points back to the GET Email
            // action that handles the code.
            if (!string.IsNullOrEmpty(btnConnectO365))
            {
                var redirectUrl = string.IsNullOrEmpty(HdSettings.Office365GccClientId)
                    ? $"https://login.microsoftonline.com/common/oauth2/v2.0/authorize?client_id={OAuthUtils.O365.ClientId}&response_type=code&prompt=select_account&scope=offline_access%20openid%20email%20https%3A%2F%2Foutlook.office.com%2FSMTP.Send&redirect_uri=https%3A%2F%2Fwww.jitbit.com%2Foauthredirect&state={Uri.EscapeDataString(VariousUtils.GetApplicationURL(this.Request))}Admin%2FEmail"
                    : $"https://login.microsoftonline.us/common/oauth2/v2.0/authorize?client_id={HdSettings.Office365GccClientId}&response_type=code&prompt=select_account&scope=offline_access%20openid%20email%20https%3A%2F%2Foutlook.office365.us%2FSMTP.Send&redirect_uri=https%3A%2F%2Fwww.jitbit.com%2Foauthredirect&state={Uri.EscapeDataString(VariousUtils.GetApplicationURL(this.Request))}Admin%2FEmail";

                return Redirect(redirectUrl);
            }

            return View(HdSettings);
        }

        /// <summary>
        /// Renders the general settings page from the current HdSettings object.
        /// </summary>
        public IActionResult GeneralSettings()
        {           
            return View(HdSettings);
        }

        /// <summary>
        /// Saves general settings. The steps run in this order: reopen days, logo and favicon
        /// removal, design reset, new image uploads, and (multi-instance only) instance name and
        /// custom domain. Then come the Powered-By plan check, one UpdateSettings, and finally a
        /// redirect or re-render depending on the language.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> GeneralSettings(InstanceSettings model)
        {
            this.ModelState.Clear();

            // Only a positive current value is replaced, by the integer parsed from
            // DaysToAllowReopenCustom. For example, a current value of 1 with a custom field of
            // "30" becomes 30, while a value of 0 is left untouched.
            if (HdSettings.DaysToAllowReopen > 0)
            {
                HdSettings.DaysToAllowReopen = this.Request.Form["DaysToAllowReopenCustom"].ToString().IntParseFast();
            }

            if (Request.Form["removeLogo"] == "true") //hack because checkbox binding won't work
            {
                HdSettings.LogoImage = null;
            }
            if (Request.Form["removeFavicon"] == "true") //hack because checkbox binding won't work
            {
                HdSettings.FaviconImage = null;
            }

            // ResetDesign runs before the two image setters, so images uploaded in the same post
            // are applied on top of the reset design.
            if (Request.Form["btnResetDesign"].FirstOrDefault() != null)
            {
                HdSettings.ResetDesign();
            }

            // GetFile returns null when no file was posted under that name. What a null does to
            // the stored image is up to SetLogoImage and SetFaviconImage.
            HdSettings.SetLogoImage(Request.Form.Files.GetFile("fileLogo"));
            HdSettings.SetFaviconImage(Request.Form.Files.GetFile("fileFavicon"));

            // A missing field gives null. That counts as a change of name, but the empty-name
            // check below stops it on multi-instance installs.
            var newName = Request.Form["InstanceName"].FirstOrDefault();

            // The comparison is exact and case-sensitive, so changing only the letter case counts
            // as a new name and goes through the availability check.
            bool nameChanged = HdSettingsService.CurrentInstanceName != newName;

            // Instance name and custom domain exist only on multi-instance installs. On a single
            // install this whole block, including the URL cache reset, is skipped.
            if (Instance.IsMultiInstanceApp)
            {
                if (string.IsNullOrWhiteSpace(newName))
                    ViewBag.TestResults = "The name cannot be empty";
                else
                {
                    if (nameChanged) //try to change instance alias, if it was changed
                    {
                        // Availability is checked first, so a taken name never reaches
                        // SetInstanceName. In that case the error message is shown and the old
                        // name stays.
                        var success = Instance.CheckInstanceNameAvailability(newName);

                        if (success)
                        {
                            //one case only, where we don't erase overridden emails:
                            //we're changing the name and the current email settings are based on the new default support@{name}.jitbit.com
                            if (HdSettings.ReplyToAddress == "support@" + HdSettingsService.CurrentInstanceName + ".jitbit.com")
                                HdSettings.ReplyToAddress = "support@" + newName + ".jitbit.com";

                            if (HdSettings.FromAddress == "support@" + HdSettingsService.CurrentInstanceName + ".jitbit.com")
                                HdSettings.FromAddress = "support@" + newName + ".jitbit.com";

                            // The name is changed after the addresses are rewritten, because both
                            // comparisons above build the old default address from
                            // CurrentInstanceName.
                            Instance.SetInstanceName(CurrentInstanceID, newName); // change alias
                        }
                        else
                        {
                            // Setting nameChanged back to false records that the rename did not
                            // happen. The message explaining why is shown through
                            // ViewBag.TestResults.
                            nameChanged = false;
                            ViewBag.TestResults = "The instance name <b>" + newName + "</b> is already taken";
                        }
                    }  
                }

                //custom domain
                var curDomain = Instance.GetInstanceCustomDomain(CurrentInstanceID);
                // A missing domain field becomes an empty string, so the comparison and the Trim
                // call below never see null.
                var instanceDomain = Request.Form["InstanceDomain"].FirstOrDefault() ?? "";

                // The stored domain and the trimmed posted domain are compared in lower case. A
                // null stored domain never equals a posted "" in this comparison, so with no
                // domain stored and an empty field the block still runs. It then calls
                // SetInstanceCustomDomain with the empty value, because empty input counts as a
                // reset.
                if (curDomain?.ToLower() != instanceDomain.Trim().ToLower())
                {
                    // Empty input is accepted at once as a reset. Otherwise a CNAME lookup for the
                    // new host must succeed, and the host must not contain the hosted service's
                    // own domain. Only a failure on non-empty input sets an error message.
                    var isCnameValid = string.IsNullOrWhiteSpace(instanceDomain) //user is resetting a domain
                        || (await WebHelpers.ValidateCname(instanceDomain) //validate that a CNAME record for a new hostname exists
                        && !instanceDomain.Contains("jitbit.com")); //reject jitbit.com domains

                    if (isCnameValid) //if new CNAME is valid, change the setting
                        Instance.SetInstanceCustomDomain(CurrentInstanceID, instanceDomain, curDomain);
                    else if (!string.IsNullOrWhiteSpace(instanceDomain)) 
                        ViewBag.TestResults = "Custom domain CNAME record validation failed. Make sure you've added a CNAME record and try again in a few minutes";
                }

                // The cached URL for the instance is cleared after the name and domain handling,
                // whichever branch ran, so a changed alias or domain is not served from the cache.
                VariousUtils.ResetUrlCache(CurrentInstanceID);
            }

            // Hide "Powered By" if the user has paid
            // If he deactivates payment plan only then the Powered With is shown again
            if (!Instance.PlanInfo.IsFeatureAvailable(Features.HidePoweredBy, CurrentInstanceID))
            {
                // Whatever the form posted, the flag is forced off when the plan lacks the
                // feature. Turning the plan off therefore brings the Powered-By line back on the
                // next save.
                HdSettings.HidePoweredBy = false;
            }

            // One save covers every change above. After it, a difference between the thread
            // culture and the current user's language leads to a redirect, so the next page
            // renders in the new language.
            HdSettings.UpdateSettings();

            //redirect to new default language, if we're changing it (so @Html.Localize takes effect
            return
                Thread.CurrentThread.CurrentCulture.Name != UserUtils.GetCurrentUserLanguage(HdSettings)
                    ? RedirectToAction(nameof(GeneralSettings))
                    : (IActionResult)View(HdSettings);
        }

        /// <summary>
        /// Loads the instance's password policy for editing. The POST action below saves the bound
        /// model without checking ModelState and returns to GeneralSettings.
        /// </summary>
        public IActionResult PswPolicy()
        {
            var policy = PasswordPolicy.GetPolicy(CurrentInstanceID);
            return View(policy);
        }

        [HttpPost]
        public IActionResult PswPolicy(PasswordPolicy model)
        {
            model.SaveToDb(CurrentInstanceID);
            return Redirect(Url.Content("~/Admin/GeneralSettings"));
        }

        public IActionResult CustomHolidays()
        {
            return View();
        }

        /// <summary>
        /// The posted date is added to the in-memory holiday list and saved straight away. The view
        /// is re-rendered without a model.
        /// </summary>
        [HttpPost]
        public IActionResult CustomHolidays(DateTime date)
        {
            HdSettings.CustomHolidays.Add(date);
            HdSettings.SaveHolidays();
            return View();
        }

        public IActionResult IpRestrictions()
        {
            return View();
        }

        /// <summary>
        /// The restriction text is stored exactly as posted, with no parsing or validation in this
        /// action.
        /// </summary>
        [HttpPost]
        public IActionResult IpRestrictions(string IpRestrictions)
        {
            HdSettings.IPRestrictions = IpRestrictions;
            HdSettings.UpdateSettings();

            return Redirect("~/Admin/GeneralSettings");
        }

        /// <summary>
        /// Returns nothing, so the caller receives an empty success response after the date is
        /// removed and the list saved.
        /// </summary>
        [HttpPost]
        public void DeleteHoliday(DateTime date)
        {
            HdSettings.CustomHolidays.Remove(date);
            HdSettings.SaveHolidays();
        }

        /// <summary>
        /// An unchecked box posts no value, so the default false is stored and default holidays are
        /// turned back on.
        /// </summary>
        [HttpPost]
        public IActionResult DefaultHolidays(bool DisableDefaultHolidays = false)
        {
            HdSettings.DisableDefaultHolidays = DisableDefaultHolidays;
            HdSettings.UpdateSettings();
            return Redirect("CustomHolidays");
        }

        /// <summary>
        /// Serves a file from the web root as a download. The Content-Disposition header is added
        /// by hand because PhysicalFile is called without a download name, and the text/plain type
        /// keeps the script from being run by the browser.
        /// </summary>
        public IActionResult IisAdScript()
        {
            var fullyQualifiedPath = Path.Combine(Startup.WebRootPath, "iis_auth.asp");

            Response.Headers.Append("Content-Disposition", "attachment; filename=iis_auth.asp");            

            return PhysicalFile(fullyQualifiedPath, "text/plain");
        }

        public IActionResult Index()
        {
            ViewBag.ShowTutorial = ShowTutorial();
            return View();
        }

        public IActionResult Widget()
        {
            return View();
        }

        [AllowAnonymous]
        public IActionResult WidgetTest()
        {
            return View();
        }

        /// <summary>
        /// The defaults are page 0, sort column 2 and list mode 1. listMode is cast to UserListMode
        /// without a range check, so any integer passes the cast.
        /// </summary>
        public IActionResult Users(int page = 0, int sort = 2, int listMode = 1)
        {
            var model = new AdminUsersModel { CurrentPageNumber = page, ListMode = (UserListMode)listMode, OrderByColNum = sort };
            model.Search(CurrentInstanceID);
            return View(model);
        }

        public IActionResult Companies(int sort = 3, bool json = false, bool csv = false)
        {
            // The JSON branch always sorts with 3 and ignores the sort argument. The view and CSV
            // branches use the posted sort.
            if (json)
                return Content(System.Text.Json.JsonSerializer.Serialize(AdminCompaniesModel.GetCompanies(CurrentInstanceID, 3)), "application/json");

            var model = new AdminCompaniesModel(CurrentInstanceID, sort);

            // The CSV export has three columns per company, in the same order as the loaded model,
            // so it follows the chosen sort.
            if (csv)
            {
                var export = new CsvExport();
                foreach (var c in model.Companies)
                {
                    export.AddRow();
                    export["CompanyID"] = c.CompanyID;
                    export["Name"] = c.Name;
                    export["EmailDomain"] = c.EmailDomain;
                }
                return File(export.ExportToBytes(), "text/csv; charset=UTF-8", "companies.csv");
            }

            return View(model);
        }

        /// <summary>
        /// Departments either returns the full department list as JSON, a two-column CSV of id and
        /// name, or the normal view.
        /// </summary>
        public IActionResult Departments(bool json = false, bool csv = false)
        {
            if (json)
                return Json(UserUtils.GetAllDepartments(CurrentInstanceID));

            var model = new DepartmentsModel(CurrentInstanceID);

            if (csv)
            {
                var export = new CsvExport();
                foreach (var d in model.Departments)
                {
                    export.AddRow();
                    export["DepartmentID"] = d.DepartmentID;
                    export["Name"] = d.Name;
                }
                return File(export.ExportToBytes(), "text/csv; charset=UTF-8", "departments.csv");
            }

            return View(model);

        }

        /// <summary>
        /// ViewBag.Admin tells the shared search view that an administrator is searching.
        /// </summary>
        public IActionResult UserSearch(UserSearchModel model)
        {
            ViewBag.Admin = true;

            model.Search(CurrentInstanceID);
            return View(model);
        }

        /// <summary>
        /// Applies one bulk action to the users whose cbDel boxes were checked, then returns to the
        /// Users list. An unknown bulkaction value changes nothing. The work is done through
        /// ForEachWithPause, with the delete branch passing 200 as a positional second argument and
        /// the others passing itemsPerOneBatch: 100.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> BulkActionUsers(string bulkaction)
        {
            // Instance and current user are read before the loops start, because the per-user
            // delegates run later inside ForEachWithPause.
            var instanceId = CurrentInstanceID;
            var curUserId = User.GetUserID();
            var ids = VariousUtils.GetCheckedIdsAfterPostback(Request, "cbDel");

            // Delete and disable filter out the signed-in user, so an administrator cannot delete
            // or disable their own account from this list. Enable and the move actions do not
            // filter.
            if (bulkaction == "delete")
            {
                await ids.Where(u => u != curUserId)
                        .ForEachWithPause(userId => UserUtils.DeleteUserAsync(userId, instanceId), 200);
            }
            else if (bulkaction == "disable")
            {
                await ids.Where(u => u != curUserId)
                        .ForEachWithPause(userId => UserUtils.Disable(userId, instanceId), itemsPerOneBatch: 100);
            }
            else if (bulkaction == "enable")
            {
                await ids.ForEachWithPause(userId => UserUtils.Enable(userId, instanceId), itemsPerOneBatch: 100);
            }
            else if (bulkaction == "moveToCompany")
            {
                // A company id that parses moves each user to that company with departmentId 0. A
                // value that does not parse, such as an empty selection, passes companyId null
                // instead. The department branch below mirrors this with the roles of the two ids
                // swapped.
                if (int.TryParse((string)Request.Form["selCompanyId"], out var companyId))
                    await ids.ForEachWithPause(userId =>
                        {
                            // UpdateUser takes no instance id, so each id is first checked with
                            // UserExists against this instance. Only a user found there is
                            // updated.
                            if (UserUtils.UserExists(userId, instanceId))
                                UserUtils.UpdateUser(userId, null, null, null, null, companyId: companyId, departmentId: 0);
                        }, itemsPerOneBatch: 100);
                else
                    await ids.ForEachWithPause(userId =>
                    {
                        if (UserUtils.UserExists(userId, instanceId))
                            UserUtils.UpdateUser(userId, null, null, null, null, companyId: null, departmentId: 0);
                    }, itemsPerOneBatch: 100);
            }
            else if (bulkaction == "moveToDepartment")
            {
                if (int.TryParse((string)Request.Form["selDepartmentId"], out var departmentId))
                    await ids.ForEachWithPause(userId =>
                    {
                        if (UserUtils.UserExists(userId, instanceId))
                            UserUtils.UpdateUser(userId, null, null, null, null, companyId: 0, departmentId: departmentId);
                    }, itemsPerOneBatch: 100);
                else
                    await ids.ForEachWithPause(userId =>
                    {
                        if (UserUtils.UserExists(userId, instanceId))
                            UserUtils.UpdateUser(userId, null, null, null, null, companyId: 0, departmentId: null);
                    }, itemsPerOneBatch: 100);
            }
            else if (bulkaction == "emailNotifications")
            {
                // The email-notification change runs only when the posted value parses as a bool.
                // Any other value leaves every user untouched.
                if (bool.TryParse((string)Request.Form["selEmailNotifications"], out var enableEmail))
                    await ids.ForEachWithPause(userId =>
                    {
                        if (UserUtils.UserExists(userId, instanceId))
                            UserUtils.UpdateUser(userId, null, null, null, null, enableEmail: enableEmail, companyId: 0, departmentId: 0);
                    }, itemsPerOneBatch: 100);
            }

            return RedirectToAction("Users");
        }

        public async Task<IActionResult> UsersAdSync()
        {
            await UserUtils.SyncFromAd(CurrentInstanceID);
            return RedirectToAction("Users");
        }

        /// <summary>
        /// Imports users from the first uploaded file. With no file, it returns to the Users list.
        /// The whole file is read into memory before ImportUsersCSV runs. An exception shows an
        /// error page with the message, and success shows ImportExport with the successEmail flag
        /// set.
        /// </summary>
        public async Task<IActionResult> UsersUploadCsv(bool sendWelcome = false)
        {
            if (Request.Form.Files.Count == 0)
                return RedirectToAction("Users");

            // Only Files[0] is read. Any further uploaded files are ignored.
            using var reader = new StreamReader(Request.Form.Files[0].OpenReadStream());

            try
            {
                ImportUtils.ImportUsersCSV(await reader.ReadToEndAsync(), sendWelcome, User.UserInfo.Email, CurrentInstanceID);
            }
            catch (Exception ex)
            {
                return ErrorPage("Error", "Error message: " + ex.Message);
            }

            ViewData["successEmail"] = true;
            return View("ImportExport");
        }

        public IActionResult UsersCsv()
        {
            // Paging is switched off and disabled users are included, so the CSV holds every user
            // of the instance rather than one page of active users.
            var model = new AdminUsersModel { UsePaging = false, ListMode = UserListMode.AllIncludingDisabled };
            model.Search(CurrentInstanceID, true);

            var export = new CsvExport();
            foreach (var user in model.Users)
            {
                export.AddRow();
                export["UserID"] = user.UserID;
                export["Username"] = user.Username;
                export["Email"] = user.Email;
                export["FirstName"] = user.FirstName;
                export["LastName"] = user.LastName;
                export["CompanyName"] = user.CompanyName;
                export["Phone"] = user.Phone;
                export["Location"] = user.Location;
                export["Disabled"] = user.Disabled;
                export["Administrator"] = user.IsAdministrator;
                export["Technician"] = user.IsTech;
                export["Manager"] = user.IsManager;
                export["2FactorAuthentication"] = user.TwoFactorAuthEnabled;
                export["Department"] = user.DepartmentName;
                export["LastSeen"] = user.LastSeen;
            }

            return File(export.ExportToBytes(), "text/csv; charset=UTF-8", "users.csv");
        }

        /// <summary>
        /// Decides whether the admin tutorial should appear, at most once per session. The first
        /// call in a session sets the session flag, and later calls return false without touching
        /// the database.
        /// </summary>
        private bool ShowTutorial()
        {
            var show = false;

            // The session value is only checked for presence. Its stored value of 1 is never
            // compared.
            var sessionFlag = HttpContext.Session.GetInt32("AdminTutorial");
            if (sessionFlag == null)
            {
                HttpContext.Session.SetInt32("AdminTutorial", 1);
                // The tutorial shows only if the user's record says it has not been shown. In that
                // case the record is updated right away, so later sessions read it as already
                // shown.
                show = !UserUtils.CurrentUserInfo.AdminTutorialShown;
                if (show)
                    using (var c = DBUtils.GetNewOpenConnection())
                        c.Execute("UPDATE hdUsers SET AdminTutorialShown=1 WHERE UserID=@UserID", new { UserID = UserUtils.CurrentUserID });
            }

            return show;
        }



        /// <summary>
        /// Shows the options of one custom field. The attribute checks fieldId against
        /// hdCustomFields by the FieldID column.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "fieldId", ParameterColumnMapping = "FieldID", TableName = "hdCustomFields")]
        public IActionResult CustomFieldOptions(int fieldId)
        {
            var model = new CustomFieldOptionsModel(fieldId);
            return View(model);
        }

        /// <summary>
        /// Returns nothing, so the script caller receives an empty success response once the option
        /// is deleted.
        /// </summary>
        public void DeleteCustomFieldOption(int optionId)
        {
            CustomFields.DeleteFieldOption(optionId);
        }

        /// <summary>
        /// A missing isDefault is treated as false. parentOptionID may be null for an option with
        /// no parent. Afterwards the browser returns to the field's option list.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "fieldId", ParameterColumnMapping = "FieldID", TableName = "hdCustomFields")]
        public IActionResult AddCustomFieldOption(string optionValue, int fieldId, bool? isDefault, int? parentOptionID)
        {
            CustomFields.AddFieldOption(fieldId, optionValue, isDefault ?? false, parentOptionID);
            return RedirectToAction("CustomFieldOptions", new  { fieldId });
        }

        /// <summary>
        /// Receives the new option order after a drag and drop. The posted values are joined with
        /// commas and split again, with empty entries dropped. For example, fields "5", "2" and "9"
        /// become "5,2,9" and then the array [5, 2, 9]. A value that is not a number makes
        /// int.Parse throw. The four order actions further down read their lists the same way.
        /// </summary>
        public IActionResult ChangeCustomFieldOptionsOrder(int fieldId)
        {
            var options = Request.Form["customFieldValues[]"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x =>int.Parse(x)).ToArray();
            CustomFields.ReorderCustomFieldOptions(fieldId, options);
            return Empty;
        }

        /// <summary>
        /// Calls ReorderCustomFieldOptions without an order array, the overload that restores the
        /// default sort, and then reloads the options page.
        /// </summary>
        public IActionResult RestoreCustomFldOptionSort(int fieldId)
        {
            CustomFields.ReorderCustomFieldOptions(fieldId);
            return RedirectToAction("CustomFieldOptions", new { fieldId });
        }

        [ValidateInstanceForParameter(ParameterName = "fieldId", ParameterColumnMapping = "FieldID", TableName = "hdCustomFields")]
        public IActionResult SetParentFieldID(int fieldId, int? parentFieldID)
        {
            CustomFields.SetParentField(fieldId, parentFieldID);
            return RedirectToAction("CustomFieldOptions", new { fieldId });
        }

        public IActionResult RestoreCategoriesSort()
        {
            CategoriesModel.RestoreAlphabeticSort(CurrentInstanceID);
            return RedirectToAction("Categories");
        }

        /// <summary>
        /// Adds one option per line of the uploaded file, but only for SelectionCombo fields and
        /// only when a file was sent. Commas are removed from each line, so "Red, Green" becomes
        /// "Red Green". Every line is passed, blank ones included, and none is marked as default.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "fieldId", ParameterColumnMapping = "FieldID", TableName = "hdCustomFields")]
        public IActionResult UploadCustomFieldOptions(int fieldId, IFormFile csvFile)
        {
            if (CustomFields.GetFieldType(fieldId) == CustomFieldType.SelectionCombo && csvFile != null)
            {
                //file to list
                using (var file = new StreamReader(csvFile.OpenReadStream()))
                {
                    string line;
                    while ((line = file.ReadLine()) != null)
                    {
                        CustomFields.AddFieldOption(fieldId, line.Replace(",", ""), false);
                    }
                }
            }
            return RedirectToAction("CustomFieldOptions", new { fieldId });
        }

        /// <summary>
        /// An id of 0 starts a new field with the requested usage type. Any other id loads the
        /// existing field through CreateModel.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "FieldID", TableName = "hdCustomFields")]
        public IActionResult EditCustomField(int id = 0, CustomFieldUsageType usageType = CustomFieldUsageType.Ticket)
        {
            var model = id == 0
                ? new EditCustomFieldModel { UsageType = usageType }
                : EditCustomFieldModel.CreateModel(id);

            return View(model);
        }

        /// <summary>
        /// FieldID is taken from the route id rather than the form. Categories are set only for
        /// ticket fields, with a missing selection saved as an empty list. After saving, the
        /// edit-options button leads to the options page. Otherwise the usage type picks which page
        /// to return to.
        /// </summary>
        [HttpPost]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "FieldID", TableName = "hdCustomFields")]
        public IActionResult EditCustomField(int id, EditCustomFieldModel model, List<int> catSelect)
{
            model.FieldID = id;

            if (model.UsageType == CustomFieldUsageType.Ticket)
                model.Categories = catSelect ?? new List<int>(); 
            

            model.SaveToDb(CurrentInstanceID);

            //some more complicated case, we need to edit dropdown values
            if (!string.IsNullOrEmpty((string)Request.Form["btnEditOptions"]))
                return RedirectToAction("CustomFieldOptions", new { fieldId = model.FieldID });

            // Asset, user and company fields each return to their own controller's field list.
            // Ticket fields fall through to ViewCustomFields.
            if (model.UsageType == CustomFieldUsageType.Asset)
                return RedirectToAction("CustomFields", "Assets");

            if (model.UsageType == CustomFieldUsageType.User)
                return RedirectToAction("CustomFields", "User");
            
            if (model.UsageType == CustomFieldUsageType.Company)
                return RedirectToAction("CompanyCustomFields", "User");

            return RedirectToAction("ViewCustomFields");
        }

        /// <summary>
        /// Missing isDefault or isDisabled values count as false. The caller receives an empty 200.
        /// </summary>
        public IActionResult EditCustomFieldOption(int fieldId, int optionId, string optionValue, bool? isDefault, bool? isDisabled, int? parentOptionId)
        {
            CustomFields.EditFieldOption(optionId, optionValue, isDefault ?? false, isDisabled ?? false, parentOptionId);
            return Ok();
        }

        public IActionResult Categories()
        {
            var model = new CategoriesModel(CurrentInstanceID);
            return View(model);
        }

        /// <summary>
        /// With xml set, every rule is serialized and the results are wrapped in one document for
        /// download. Otherwise the rules list view is shown.
        /// </summary>
        public IActionResult Rules(bool xml = false)
        {
            var rules = AutomationRule.GetRulesByInstanceId(CurrentInstanceID);

            if (xml)
            {
                // Each rule's ToString produces a complete XML document with its own declaration.
                // The documents are joined with three newlines between them.
                string xmlMode = string.Join("\n\n\n", rules.Select(r => r.ToString()));
                // Every per-rule declaration is removed, and a single declaration with a Rules
                // root is placed around the joined text. For example, two rules give one
                // declaration, then "<Rules>", the first rule, three newlines, the second rule,
                // and "</Rules>".
                xmlMode = xmlMode.Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "");
                xmlMode = "<?xml version=\"1.0\" encoding=\"utf-16\"?><Rules>" + xmlMode + "</Rules>";

                return File(Encoding.UTF8.GetBytes(xmlMode), "text/plain", "AutomationRules.xml");
            }

            return View("Rules/Rules", rules);
        }

        /// <summary>
        /// An id of 0 opens an empty editor. An id that does not load a rule for this instance
        /// returns 404.
        /// </summary>
        public IActionResult EditRule(int id = 0)
        {
            var model = id != 0 ? EditRuleModel.Create(id, CurrentInstanceID) : new EditRuleModel();

            if (id != 0 && model.Rule == null)
                return NotFound();

            ViewData["RuleID"] = id;

            return View("Rules/EditRule", model);
        }

        /// <summary>
        /// Copies a rule by serializing it to XML and reading it back, which gives a separate
        /// object.
        /// </summary>
        public IActionResult CloneRule(int id)
        {
            var rule = AutomationRule.GetRuleById(CurrentInstanceID, id);

            var newRule = AutomationRule.FromXml(rule.ToString());

            // Resetting RuleID to 0 makes SaveToDb treat the copy as a new rule rather than
            // overwrite the rule it came from.
            newRule.RuleID = 0;
            newRule.SaveToDb();
            
            return RedirectToAction("Rules");
        }

        /// <summary>
        /// The deletion is limited to this instance, and the rule id is written to the audit log.
        /// </summary>
        public IActionResult DeleteRule(int id)
        {
            AutomationRule.DeleteRuleById(id, CurrentInstanceID);
            AuditLog.Log("Deleted rule " + id, CurrentInstanceID);
            return RedirectToAction("Rules");
        }

        /// <summary>
        /// Flips the Disabled flag and saves, so calling it twice restores the original state.
        /// </summary>
        public IActionResult DisableSwitchRule(int id)
        {
            var rule = AutomationRule.GetRuleById(CurrentInstanceID, id);

            rule.Disabled = !rule.Disabled;
            rule.SaveToDb();

            return RedirectToAction("Rules");
        }

        /// <summary>
        /// Category order from drag and drop, parsed as in ChangeCustomFieldOptionsOrder. An empty
        /// response is returned.
        /// </summary>
        public IActionResult ChangeCatOrder()
        {
            var categories = Request.Form["categories[]"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x)).ToArray();
            CategoriesModel.ChangeCategoriesOrderAfterDragAndDrop(CurrentInstanceID, categories);
            return Empty;
        }

        /// <summary>
        /// Status order, parsed the same way. This one answers with 200 OK rather than an empty
        /// result.
        /// </summary>
        public IActionResult ChangeStatusOrder()
        {
            TicketStatuses.ChangeOrderAfterDragAndDrop(Request.Form["statuses[]"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x)).ToArray(), CurrentInstanceID);
            return Ok();
        }

        public IActionResult ChangeSectOrder()
        {
            int[] categories = Request.Form["sections[]"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x)).ToArray();
            CategoriesModel.ChangeSectionsOrderAfterDragAndDrop(CurrentInstanceID, categories);
            return Empty;
        }

        public IActionResult ChangeRulesOrder()
        {
            var rules = Request.Form["rules[]"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x)).ToArray();
            AutomationRule.ChangeRulesOrderAfterDragAndDrop(rules, CurrentInstanceID);
            return Empty;
        }

        /// <summary>
        /// Deletes a category, moving its tickets to newCatId. Both ids are checked against
        /// hdCategories. It answers "error" when the category still holds knowledge-base articles,
        /// or when it holds tickets and no target category is given. Otherwise it answers "ok".
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CategoryID", TableName = "hdCategories")] 
        [ValidateInstanceForParameter(ParameterName = "newCatId", ParameterColumnMapping = "CategoryID", TableName = "hdCategories")]
        public async Task<IActionResult> DeleteCat(int id, int newCatId = 0)
        {
            //first, check if we have any kb-articles in this category. disable the delete
            var kbModel = new KBModel(CurrentInstanceID, categoryId: id);
            // Any article in the category blocks deletion, even when a target category was given,
            // because articles are not moved.
            if (kbModel.Articles.Count > 0)
                return Content("error");

            // For example, category 7 with tickets and newCatId 0 returns "error". The same
            // category with newCatId 9 goes on to DeleteCategory.
            if (newCatId == 0 && IsCategoryWithTickets(id)) //category with tickets may not be deleted (just hidden)
                return Content("error");

            await TicketCategories.DeleteCategory(id, newCatId);
            return Content("ok");
        }

        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CategoryID", TableName = "hdCategories")] 
        public IActionResult CloneCategory(int id)
        {
            TicketCategories.CloneCategory(id, CurrentInstanceID);
            return RedirectToAction("Categories");
        }

        /// <summary>
        /// Returns true when at least one ticket of this instance uses the category. TOP 1 makes
        /// the query stop at the first row found.
        /// </summary>
        public bool IsCategoryWithTickets(int id)
        {
            using var c = DBUtils.GetNewOpenConnection();
            return c.Query("SELECT TOP 1 IssueID FROM hdIssues WHERE InstanceID=@InstanceID AND CategoryID=@id", new { id, InstanceID = CurrentInstanceID }).Any();
        }

        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "SectionID", TableName = "hdSections")] 
        public IActionResult DeleteSection(int id)
        {
            TicketCategories.DeleteSection(id);
            return RedirectToAction("Categories");
        }

        /// <summary>
        /// A new section name takes priority over the selected section. A selection of -1 means no
        /// section. With an empty category name, no category is created and the browser returns to
        /// the list. Otherwise the new category's edit page opens.
        /// </summary>
        public IActionResult CreateCategory(string categoryName, int sectionSelect, string newSectionName)
        {
            int? sectionId = null;
            if (string.IsNullOrEmpty(newSectionName))
            {
                if (sectionSelect != -1)
                    sectionId = sectionSelect;
            }
            else
                sectionId = TicketCategories.CreateSection(newSectionName, CurrentInstanceID);

            // newCatId stays 0 unless CreateCategory ran, which is how the redirect below chooses
            // its target.
            var newCatId = 0;
            if (!string.IsNullOrEmpty(categoryName))
                newCatId = TicketCategories.CreateCategory(categoryName, CurrentInstanceID, sectionId);

            return newCatId != 0 
                ? RedirectToAction("EditCategory", new { id = newCatId }) 
                : RedirectToAction("Categories");
        }

        [HttpGet]
        public IActionResult EditSection(int id)
        {
            return View(new EditSectionModel(id, CurrentInstanceID));
        }

        [HttpPost]
        public IActionResult EditSection(EditSectionModel model)
        {
            if (ModelState.IsValid)
                model.SaveToDb(CurrentInstanceID);

            return RedirectToAction("Categories");
        }

        [HttpGet]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CategoryID", TableName = "hdCategories")] 
        public IActionResult EditCategory(int id)
        {
            var model = new EditCategoryModel(id, CurrentInstanceID);
            return model.Id != 0 ? View(model) : (IActionResult)Content("Category not found");
        }

        /// <summary>
        /// A new section name creates a section and overrides the posted SectionId. CategoryMode
        /// "TechsOnly" or "SpecificUsers" sets the two access flags so they exclude each other. Any
        /// other mode keeps the flags as bound. The save happens only when ModelState is valid.
        /// </summary>
        [HttpPost]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CategoryID", TableName = "hdCategories")]
        public IActionResult EditCategory(int id, EditCategoryModel model, string newSectionName)
        {
            if (!string.IsNullOrEmpty(newSectionName))
                model.SectionId = TicketCategories.CreateSection(newSectionName, CurrentInstanceID);

            if (Request.Form["CategoryMode"] == "TechsOnly")
            {
                model.ForTechsOnly = true;
                model.ForSpecificUsers = false;
            }
            else if (Request.Form["CategoryMode"] == "SpecificUsers")
            {
                model.ForTechsOnly = false;
                model.ForSpecificUsers = true;
            }

            if (ModelState.IsValid)
                model.SaveToDb(CurrentInstanceID);

            return RedirectToAction("Categories");
        }

        /// <summary>
        /// Uses the category's own templates when they exist. Otherwise it shows a blank template
        /// set already tied to this instance and category.
        /// </summary>
        [HttpGet]
        public IActionResult EditCategoryEmails(int id)
        {
            if (!HdSettings.CategorySpecificEmailTemplates.TryGetValue(id, out var templateCustom))
                templateCustom = new EmailTemplates {InstanceID = CurrentInstanceID, CategoryID = id};
            
            return View(templateCustom);
        }

        /// <summary>
        /// Saves category-specific templates. Four bodies are sanitized with the first flag false.
        /// InstanceID is always overwritten with the current instance, so the posted value is not
        /// used.
        /// </summary>
        [HttpPost]
        public IActionResult EditCategoryEmails(EmailTemplates model)
        {
            // CKEDITOR mail body fields use allowed tags specified here: http://docs.ckeditor.com/#!/api/CKEDITOR.config-cfg-allowedContent
            model.ClosedTicketEmailTemplate = StringUtils.SanitizeHtml(model.ClosedTicketEmailTemplate, false, true);
            model.EmailTemplate = StringUtils.SanitizeHtml(model.EmailTemplate, false, true);
            model.NewIssueConfirmationBody = StringUtils.SanitizeHtml(model.NewIssueConfirmationBody, false, true);
            model.NewIssueEmailTemplate = StringUtils.SanitizeHtml(model.NewIssueEmailTemplate, false, true);
            // The instance is set before SaveToDb, so the saved row always belongs to the current
            // instance.
            model.InstanceID = CurrentInstanceID;

            model.SaveToDb();
            // The cached dictionary is updated after the save, so the next GET of
            // EditCategoryEmails shows the new templates without reloading.
            HdSettings.CategorySpecificEmailTemplates[model.CategoryID] = model;

            return RedirectToAction("EditCategory", new { id = model.CategoryID });
        }

        /// <summary>
        /// Grants a user permission on a category. When the user is a technician and the current
        /// tech count does not exceed the plan maximum, the grant happens. Otherwise it happens
        /// only if the plan allows adding technicians. In every case the browser returns to the
        /// category page.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CategoryID", TableName = "hdCategories")]
        [ValidateInstanceForParameter(ParameterName = "userId", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
        public IActionResult AddCategoryPermission(int id, int userId)
        {
            //check if we have not exceeded the number of technicians available under a current plan
            if (UserUtils.IsTech(userId) && Instance.PlanInfo.Get(CurrentInstanceID).CurrentTechCount <= Instance.PlanInfo.Get(CurrentInstanceID).MaxTechsAllowed)
            {
                // For example, a technician with 5 technicians on a plan allowing 5 is granted
                // directly. With 6 on that plan, the call falls through to IsAddingTechsAllowed.
                TicketCategories.AddCategoryPermission(userId, id);
            }
            else if (Instance.PlanInfo.Get(CurrentInstanceID).IsAddingTechsAllowed()) //add usual permission
            {
                TicketCategories.AddCategoryPermission(userId, id);
            }
            return RedirectToAction("EditCategory", new { id });
        }


        /// <summary>
        /// Grants the category to every technician who is not an administrator. Technicians can
        /// optionally be narrowed to one company and one department, and each filter applies only
        /// when its id is supplied.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CategoryID", TableName = "hdCategories")]
        public IActionResult AddCategoryPermissionToAllTechs(int id, int? techCompanyId = null, int? techDepartmentId = null)
        {
            var techsToGrant = UserUtils.GetTechUsers(CurrentInstanceID).Where(u => !u.IsAdministrator);

            if (techCompanyId != null)
                techsToGrant = techsToGrant.Where(u => u.CompanyId == techCompanyId);

            if (techDepartmentId != null)
                techsToGrant = techsToGrant.Where(u => u.DepartmentID == techDepartmentId);

            // The filtered query is enumerated once here, and each remaining technician gets the
            // permission.
            foreach (var tech in techsToGrant)
                TicketCategories.AddCategoryPermission(tech.UserID, id);

            return RedirectToAction("EditCategory", new { id });
        }

        /// <summary>
        /// First marks the category as limited to specific users. Then the user is added as an
        /// allowed submitter, so granting one user also switches the category into restricted mode.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CategoryID", TableName = "hdCategories")] 
        public IActionResult AddCategorySubmitPermission(int id, int userId)
        {
            using (var c = DBUtils.GetNewOpenConnection())
                c.Execute("UPDATE hdCategories SET ForSpecificUsers=1 WHERE CategoryID=@CategoryID AND InstanceID=@InstanceID", new { categoryId = id, instanceID = CurrentInstanceID });

            TicketCategories.AddCategorySubmitPermission(userId, id);

            return RedirectToAction("EditCategory", new { id });
        }

        /// <summary>
        /// Same as AddCategorySubmitPermission, but submit rights go to every user of a company.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CategoryID", TableName = "hdCategories")]
        public IActionResult AddCategorySubmitPermissionByCompany(int id, int companyId)
        {
            using (var c = DBUtils.GetNewOpenConnection())
                c.Execute("UPDATE hdCategories SET ForSpecificUsers=1 WHERE CategoryID=@CategoryID AND InstanceID=@InstanceID", new { categoryId = id, instanceID = CurrentInstanceID });

            TicketCategories.AddCategorySubmitPermissionByCompany(companyId, id);

            return RedirectToAction("EditCategory", new { id });
        }

        /// <summary>
        /// The permission removals below each act on one user or company for the category and then
        /// return to the category page.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CategoryID", TableName = "hdCategories")] 
        public IActionResult DelCategoryPermission(int id, int userId)
        {
            TicketCategories.DelCategoryPermission(userId, id, CurrentInstanceID);
            return RedirectToAction("EditCategory", new { id });
        }

        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CategoryID", TableName = "hdCategories")] 
        public IActionResult DelCategorySubmitPermission(int id, int userId)
        {
            TicketCategories.DelCategorySubmitPermission(userId, id);
            return RedirectToAction("EditCategory", new { id });
        }

        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CategoryID", TableName = "hdCategories")] 
        public IActionResult DelCategorySubmitPermissionByCompany(int id, int companyId)
        {
            TicketCategories.DelCategorySubmitPermissionByCompany(companyId, id);
            return RedirectToAction("EditCategory", new { id });
        }

        /// <summary>
        /// Billing on a multi-instance install. On-premise installs are sent to BillingOnpremise
        /// instead. ViewBag.SuccessPlanUpgrade lets the view confirm a completed upgrade.
        /// </summary>
        public async Task<IActionResult> Billing(bool successPlanUpgrade = false)
        {
            if (!Instance.IsMultiInstanceApp)
                return RedirectToAction("BillingOnpremise");

            if (successPlanUpgrade) //when page is opened from paddle order success page
                Instance.PlanInfo.InvalidateCache(CurrentInstanceID); //so it will be recalculated by the next call

            ViewBag.SuccessPlanUpgrade = successPlanUpgrade;

            var model = await AdminBillingModel.Create(CurrentInstanceID);
            return View(model);
        }

        /// <summary>
        /// Plan selection page, reached on its own route. A failed switch passes its message
        /// through upgradeError.
        /// </summary>
        [Route("admin/Billing/Upgrade")]
        public async Task<IActionResult> ChangeBillingPlan(string upgradeError)
        {
            ViewBag.UpgradeError = upgradeError;

            var model = await AdminBillingModel.Create(CurrentInstanceID);
            return View(model);
        }

        public async Task<IActionResult> BillingOnpremise()
        {
            var model = await OnPremiseBillingModel.Create();
            return View(model);
        }

        //triggered from Billing.cshtml
        public async Task<IActionResult> SwitchPlan(string planName)
        {
            // The billing model is built fresh for this instance, and its UpgradePlan result
            // chooses between the Billing page, which invalidates the plan cache, and the upgrade
            // page with the error message.
            var adminBillingModel = await AdminBillingModel.Create(CurrentInstanceID);
            var switchingResult = await adminBillingModel.UpgradePlan(planName);

            if (switchingResult.Success)
                return RedirectToAction(nameof(Billing), new { successPlanUpgrade = true });
            return RedirectToAction(nameof(ChangeBillingPlan), new { upgradeError = switchingResult.Message });
        }

        /// <summary>
        /// Wraps the product list from FSGetAllProducts in an object under a products key and
        /// returns it as JSON.
        /// </summary>
        public async Task<JsonResult> GetFSProducts()
        {
            var products = await AdminBillingModel.FSGetAllProducts();
            return Json(new { products });
        }

        /// <summary>
        /// Creates or updates a rule, then optionally tests it. An id of 0 records the creator and
        /// creation time. Other ids record who updated the rule and when. After saving, a test run
        /// on a real ticket opens that ticket. Otherwise the browser returns to the rules list.
        /// </summary>
        public async Task<IActionResult> SaveRule(int id, string name, string hdnConditions, string hdnActions, string hdnElseActions, int TriggerType, int MatchType, string description, int? testTicketId, string test, int NestedTriggerType)
        {
            var model = id != 0 ? EditRuleModel.Create(id, CurrentInstanceID) : new EditRuleModel();

            if (id == 0)
            {
                model.Rule.CreatorUserID = User.UserID;
                model.Rule.CreationDate = HdSettingsService.CurrTime;
            }
            else
            {
                model.Rule.UpdatedUserID = User.UserID;
                model.Rule.UpdateDate = HdSettingsService.CurrTime;
            }

            // TriggerType -1 means the nested trigger select is in use. For example, TriggerType
            // -1 with NestedTriggerType 3 saves trigger 3 with nested true. -1 with -1 saves -1
            // with nested false, and TriggerType 2 saves 2 with nested false.
            bool nested = TriggerType == -1 && NestedTriggerType != -1;
            model.SaveRule(CurrentInstanceID, name, hdnConditions, hdnActions, hdnElseActions, TriggerType == -1 ? NestedTriggerType : TriggerType, MatchType, description, nested);

            // A test runs only when the Test button was pressed, a ticket id other than 0 was
            // given and the rule is not nested. Any other combination falls through to the rules
            // list.
            if (test == "Test" && testTicketId.HasValue)
            {
                if (testTicketId != 0 && !model.Rule.Nested)
                {
                    await model.Rule.ProcessRuleAsync(AutomationTicketInfo.Create(TicketUtils.GetTicketBasicInfo(testTicketId.Value)), User.UserID);
                    return RedirectToAction("ViewTicket", "Ticket", new { ticketId = testTicketId.Value });
                }
            }

            return RedirectToAction("Rules");
        }

        public IActionResult Tags()
        {
            return View(TagUtils.GetAllPossibleTags(CurrentInstanceID, true));
        }

        /// <summary>
        /// Renames a tag checked against hdTags, and returns nothing to the caller.
        /// </summary>
        [HttpPost]
        [ValidateInstanceForParameter(ParameterName = "tagId", ParameterColumnMapping = "TagID", TableName = "hdTags")] 
        public void RenameTag(int tagId, string name)
        {
            TagUtils.RenameTag(tagId, name);
        }

        /// <summary>
        /// Deletes or merges the checked tags. A merge needs mergeTagId to parse. Otherwise nothing
        /// changes, and each checked tag is merged into the target one at a time.
        /// </summary>
        public IActionResult BulkEditTags(string bulkaction)
        {
            var lAlltags = VariousUtils.GetCheckedIdsAfterPostback(Request, "cbDel");

            if (bulkaction == "delete")
            {
                lAlltags.ForEach(t => TagUtils.DeleteTag(t));
            }
            else if (bulkaction == "merge")
            {
                if (Int32.TryParse((string)Request.Form["mergeTagId"], out var mergeIntoTagId))
                {
                    lAlltags.ForEach(t => TagUtils.MergeTags(t, mergeIntoTagId));
                }
            }

            return RedirectToAction("Tags");
        }

        public IActionResult ViewCustomFields()
        {
            return View(new CustomFieldsModel(CurrentInstanceID));
        }

        public IActionResult CustomPriorities()
        {
            return View(TicketPriority.GetPriorities(CurrentInstanceID, true));
        }

        public IActionResult DeleteCustomPriority(int priorityId)
        {
            TicketPriority.DeleteCustomPriority(CurrentInstanceID, priorityId);
            return RedirectToAction("CustomPriorities");
        }

        public IActionResult AddCustomPriority(string name)
        {
            TicketPriority.AddCustomPriority(CurrentInstanceID, name);
            return RedirectToAction("CustomPriorities");
        }

        public IActionResult CustomStatuses()
        {
            return View(new CustomStatusesModel(CurrentInstanceID));
        }

        [ValidateInstanceForParameter(ParameterName = "statusId", ParameterColumnMapping = "StatusID", TableName = "hdStatus")] 
        public IActionResult DeleteCustomStatus(int statusId)
        {
            TicketStatuses.DeleteCustomStatus(statusId, CurrentInstanceID);
            return RedirectToAction("CustomStatuses");
        }

        /// <summary>
        /// An id of 0 starts a new status. A non-zero id whose CreateModel returns null leads to
        /// 404.
        /// </summary>
        public IActionResult EditCustomStatus(int id = 0)
        {
            var model = id != 0 ? EditCustomStatusModel.CreateModel(id) : new EditCustomStatusModel();

            if (model == null)
                return NotFound();

            return View(model);
        }

        /// <summary>
        /// StatusID comes from the route. A missing category selection is saved as an empty list.
        /// </summary>
        [HttpPost]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "StatusID", TableName = "hdStatus")] 
        public IActionResult EditCustomStatus(int id, EditCustomStatusModel model, List<int> catSelect)
        {
            model.StatusID = id;

            model.Categories = catSelect ?? new List<int>();

            model.SaveToDb(CurrentInstanceID);

            return RedirectToAction("CustomStatuses");
        }

        /// <summary>
        /// A field with an empty name is ignored. Otherwise the field is added with the posted
        /// type, access type, mandatory flag and grid flag.
        /// </summary>
        public IActionResult CreateCustomField(CustomFieldInfo field)
        {
            if (!string.IsNullOrEmpty(field.FieldName))
                CustomFields.AddField(field.FieldName, field.Type, CurrentInstanceID, field.AccessType, field.Mandatory, field.ShowInGrid);

            return RedirectToAction("ViewCustomFields");
        }

        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "FieldID", TableName = "hdCustomFields")] 
        public IActionResult DeleteCustomField(int id)
        {
            CustomFields.DeleteField(id);
            return RedirectToAction("ViewCustomFields");
        }

        /// <summary>
        /// Custom field order, parsed as in ChangeCustomFieldOptionsOrder.
        /// </summary>
        public IActionResult ChangeFieldsOrder()
        {
            int[] customFields = Request.Form["customFields[]"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x)).ToArray();
            CustomFieldsModel.ChangeCategoriesOrderAfterDragAndDrop(customFields, CurrentInstanceID);
            return Empty;
        }

        /// <summary>
        /// Shows the import and export page. The backup block sets BackupAvailable and BackupDate
        /// only when a backup file is found. Any exception there is swallowed, so the page always
        /// renders with BackupAvailable false.
        /// </summary>
        public IActionResult ImportExport()
        {
            ViewBag.BackupAvailable = false;

            try
            {
                var (file, _) = GetBackupPathAndFileName(CurrentInstanceID);
                if (file != null)
                {
                    // LastWriteTime is the local last-write time of the backup file.
                    var lastWriteTimeUtc = new FileInfo(file).LastWriteTime;
                    ViewBag.BackupDate = lastWriteTimeUtc;
                    ViewBag.BackupAvailable = true;
                }
            }
            catch { }

            return View();
        }

        /// <summary>
        /// Streams the backup as a binary download when one exists. Otherwise it returns a plain
        /// error message.
        /// </summary>
        public IActionResult DownloadBackup()
        {
            var (path, fileName) = GetBackupPathAndFileName(CurrentInstanceID);
            if (path != null)
            {
                var contentType = "application/octet-stream";
                return PhysicalFile(path, contentType, Path.GetFileName(fileName));
            }

            return Content("Error: Backup file not found.");
        }
        /// <summary>
        /// Reads the instance's BackupPath from Instances and places it under the fixed
        /// /mnt/dbBackups directory. The full path and the file name are returned only when that
        /// file exists. An empty BackupPath or a missing file gives (null, null).
        /// </summary>
        public static (string path, string fileName) GetBackupPathAndFileName(int instanceId)
        {
            using var c = DBUtils.GetNewOpenConnection();

            var backupFileName = c.ExecuteScalar<string>("SELECT BackupPath FROM Instances WHERE InstanceID=@InstanceID", new { instanceId });

            if (!string.IsNullOrEmpty(backupFileName))
            {
                var absolutePath = Path.Combine("/mnt/dbBackups", backupFileName);
                if (System.IO.File.Exists(absolutePath))
                    return (absolutePath, Path.GetFileName(absolutePath));
            }

            return (null, null);
        }

        /// <summary>
        /// Imports tickets from an uploaded CSV that is read fully into memory. The exception
        /// message is HTML-encoded before it goes on the error page. Success shows ImportExport
        /// with successEmail set.
        /// </summary>
        public async Task<IActionResult> Import(IFormFile csvFile)
        {
            using var stream = new StreamReader(csvFile.OpenReadStream());

            try
            {
                ImportUtils.ImportFromCSV(await stream.ReadToEndAsync(), User.UserInfo.Email, CurrentInstanceID);
            }
            catch (Exception ex)
            {
                return ErrorPage("Error", "Error message: " + HttpUtility.HtmlEncode(ex.Message));
            }
            ViewData["successEmail"] = true;
            return View("ImportExport");
        }

        /// <summary>
        /// Same flow as Import, for knowledge-base articles. The current user's id is passed along,
        /// which ImportKbFromCSV takes besides the email and instance.
        /// </summary>
        public async Task<IActionResult> KbImport(IFormFile csvKbFile)
        {
            using var stream = new StreamReader(csvKbFile.OpenReadStream());

            try
            {
                ImportUtils.ImportKbFromCSV(await stream.ReadToEndAsync(), User.UserInfo.Email, CurrentInstanceID, User.UserID);
            }
            catch (Exception ex)
            {
                return ErrorPage("Error", "Error message: " + HttpUtility.HtmlEncode(ex.Message));
            }
            ViewData["successEmail"] = true;
            return View("ImportExport");
        }

        /// <summary>
        /// Builds the ticket CSV for the chosen mode and optional date range. A missing
        /// includeCustomFields counts as false.
        /// </summary>
        public async Task<IActionResult> Export(
            string exportMode, 
            DateTime? exportDateFrom, 
            DateTime? exportDateTo,
            bool? includeCustomFields)
        {
            // The request-aborted token is passed on, so GetCSV receives the cancellation when the
            // client leaves the download. A null HttpContext gives the default, never-cancelled
            // token.
            byte[] file = 
                await ExportModel.GetCSV(
                    exportMode, 
                    exportDateFrom, exportDateTo, 
                    includeCustomFields ?? false, 
                    CurrentInstanceID, 
                    HttpContext?.RequestAborted ?? default);

            return File(file, "text/csv; charset=UTF-8", "tickets.csv");
        }

        public IActionResult ExportKb()
        {
            var csv = ExportModel.GetKbCSV(CurrentInstanceID);
            return File(csv, "text/csv; charset=UTF-8", "kb.csv");
        }
        /// <summary>
        /// Zendesk and Freshdesk imports run inside this request. Any exception becomes an error
        /// page with the raw message, and success shows ImportExport with successEmail set.
        /// </summary>
        public IActionResult ZendeskImport(string domain, string email, string password)
        {
            try
            {
                var zd = new Zendesk(email, password, domain, CurrentInstanceID, User.UserInfo.Email);
                zd.ImportTickets();
            }
            catch (Exception ex)
            {
                return ErrorPage("Error", "Error message: " + ex.Message);
            }

            ViewData["successEmail"] = true;
            return View("ImportExport");
        }

        public IActionResult FreshdeskImport(string domain, string apikey)
        {
            try
            {
                var fd = new Freshdesk(apikey, domain, CurrentInstanceID, User.UserInfo.Email);
                fd.ImportTickets();
            }
            catch (Exception ex)
            {
                return ErrorPage("Error", "Error message: " + ex.Message);
            }

            ViewData["successEmail"] = true;
            return View("ImportExport");
        }

        //Integration

        public IActionResult Integrations()
        {
            return View();
        }

        /// <summary>
        /// Return target of the Slack sign-in. A code is exchanged for a token response, and only
        /// an ok response turns Slack on and stores the incoming webhook URL. The view is shown in
        /// every case.
        /// </summary>
        [OAuthHijackingPropection]
        public async Task<IActionResult> Slack(string code)
        {
            if (!string.IsNullOrEmpty(code))
            {
                var responseToken = await OAuthUtils.Slack.GetTokenJsonResponse(code);

                if (responseToken.ok)
                {
                    HdSettings.Integration.SlackEnabled = true;
                    HdSettings.Integration.SlackWebhookURL =
                        responseToken.incoming_webhook.url;
                    HdSettings.Integration.UpdateIntegrationSettings();
                }
            }

            return View("Integration/Slack");
        }

        /// <summary>
        /// Only toggles Slack on or off. The stored webhook URL is left as it is.
        /// </summary>
        [HttpPost]
        public IActionResult Slack(IFormCollection formValues)
        {
            HdSettings.Integration.SlackEnabled = formValues["enabled"] == "1";
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        /// <summary>
        /// Return target of the GitHub sign-in. A code stores the access token, turns GitHub on and
        /// clears username and password. It then redirects so the code leaves the URL.
        /// disconnectAuth clears only the token.
        /// </summary>
        [HttpGet]
        [OAuthHijackingPropection]
        public async Task<IActionResult> Github(string code, bool disconnectAuth = false)
        {
            if (!string.IsNullOrEmpty(code))
            {
                var quiteToken = await OAuthUtils.Github.GetTokenJsonResponse(code);

                string token = quiteToken.access_token;

                HdSettings.Integration.GitHubToken = token;
                HdSettings.Integration.GitHubEnabled = true;
                // Username and password are blanked when a token arrives, so only the token
                // remains stored for the connection.
                HdSettings.Integration.GitHubUsername = "";
                HdSettings.Integration.GitHubPassword = "";

                HdSettings.Integration.UpdateIntegrationSettings();
                return RedirectToAction("Github");
            }

            if (disconnectAuth)
            {
                HdSettings.Integration.GitHubToken = null;
                HdSettings.Integration.UpdateIntegrationSettings();
                return RedirectToAction("Github");
            }

            return View("Integration/Github");
        }

        /// <summary>
        /// Enabling stores username and password and sets the enterprise URL, or clears it when the
        /// enterprise box is off. Disabling erases the OAuth token, and the other stored values are
        /// kept.
        /// </summary>
        [HttpPost]
        public IActionResult Github(IFormCollection formValues)
        {
            HdSettings.Integration.GitHubEnabled = formValues["enabled"] == "1";
            if (HdSettings.Integration.GitHubEnabled)
            {
                HdSettings.Integration.GitHubUsername = formValues["username"];
                HdSettings.Integration.GitHubPassword = formValues["password"];
                if (formValues["enterprise"] == "1")
                {
                    HdSettings.Integration.GithubEnterpriseUrl =
                        formValues["GithubEnterpriseUrl"];
                }
                else
                {
                    HdSettings.Integration.GithubEnterpriseUrl = "";
                }
            }
            else
            {
                HdSettings.Integration.GitHubToken = null;
            }

            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        /// <summary>
        /// Return target of the SurveyMonkey sign-in. The token from the code is stored and the
        /// browser is redirected without the code.
        /// </summary>
        [HttpGet]
        [OAuthHijackingPropection]
        public async Task<IActionResult> SurveyMonkey(string code)
        {
            if (!string.IsNullOrWhiteSpace(code))
            {
                var quiteToken = await OAuthUtils.SurveyMonkey.GetTokenJsonResponse(code);

                string token = quiteToken.access_token;

                HdSettings.Integration.SurveyMonkeyToken = token;

                HdSettings.Integration.UpdateIntegrationSettings();
                return RedirectToAction("SurveyMonkey");
            }

            return View("Integration/SurveyMonkey");
        }

        /// <summary>
        /// Every post clears the token and saves before anything else, so an enabled integration
        /// has no token until the sign-in returns to the GET action above.
        /// </summary>
        [HttpPost]
        public IActionResult SurveyMonkey(IFormCollection formValues)
        {
            HdSettings.Integration.SurveyMonkeyEnabled = formValues["enabled"] == "1";
            HdSettings.Integration.SurveyMonkeyToken = "";
            HdSettings.Integration.UpdateIntegrationSettings();

            if (HdSettings.Integration.SurveyMonkeyEnabled)
            {
                // The state carries this instance's escaped application URL followed by
                // Admin%2FSurveyMonkey, naming the action that receives the code.
                var url = "https://api.surveymonkey.com/oauth/authorize?response_type=code&redirect_uri=https%3A%2F%2Fwww.jitbit.com%2Foauthredirect&state="
                + Uri.EscapeDataString(VariousUtils.GetApplicationURL(this.CurrentInstanceID)) + "Admin%2FSurveyMonkey&client_id=" + OAuthUtils.SurveyMonkey.ClientId;

                return Redirect(url);
            }

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        [OAuthHijackingPropection]
        public async Task<IActionResult> Basecamp(string code)
        {
            if (!string.IsNullOrWhiteSpace(code))
            {
                var quiteToken = await OAuthUtils.Basecamp.GetTokenJsonResponse(code);

                string token = quiteToken.access_token;

                HdSettings.Integration.BasecampToken = token;

                HdSettings.Integration.UpdateIntegrationSettings();
                return RedirectToAction("Basecamp");
            }

            return View("Integration/Basecamp");
        }

        /// <summary>
        /// Same two-step flow as SurveyMonkey. The token is cleared and the account id stored
        /// before the browser is sent to the Basecamp authorization page.
        /// </summary>
        [HttpPost]
        public IActionResult Basecamp(IFormCollection formValues)
        {
            HdSettings.Integration.BasecampEnabled = formValues["enabled"] == "1";
            HdSettings.Integration.BasecampToken = "";
            HdSettings.Integration.BasecampAccID = formValues["BasecampAccID"];
            HdSettings.Integration.UpdateIntegrationSettings();

            if (HdSettings.Integration.BasecampEnabled)
            {
                var url =
                    "https://launchpad.37signals.com/authorization/new?type=web_server&redirect_uri=https%3A%2F%2Fwww.jitbit.com%2Foauthredirect&state="
                    + Uri.EscapeDataString(VariousUtils.GetApplicationURL(this.CurrentInstanceID)) + "Admin%2FBasecamp&client_id="
                    + OAuthUtils.Basecamp.ClientId;

                return Redirect(url);
            }

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult MsTeams()
        {
            return View("Integration/MsTeams");
        }

        /// <summary>
        /// The integration forms below share one pattern. The enabled flag is set from the posted
        /// "1", and credential fields are overwritten only while the integration is enabled.
        /// Disabling keeps the stored credentials and just turns the integration off.
        /// </summary>
        [HttpPost]
        public IActionResult MsTeams(IFormCollection formValues)
        {
            HdSettings.Integration.MsTeamsEnabled = formValues["enabled"] == "1";
            if (HdSettings.Integration.MsTeamsEnabled)
            {
                HdSettings.Integration.MsTeamsWebhookUrl = formValues["webhookurl"];
            }
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult ClickUp()
        {
            return View("Integration/ClickUp");
        }

        [HttpPost]
        public IActionResult ClickUp(IFormCollection formValues)
        {
            HdSettings.Integration.ClickUpEnabled = formValues["enabled"] == "1";
            if (HdSettings.Integration.ClickUpEnabled)
            {
                HdSettings.Integration.ClieckUpToken = formValues["key"];
            }
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult WhatsApp()
        {
            return View("Integration/WhatsApp");
        }

        [HttpPost]
        public IActionResult WhatsApp(IFormCollection formValues)
        {
            HdSettings.Integration.WhatsAppEnabled = formValues["enabled"] == "1";
            if (HdSettings.Integration.WhatsAppEnabled)
            {
                HdSettings.Integration.WhatsAppToken = formValues["token"];
                HdSettings.Integration.WhatsAppPhoneNumberId = formValues["phoneNumberId"];
            }
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult GitLab()
        {
            return View("Integration/GitLab");
        }

        [HttpPost]
        public IActionResult GitLab(IFormCollection formValues)
        {
            HdSettings.Integration.GitLabEnabled = formValues["enabled"] == "1";
            if (HdSettings.Integration.GitLabEnabled)
            {
                HdSettings.Integration.GitLabToken = formValues["token"];
                HdSettings.Integration.GitLabBaseUrl = formValues["GitLabBaseUrl"];
            }
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        /// <summary>
        /// The POST only toggles Stripe. The GET action below is the sign-in return target that
        /// stores the token and turns Stripe on.
        /// </summary>
        [HttpPost]
        public IActionResult Stripe(IFormCollection formValues)
        {
            HdSettings.Integration.StripeEnabled = formValues["enabled"] == "1";
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        [OAuthHijackingPropection]
        public async Task<IActionResult> Stripe(string code)
        {
            if (!string.IsNullOrEmpty(code))
            {
                var quiteToken = await OAuthUtils.Stripe.GetTokenJsonResponse(code);

                string token = quiteToken.access_token;

                HdSettings.Integration.StripeToken = token;
                HdSettings.Integration.StripeEnabled = true;

                HdSettings.Integration.UpdateIntegrationSettings();
                return RedirectToAction("Stripe");
            }

            return View("Integration/Stripe");
        }

        [HttpGet]
        public IActionResult VSO()
        {
            return View("Integration/VSO");
        }

        [HttpGet]
        public IActionResult Wordpress()
        {
            return View("Integration/Wordpress");
        }

        /// <summary>
        /// Azure DevOps settings are overwritten only while enabled.
        /// </summary>
        [HttpPost]
        public IActionResult VSO(IFormCollection formValues)
        {
            HdSettings.Integration.VSOEnabled = formValues["enabled"] == "1";
            if (HdSettings.Integration.VSOEnabled)
            {
                HdSettings.Integration.VSOSelfHosted = formValues["VSOSelfHosted"] == "true";
                // A self-hosted server takes its address from tfsurl, and the hosted service takes
                // the account name field. Both are stored in VSOAccountName.
                HdSettings.Integration.VSOAccountName = HdSettings.Integration.VSOSelfHosted ? formValues["tfsurl"] : formValues["accountname"];
                HdSettings.Integration.VSOUsername = formValues["username"];
                HdSettings.Integration.VSOToken = formValues["token"];
                HdSettings.Integration.VSOCollectionName = formValues["collection"];
            }
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult Harvest()
        {
            return View("Integration/Harvest");
        }

        [HttpPost]
        public IActionResult Harvest(IFormCollection formValues)
        {
            HdSettings.Integration.HarvestEnabled = formValues["enabled"] == "1";
            if (HdSettings.Integration.HarvestEnabled)
            {
                HdSettings.Integration.HarvestAccount = formValues["accountname"];
                HdSettings.Integration.HarvestUsername = formValues["username"];
                HdSettings.Integration.HarvestPassword = formValues["password"];
            }
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult SnipeIt()
        {
            return View("Integration/SnipeIt");
        }

        [HttpPost]
        public IActionResult SnipeIt(IFormCollection formValues)
        {
            HdSettings.Integration.SnipeItEnabled = formValues["enabled"] == "1";
            if (HdSettings.Integration.SnipeItEnabled)
            {
                HdSettings.Integration.SnipeItToken = formValues["key"];
                HdSettings.Integration.SnipeItUrl = formValues["url"];
            }
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult Lansweeper()
        {
            return View("Integration/Lansweeper");
        }

        [HttpPost]
        public IActionResult Lansweeper(IFormCollection formValues)
        {
            HdSettings.Integration.LansweeperEnabled = formValues["enabled"] == "1";
            if (HdSettings.Integration.LansweeperEnabled)
            {
                HdSettings.Integration.LansweeperToken = formValues["token"];
                HdSettings.Integration.LansweeperSiteId = formValues["siteId"];
            }
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }


        [HttpGet]
        public IActionResult ChatGPT()
        {
            return View("Integration/ChatGPT");
        }

        /// <summary>
        /// Saves the AI settings. On a trial instance it returns before changing anything.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ChatGPT(IFormCollection formValues)
        {
            if (Instance.IsTrial(this.CurrentInstanceID)) //prevent abuse of my API key by trial users
                return Redirect("~/Admin/Integrations");

            // The enabled flag is set first. The knowledge-base option and API key are read only
            // when it is on.
            HdSettings.Integration.GPTEnabled = formValues["enabled"] == "1";
            
            if (HdSettings.Integration.GPTEnabled)
            {
                bool newValue = formValues["includekb"] == "1";
                // Changing the include-KB option deletes the instance's KB index before the new
                // value is stored. Posting the same value leaves the index in place.
                if (HdSettings.Integration.GPTIncludeKB != newValue)
                    await AIUtils.KBGPTDeleteIndexForInstance(CurrentInstanceID);
                HdSettings.Integration.GPTIncludeKB = newValue;
            }

            //for on-premise installation, allow users to edit API key
            if (!Instance.IsMultiInstanceApp && HdSettings.Integration.GPTEnabled)
                HdSettings.Integration.GPTApiKey = formValues["key"];

            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult Bitbucket()
        {
            return View("Integration/Bitbucket");
        }

        [HttpGet]
        public IActionResult Trello()
        {
            return View("Integration/Trello");
        }

        [HttpGet]
        public IActionResult Zapier()
        {
            return View("Integration/Zapier");
        }

        [HttpPost]
        public IActionResult Zapier(IFormCollection formValues)
        {
            HdSettings.Integration.ZapierEnabled = formValues["enabled"] == "1";
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult PowerBi()
        {
            return View("Integration/PowerBi");
        }

        [HttpGet]
        public IActionResult UserLookup()
        {
            return View("Integration/UserLookup");
        }

        /// <summary>
        /// Saves the user-lookup endpoint and its optional basic-auth credentials. Credentials are
        /// overwritten only when basic auth is switched on.
        /// </summary>
        [HttpPost]
        public IActionResult UserLookup(IFormCollection formValues)
        {
            HdSettings.Integration.UserLookupEnabled = formValues["enabled"] == "1";
            if (HdSettings.Integration.UserLookupEnabled)
            {
                var newUrl = formValues["UserLookupURL"];

                // On multi-instance installs, a URL containing "172.30." gets the plain text
                // "Error", and UpdateIntegrationSettings is not called.
                if (Instance.IsMultiInstanceApp && newUrl.ToString().Contains("172.30."))
                    return Content("Error");

                HdSettings.Integration.UserLookupURL = newUrl;

                HdSettings.Integration.UserLookupBasicAuthEnabled = formValues["basicAuth"] == "1";
                if (HdSettings.Integration.UserLookupBasicAuthEnabled)
                {
                    HdSettings.Integration.UserLookupUsername = formValues["UserLookupUsername"];
                    HdSettings.Integration.UserLookupPassword = formValues["UserLookupPassword"];
                }
            }
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        /// <summary>
        /// Disabling Asana also erases both the access and refresh tokens, while enabling by itself
        /// stores nothing until the sign-in returns.
        /// </summary>
        [HttpPost]
        public IActionResult Asana(IFormCollection formValues)
        {
            HdSettings.Integration.AsanaEnabled = formValues["enabled"] == "1";
            if (!HdSettings.Integration.AsanaEnabled)
                HdSettings.Integration.AsanaAccessToken = HdSettings.Integration.AsanaRefreshToken = null;

            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        /// <summary>
        /// Return target of the Asana sign-in. Both tokens are stored and Asana is turned on, then
        /// the browser is redirected without the code.
        /// </summary>
        [HttpGet]
        [OAuthHijackingPropection]
        public async Task<IActionResult> Asana(string code)
        {
            if (!string.IsNullOrEmpty(code))
            {
                var responseToken = await OAuthUtils.Asana.GetTokenJsonResponse(code);

                HdSettings.Integration.AsanaAccessToken = responseToken.access_token;
                HdSettings.Integration.AsanaRefreshToken = responseToken.refresh_token;
                HdSettings.Integration.AsanaEnabled = true;
                HdSettings.Integration.UpdateIntegrationSettings();
                return RedirectToAction("Asana");
            }

            return View("Integration/Asana");
        }

        [HttpPost]
        public IActionResult Trello(IFormCollection formValues)
        {
            HdSettings.Integration.TrelloEnabled = formValues["enabled"] == "1";
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpPost]
        public IActionResult Bitbucket(IFormCollection formValues)
        {
            HdSettings.Integration.BitbucketEnabled = formValues["enabled"] == "1";
            if (HdSettings.Integration.BitbucketEnabled)
            {
                HdSettings.Integration.BitbucketUsername = formValues["username"];
                HdSettings.Integration.BitbucketPassword = formValues["password"];
            }
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult Jira()
        {
            return View("Integration/Jira");
        }

        /// <summary>
        /// Saves the Jira connection. Trailing slashes are removed from the URL first, so a URL
        /// ending in "/" is stored without it.
        /// </summary>
        [HttpPost]
        public IActionResult Jira(IFormCollection formValues)
        {
            HdSettings.Integration.JiraEnabled =
                formValues["enabled"] == "1";
            if (HdSettings.Integration.JiraEnabled)
            {
                var url = formValues["url"].ToString().TrimEnd('/');

                if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                {
                    ModelState.AddModelError("", "URL should start with 'http://' or 'https://'");
                    return View("Integration/Jira");
                }

                HdSettings.Integration.JiraUsername = formValues["username"];
                HdSettings.Integration.JiraPassword = formValues["password"];
                HdSettings.Integration.JiraUrl = url;
            }
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult Highrise()
        {
            return View("Integration/Highrise");
        }

        [HttpPost]
        public IActionResult Highrise(IFormCollection formValues)
        {
            HdSettings.Integration.HighriseEnabled = formValues["enabled"] == "1";
            if (HdSettings.Integration.HighriseEnabled)
            {
                var url = formValues["url"].ToString().TrimEnd('/');

                if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                {
                    ModelState.AddModelError("", "URL should start with 'http://' or 'https://'");
                    return View("Integration/Highrise");
                }

                HdSettings.Integration.HighriseToken = formValues["token"];
                HdSettings.Integration.HighriseUrl = url;
            }
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult GoogleDrive()
        {
            return View("Integration/GoogleDrive");
        }

        [HttpPost]
        public IActionResult GoogleDrive(IFormCollection formValues)
        {
            HdSettings.Integration.GoogleDriveEnabled =
                formValues["enabled"] == "1";
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult Box()
        {
            return View("Integration/Box");
        }

        [HttpPost]
        public IActionResult Box(IFormCollection formValues)
        {
            HdSettings.Integration.BoxEnabled = formValues["enabled"] == "1";
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult TeamViewer()
        {
            return View("Integration/TeamViewer");
        }

        /// <summary>
        /// A FieldID that does not parse as a whole number, including a missing one, clears the
        /// stored field id.
        /// </summary>
        [HttpPost]
        public IActionResult TeamViewer(IFormCollection formValues)
        {
            HdSettings.Integration.TeamViewerEnabled = formValues["enabled"] == "1";
            if (int.TryParse(formValues["FieldID"], out var teamviewerFieldId))
            {
                HdSettings.Integration.TeamViewerFieldID = teamviewerFieldId;
            }
            else
            {
                HdSettings.Integration.TeamViewerFieldID = null;
            }
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult OneDrive()
        {
            return View("Integration/OneDrive");
        }

        [HttpPost]
        public IActionResult OneDrive(IFormCollection formValues)
        {
            HdSettings.Integration.OneDriveEnabled = formValues["enabled"] == "1";
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        [HttpGet]
        public IActionResult Dropbox()
        {
            return View("Integration/Dropbox");
        }

        [HttpPost]
        public IActionResult Dropbox(IFormCollection formValues)
        {
            HdSettings.Integration.DropboxEnabled =
                formValues["enabled"] == "1";
            HdSettings.Integration.UpdateIntegrationSettings();

            return Redirect("~/Admin/Integrations");
        }

        /// <summary>
        /// The trimmed name either finds the existing company or creates a new one, and when an id
        /// comes back its edit page opens. An empty name or a null id returns to the list.
        /// </summary>
        public IActionResult CreateCompany(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                var companyId = UserUtils.GetOrCreateCompanyByName(CurrentInstanceID, name.Trim());
                if (companyId.HasValue)
                    return RedirectToAction("EditCompany", new { id = companyId.Value });
            }
            return RedirectToAction("Companies");
        }

        /// <summary>
        /// The department name is passed without trimming, and the browser always returns to the
        /// department list.
        /// </summary>
        public IActionResult CreateDepartment(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                UserUtils.GetOrCreateDepartmentByName(CurrentInstanceID, name);
            }
            return RedirectToAction("Departments");
        }

        /// <summary>
        /// Answers with a small script that sends the browser to User/Trial.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CompanyID", TableName = "hdCompanies")]
        public IActionResult EditCompany(int id)
        {
            return Content($@"<script>window.location='{Url.Content("~/User/Trial")}';</script>");
        }


        /// <summary>
        /// Saves, or deletes, one company. A posted model whose Id differs from the route id gets
        /// an empty result. The delete button removes the company. A valid model updates the
        /// company and its custom fields and opens the company page with changed=1. Otherwise the
        /// form is shown again.
        /// </summary>
        [HttpPost]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CompanyID", TableName = "hdCompanies")] 
        public IActionResult EditCompany(int id, AdminCompanyEditModel model, string delete)
        {

            if (model.Id != id)
                return Empty;

            if (!string.IsNullOrWhiteSpace(delete))
            {
                UserUtils.DeleteCompany(id, CurrentInstanceID);
                return RedirectToAction("Companies");
            }

            if (ModelState.IsValid)
            {
                model.Update(CurrentInstanceID);
                CustomFields.UpdateCustomFieldsFromPostBack(this, model.Id, CustomFieldUsageType.Company);

                return RedirectToAction("Company", "User", new { id = model.Id, changed = 1});
            }

            return View(model);
        }

        /// <summary>
        /// Deletes each checked company one by one for this instance.
        /// </summary>
        [HttpPost]
        public IActionResult BulkDeleteCompanies()
        {
            var lCheckedOnes = VariousUtils.GetCheckedIdsAfterPostback(Request, "cbDel");

            foreach (var i in lCheckedOnes)
                UserUtils.DeleteCompany(i, CurrentInstanceID);

            return RedirectToAction("Companies");
        }

        /// <summary>
        /// Runs Exchange autodiscover with the posted credentials. It returns JSON with the server
        /// URL on success, or the error and exception message on failure.
        /// </summary>
        [HttpPost]
        public IActionResult GetEWSServerUrl(string email, string login, string password, string autodiscoverUrl)
        {
            var succeeded = EmailProcessingHelpers.TryGetEWSAutodiscoverUrl(email, login, password, autodiscoverUrl, out var url, out var error, out var exceptionMessage);
            if (succeeded)
                return Json(new { success=true, serverUrl = url });

            return Json(new { success=false, exceptionError = error, exceptionMessage = exceptionMessage });
        }

        /// <summary>
        /// Department deletion and renaming below are checked against the Departments table.
        /// SaveDepartment returns nothing to its caller.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "DepartmentID", TableName = "Departments")] 
        public IActionResult DeleteDepartment(int id)
        {
            UserUtils.DeleteDepartment(id, CurrentInstanceID);
            return RedirectToAction("Departments");
        }

        /// <summary>
        /// Marks the widget as installed for this instance. The caller gets an empty response.
        /// </summary>
        public void SetWidgetInstalled()
        {
            using var c = DBUtils.GetNewOpenConnection();
            c.Execute("UPDATE Instances SET WidgetInstalled = 1 WHERE InstanceID = @InstanceId", new { instanceId = CurrentInstanceID });
        }

        [ValidateInstanceForParameter(ParameterName = "departmentId", ParameterColumnMapping = "DepartmentID", TableName = "Departments")] 
        public void SaveDepartment(int departmentId, string name)
        {
            UserUtils.UpdateDepartment(departmentId, name);
        }

        /// <summary>
        /// Shared handler for both Office 365 mailbox callbacks. A code creates a new mail server
        /// for this instance, with the GCC or commercial protocol. The code is exchanged for
        /// tokens, the mailbox name is fetched with the access token, and the server is saved and
        /// added to the in-memory list. An error parameter shows its encoded text, and with neither
        /// value the plain text "No code passed" is returned.
        /// </summary>
        private async Task<IActionResult> O365CallbackInternal(string code, string error, string error_description, bool isGcc)
        {
            if (!string.IsNullOrEmpty(code))
            {
                try
                {
                    var model = new MailServerSettings();
                    model.InstanceID = CurrentInstanceID;
                    model.Protocol = isGcc ? ServerType.Office365GCC : ServerType.Office365;

                    // The protocol is set before GetO365oAuthClient is called, because the GCC
                    // flag above decides which client exchanges the code.
                    var tokens = await model.GetO365oAuthClient().GetTokenJsonResponse(code);
                    var mailboxName = await Office365Utils.GetMailboxName(tokens.access_token, isGcc);

                    model.Office365Token = tokens.access_token;
                    model.Office365RefreshToken = tokens.refresh_token;
                    model.HostName = mailboxName;

                    model.SaveToDB();

                    // The new server is added to the in-memory list only after SaveToDB, so the
                    // list never holds an unsaved entry.
                    HdSettings.MailServers.Add(model);

                    return RedirectToAction("EmailServers");
                }
                catch (Exception ex)
                {
                    return ErrorPage("Failed to connect an Office 365 mailbox", "<code>" + ex.ToString() + "</code>");
                }
            }

            if (!string.IsNullOrEmpty(error))
            {
                return ErrorPage("Failed to connect an Office 365 mailbox", HttpUtility.HtmlEncode(error + " " + error_description));
            }

            return Content("No code passed");

        }


        public IActionResult EmailServers()
        {
            return View(new EmailServersModel(CurrentInstanceID));
        }

        /// <summary>
        /// The two public callbacks only fix the GCC flag. O365GccCallback passes true and
        /// O365Callback passes false.
        /// </summary>
        public Task<IActionResult> O365GccCallback(string code, string error, string error_description)
        {
            return O365CallbackInternal(code, error, error_description, true);
        }

        public Task<IActionResult> O365Callback(string code, string error, string error_description)
        {
            return O365CallbackInternal(code, error, error_description, false);
        }

        /// <summary>
        /// Saves a new or edited incoming mail server. The posted InstanceID must match the current
        /// one. A new GCC Office 365 mailbox first stores the client id and secret and goes to
        /// sign-in. An edited server keeps its tokens, and its password when the field is blank.
        /// The in-memory list is updated after the save.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "ServerID", ParameterColumnMapping = "ServerID", TableName = "hdPOPServers")] 
        public IActionResult SaveEmailServer(MailServerSettings model)
        {
            if (CurrentInstanceID != model.InstanceID) //check for instance spoofing
                return Content("Instance spoofing detected");

            // A null ServerID marks a mailbox that has not been saved yet.
            bool isNewMailbox = model.ServerID == null;

            if (isNewMailbox && model.Protocol == ServerType.Office365GCC)
            {
                // The GCC credentials are saved before the redirect, because the callback needs
                // them to exchange the code.
                HdSettings.Office365GccClientId = Request.Form["Office365GccClientId"];
                HdSettings.Office365GccClientSecret = Request.Form["Office365GccClientSecret"];

                HdSettings.UpdateSettings();

                // The state ends with Admin%2FO365GccCallback, so the code returns to the GCC
                // callback above.
                return Redirect($"https://login.microsoftonline.us/common/oauth2/v2.0/authorize?client_id={HdSettings.Office365GccClientId}&response_type=code&prompt=select_account&scope=offline_access%20User.Read%20Mail.ReadWrite&redirect_uri=https%3A%2F%2Fwww.jitbit.com%2Foauthredirect&state={Uri.EscapeDataString(VariousUtils.GetApplicationURL(Request))}Admin%2FO365GccCallback");
            }

            if (!isNewMailbox)
            {
                // Single throws when the id is missing from the in-memory list or appears in it
                // twice.
                var origin = HdSettings.MailServers.Where(s => s.ServerID == model.ServerID).Single();

                origin.Disabled = true; //to immediately stop polling this

                switch (model.Protocol)
                {
                    case ServerType.Office365:
                    case ServerType.Office365GCC:
                        // Office 365 servers keep the tokens from the stored copy, because the
                        // posted form carries no tokens.
                        model.Office365Token = origin.Office365Token; 
                        model.Office365RefreshToken = origin.Office365RefreshToken; 
                        break;
                }

                if (string.IsNullOrEmpty(model.Password)) //keep old password
                    model.Password = origin.Password;
            }

            // After saving, a new server is appended to the list. An edited one replaces the
            // stored copy at the same index, so the disabled original is no longer in the list.
            model.SaveToDB();

            if (isNewMailbox)
                HdSettings.MailServers.Add(model);
            else
                HdSettings.MailServers[HdSettings.MailServers.FindIndex(s => s.ServerID == model.ServerID)] = model;

            return RedirectToAction("EmailServers");
        }

        /// <summary>
        /// Sets and saves the enabled state on the object held in the in-memory list. Single throws
        /// if the id is missing.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "serverId", ParameterColumnMapping = "ServerID", TableName = "hdPOPServers")] 
        public IActionResult SaveEnabled(int serverId, bool enabled)
        {
            var oldServer = HdSettings.MailServers.Where(s => s.ServerID == serverId).Single();
            oldServer.Disabled = !enabled;
            oldServer.SaveToDB();

            return Empty;
        }

        /// <summary>
        /// Removes a server from the database and from the in-memory list. An id not found in the
        /// list changes nothing.
        /// </summary>
        [ValidateInstanceForParameter(ParameterName = "serverId", ParameterColumnMapping = "ServerID", TableName = "hdPOPServers")] 
        public IActionResult DeleteEmailServer(int serverId)
        {
            var oldServer = HdSettings.MailServers.FindIndex(s => s.ServerID == serverId);
            if (oldServer != -1)
            {
                var instanceCopy = HdSettings.MailServers[oldServer];
                instanceCopy.DeleteFromDB();

                // Marking the removed object disabled affects anything still holding a reference
                // to it, like origin.Disabled in SaveEmailServer.
                instanceCopy.Disabled = true;
                HdSettings.MailServers.RemoveAt(oldServer);
            }
            return RedirectToAction("EmailServers");
        }

        /// <summary>
        /// Tests a mail server, optionally fetching messages, and returns JSON with the result text
        /// and a success flag.
        /// </summary>
        public async Task<IActionResult> TestEmailServer(MailServerSettings model, bool Fetch = false)
        {
            // A saved server with a matching ServerID is tested from its stored copy, which holds
            // its tokens and password. A server that is not found, such as an unsaved one, is
            // tested from the posted form values.
            var modelInSession = HdSettings.MailServers.Where(s => s.ServerID == model.ServerID).FirstOrDefault();
            var (result, isError) = modelInSession != null ? await EmailServersModel.TestEmailServer(modelInSession, CurrentInstanceID, Fetch) : await EmailServersModel.TestEmailServer(model, CurrentInstanceID, Fetch);
            return Json(new { result = result, success = !isError });
        }
    }
}
