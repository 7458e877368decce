/*
 * Renders the shared page shell that wraps every view using this layout. It writes the head
 * (title, icons, theme stylesheet, colours from settings, custom CSS) and the body: announcement
 * bars that depend on role and state, the branded header, desktop tabs or a mobile menu, the
 * view's own body and sections, the footer, an admin changelog popup and the closing scripts.
 * Almost every branch reads three inputs: HdSettings for the instance, the current User's roles,
 * and the request (controller name, the SimpleMaster query value, smartphone detection). Output
 * order matters because inline scripts call $ before jQuery loads. A small queue set up in the
 * head collects those calls and is replayed just after jQuery's script tag.
 */
#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Shared__Layout), @"mvc.1.0.view", @"/Views/Shared/_Layout.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::HelpDesk;
    using global::HelpDesk.BusinessLayer;
    using global::HelpDesk.Resources;
    using global::Jitbit.Utils;
    #line default
    #line hidden
    /// <summary>
    /// The identifier ties this class to the layout path declared in the assembly-level attribute,
    /// so views that name that layout resolve to this type.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shared/_Layout.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Shared__Layout : HelpDesk.BusinessLayer.BaseViewPage<dynamic>
    {
        #line hidden
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// Holds the tag-helper context between the scope manager's Begin and End calls around the
        /// head element. It is reassigned by End, so it is only meaningful inside that pair.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// A single runner is reused for every tag helper this page executes.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Backing field for the lazily built scope manager below. It stays null until the first
        /// tag-helper scope is opened.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// The first access builds the manager with this page's start and end writing-scope
        /// callbacks. Content written inside a tag helper's body is therefore buffered for the
        /// helper instead of going straight to the response.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// The head tag helper instance is created per render in ExecuteAsync and added to the
        /// execution context before the runner processes the head element.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.HeadTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_HeadTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page top to bottom in one pass. Branches are evaluated per request, so
        /// the same layout yields different markup for anonymous users, techs, admins, smartphones
        /// and the SimpleMaster mode. The only awaited data fetch is the ticket count for large
        /// accounts. Sections supplied by the view are rendered at fixed points, and those not
        /// rendered are explicitly ignored near the end.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
	// The route is assumed to carry a controller value. The name is compared later against "KB"
	// (extra CSS, robots tags, head code) and "Admin" (plan warning).
	string controllerName = ViewContext.RouteData.Values["controller"].ToString();

            WriteLiteral("\r\n<!DOCTYPE html>\r\n<");
            WriteLiteral("html");
            // The html lang attribute comes from the instance language setting, not from the
            // current user's language used in the scripts at the end.
            BeginWriteAttribute("lang", " lang=\"", 192, "\"", 219, 1);
            WriteAttributeValue("", 199, HdSettings.Language, 199, 20, false);
            EndWriteAttribute();
            WriteLiteral(">\r\n");
            // Opens a tag-helper scope for the head element. The lambda that follows holds the
            // head's children and is not run here; the runner invokes it when the head tag helper
            // asks for its content.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("head", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "83148bdaaffee426f684c7d7133391e22ad0f82a9c2b84a415204d9d73345f9f4238", async() => {
                WriteLiteral("\r\n");
		// ViewBag.Title is dynamic, so the null-or-empty check is bound at run time. With no title
		// the tab shows only the site title; with "Tickets" it shows the site title, " - ", then
		// "Tickets".
		if (String.IsNullOrEmpty(ViewBag.Title))
		{
                WriteLiteral("\t\t<title>");
       Write(HdSettings.TitleNoHtml);
                WriteLiteral("</title>\r\n");
		}
		else
		{
                WriteLiteral("\t\t<title>");
       Write(HdSettings.TitleNoHtml);
                WriteLiteral(" - ");
                                 Write(ViewBag.Title);
                WriteLiteral("</title>\t\t\r\n");
		}
                WriteLiteral("\t<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\" />\r\n");
	// A custom favicon is served per instance. The "?v=" suffix is the stored image's Length, so a
	// new image of a different length gets a new URL. Without a custom image the default
	// favicon.ico is used.
	if (HdSettings.FaviconImage != null)
	{
                WriteLiteral("\t\t<link rel=\"icon\" type=\"image/x-icon\"");

                BeginWriteAttribute("href", " href=\"", 532, "\"", 648, 1);
WriteAttributeValue("", 539, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/File/FaviconImage/" + CurrentInstanceID.ToString(), false) + "?v=" + HdSettings.FaviconImage.Length.ToString(), 539, 109, false);
                EndWriteAttribute();
                WriteLiteral("> ");
	}
	else
	{
                WriteLiteral("\t\t<link rel=\"icon\" type=\"image/x-icon\"");

                BeginWriteAttribute("href", " href=\"", 782, "\"", 821, 1);
WriteAttributeValue("", 789, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/favicon.ico"), 789, 32, false);
                EndWriteAttribute();
                WriteLiteral("> \r\n");
	}
                WriteLiteral("\r\n");
	// Search engines are told not to index when the knowledge base is off or cannot be read
	// anonymously, which means there are no public pages worth indexing.
	if (HdSettings.DisableKB || !HdSettings.AllowAnonymousKBAccess)
	{
                WriteLiteral("\t\t<meta name=\"robots\" content=\"noindex\">");
	}
                WriteLiteral("\r\n\t<meta name=\"description\"");

                BeginWriteAttribute("content", " content=\"", 1101, "\"", 1187, 6);
// The description falls back to the site title when the view sets no MetaDescription. The fixed
// tagline words that follow are always appended after it.
WriteAttributeValue("", 1111, ViewBag.MetaDescription ?? HdSettings.Title, 1111, 46, false);
                WriteAttributeValue(" ", 1157, ":help", 1158, 6, true);
                WriteAttributeValue(" ", 1163, "desk", 1164, 5, true);
                WriteAttributeValue(" ", 1168, "software", 1169, 9, true);
                WriteAttributeValue(" ", 1177, "by", 1178, 3, true);
                WriteAttributeValue(" ", 1180, "Jitbit", 1181, 7, true);
                EndWriteAttribute();
                WriteLiteral(">\r\n\t<link");

                BeginWriteAttribute("href", " href=\"", 1197, "\"", 1355, 1);
// Picks one main stylesheet. Right-to-left wins over dark mode, so an RTL user who also has dark
// mode on still gets the RTL sheet. Only non-RTL users are checked for DarkMode, and everyone else
// gets the default sheet.
WriteAttributeValue("", 1204, Jitbit.Utils.WebHelpers.ContentCDN(Url, UserUtils.IsCurrentUserRtl(HdSettings) ? "~/js/main.rtl.min.css" : User.GetUserInfo().DarkMode ? "~/js/main_dark.min.css" : "~/js/main.min.css"), 1204, 151, false);
                EndWriteAttribute();
                WriteLiteral(" type=\"text/css\" rel=\"stylesheet\" />\r\n");

                // Each colour setting is written right after a literal '#', so the settings hold
                // bare hex digits: a HeaderBGColor of "1a2b3c" becomes "#1a2b3c".
                WriteLiteral("\t<style type=\"text/css\">\r\n\t\t#divBigHeader, .adminlogo {background-color:#");
                                             Write(HdSettings.HeaderBGColor);
                WriteLiteral("}\r\n\t\t.tabmenu2, .tabmenu li.active, .blueheader {background-color:#");
                                                         Write(HdSettings.MenuBarBGColor);
                WriteLiteral("}\r\n\t\t.tabmenu li a, #divBigHeader .topheader #logo #spanTitle {color:#");
                                                          Write(HdSettings.HeaderTextColor);
                WriteLiteral("}\r\n\t\t.tabmenu2 li a, .tabmenu2 {color:#");
                                     Write(HdSettings.MenuBarTextColor);
                WriteLiteral("}\r\n\t\t.tabmenu li.active a, .blueheader, .tabmenu2 > a, .tabmenu li>a:focus {color:#");
                                                                          Write(HdSettings.ActiveTabTextColor);
                WriteLiteral(";}\r\n\t\t");
   // Instance-wide custom CSS is emitted unencoded inside the same style block. It comes after the
   // colour rules, so its rules can override them.
   Write(Html.Raw(HdSettings.CustomCSS));
                WriteLiteral("\r\n\r\n");
		// Knowledge-base CSS is added only on pages served by the KB controller, still inside the
		// open style element.
		if (controllerName == "KB")
		{
Write(Html.Raw(HdSettings.KBCss));
		}
                WriteLiteral("\t</style>\r\n");
	// Trial instances on the multi-instance deployment keep their KB pages out of search indexes
	// and stop link following. Self-hosted and paid instances are unaffected.
	if (controllerName == "KB" && Jitbit.Utils.Instance.IsTrial(CurrentInstanceID) && Jitbit.Utils.Instance.IsMultiInstanceApp)
	{
                WriteLiteral("\t\t<meta name=\"robots\" content=\"noindex, nofollow\" />\r\n");
	}
                WriteLiteral("\r\n\t<link");

                BeginWriteAttribute("href", " href=\"", 2159, "\"", 2217, 1);
WriteAttributeValue("", 2166, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/fonts/css/font-awesome.min.css"), 2166, 51, false);
                EndWriteAttribute();
                WriteLiteral(" rel=\"stylesheet\" />\r\n\r\n\t<script>\r\n");

                // $$ runs f with argument s right away if the document has finished loading,
                // otherwise on the window load event. Callers get the same behaviour whenever they
                // call it.
                WriteLiteral("\t\tfunction $$(f,s){\"complete\"===document.readyState?f(s):window.addEventListener(\"load\",function(){f(s);})}");
		WriteLiteral("\r\n\t\twindow.qq=[];window.$=function(f){qq.push(f);};");
                WriteLiteral("\r\n\t</script>\r\n\r\n");

   // RenderSection with only a name treats the section as required, so the IsSectionDefined guard
   // lets views omit a Head section without an error.
   Write(IsSectionDefined("Head") ? RenderSection("Head") : null);
	// The maps key variable is written only for signed-in users; anonymous pages never define
	// window.gMapsApiKey.
	if (User.Identity.IsAuthenticated)
	{
                WriteLiteral("\t\t<script>window.gMapsApiKey = \"YOUR_GOOGLE_MAPS_API_KEY\";</script>\r\n");
	}
	// Any non-empty SimpleMaster query value switches to the stripped-down mode. The same check
	// also drops the header overlap class, hides the big header and omits the help link.
	if (!String.IsNullOrEmpty(Context.Request.Query["SimpleMaster"]))
	{
                WriteLiteral("\t<style type=\"text/css\">\r\n\t\tbody{min-width:300px;}\r\n\t</style>\r\n");
	}
                WriteLiteral("\t\r\n\t<link rel=\"apple-touch-icon-precomposed\"");

                BeginWriteAttribute("href", " href=\"", 3187, "\"", 3242, 1);
WriteAttributeValue("", 3194, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/images/apple-touch-icon.png"), 3194, 48, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n\t<meta name=\"msapplication-TileColor\" content=\"#FFFFFF\">\r\n\t<meta name=\"msapplication-TileImage\"");

                BeginWriteAttribute("content", " content=\"", 3343, "\"", 3392, 1);
WriteAttributeValue("", 3353, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/images/mstitle.png"), 3353, 39, false);
                EndWriteAttribute();
                WriteLiteral(">\r\n\r\n\t<meta name=\"slack-app-id\" content=\"YOUR_SLACK_APP_ID\">\r\n\r\n");
	// The multi-instance deployment loads the font from the public Google Fonts service. Other
	// installs load a local stylesheet through the content path helper.
	if (Jitbit.Utils.Instance.IsMultiInstanceApp)
	{
                WriteLiteral("\t\t<link href='https://fonts.googleapis.com/css?family=Open+Sans:400,600&display" +
                "=swap' rel='stylesheet' type='text/css'>\r\n");
	}
	else
	{
                WriteLiteral("\t\t<link");

                BeginWriteAttribute("href", " href='", 3632, "'", 3678, 1);
WriteAttributeValue("", 3639, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/fonts/opensans.css"), 3639, 39, false);
                EndWriteAttribute();
                WriteLiteral(" rel='stylesheet' type='text/css'>\r\n");
	}
            }
            );
            // Order matters here. The helper must be created and added to the context before
            // RunAsync, and the context must be ended only after its output is written.
            __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_HeadTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.HeadTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_HeadTagHelper);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If the head tag helper left the content untouched, the buffered lambda output is
            // pulled in so the head children still appear.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Closes the scope opened for the head and restores the previous execution context,
            // which is null at this top level.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n<");
            WriteLiteral("body ");
            // Right-to-left users get dir='rtl' on body, matching the RTL stylesheet chosen in the
            // head.
            Write(Html.Raw(UserUtils.IsCurrentUserRtl(HdSettings) ? "dir='rtl'" : ""));
            WriteLiteral(">\r\n\r\n<div id=\"content\" ");
               // Only anonymous visitors outside SimpleMaster mode get the overlapheader class on
               // the content wrapper.
               Write((!User.Identity.IsAuthenticated && String.IsNullOrEmpty(Context.Request.Query["SimpleMaster"])) ? "class=overlapheader" : "");
            WriteLiteral("> ");
            WriteLiteral("\r\n\r\n");
   // Admins are warned when at least one configured mailbox has its Disabled flag set. The
   // data-expiredays value is passed to the client along with the bar's name.
   if (UserUtils.IsCurrentUserAdmin())
   {
	   if (HdSettings.MailServers.Where(x => x.Disabled).Any())
	   {
                WriteLiteral("\t<div class=\"announcementbar\" data-name=\"mailerror\" data-expiredays=\"7\">\r\n\t\t<" +
                "b>IMPORTANT</b> One or more of your mailboxes are turned off (most likely due to " +
                "a connection error) <a");

                BeginWriteAttribute("href", " href=\"", 4272, "\"", 4315, 1);
WriteAttributeValue("", 4279, Url.Content("~/Admin/EmailServers"), 4279, 36, false);
                EndWriteAttribute();
                WriteLiteral(">check it out</a>\r\n\t\t<a href=\"javascript:void(0);\" title=\"dismiss\" class" +
                "=\"announcementClose\"><i class=\"fa fa-times-circle\" aria-hidden=\"true\"></i></" +
                "a>\r\n\t</div>\r\n");
	   }
   }
   if (UserUtils.IsCurrentUserAdmin())
   {
	   // Flags mailboxes that use IMAP or Exchange and whose host name contains "office365" in any
	   // letter case. One match is enough to show the bar.
	   if (HdSettings.MailServers.Where(x => (x.Protocol == Jitbit.Utils.ServerType.IMAP || x.Protocol == Jitbit.Utils.ServerType.Exchange) && x.HostName.ContainsIgnoreCase("office365")).Any())
	   {
                WriteLiteral("\t<div class=\"announcementbar\" data-name=\"o365switch\" data-expiredays=\"30\">" +
                "\r\n\t\t\tOffice 365 is disabling support for IMAP. You need to switch your mailbox" +
                "es to use the Office 365 protocol. <a target=\"_blank\" href=\"https://support.jit" +
                "bit.example/helpdesk/KB/View/50324709-\">More information...</a>\r\n\t\t<a href=\"javascri" +
                "pt:void(0);\" title=\"dismiss\" class=\"announcementClose\"><i class=\"fa fa-times-ci" +
                "rcle\" aria-hidden=\"true\"></i></a>\r\n\t</div>\r\n");
	   }
   }
                WriteLiteral("\r\n");
   // Shown only to admins while the outgoing mail check for this instance reports failure. The bar
   // text cites 15 consecutive connection errors, but the count itself is decided inside
   // SmtpIsFailed.
   if (UserUtils.IsCurrentUserAdmin() && SendMail.SmtpIsFailed(CurrentInstanceID))
   {
                WriteLiteral("\t<div class=\"announcementbar\" data-name=\"smtperror\" data-expiredays=\"7\">\r\n\t" +
                "\t<b>IMPORTANT</b> The outgoing SMTP email server seems to be down or misconfigu" +
                "red (15 connection errors in a row) <a");

                BeginWriteAttribute("href", " href=\"", 5454, "\"", 5490, 1);
WriteAttributeValue("", 5461, Url.Content("~/Admin/Email"), 5461, 29, false);
                EndWriteAttribute();
                WriteLiteral(">check the settings</a>\r\n\t\t<a href=\"javascript:void(0);\" title=\"dismiss\"" +
                " class=\"announcementClose\"><i class=\"fa fa-times-circle\" aria-hidden=\"true\"></" +
                "i></a>\r\n\t</div>\r\n");
   }
   // Applies only to multi-instance admins whose auto-purge setting is zero or negative. It awaits
   // the instance's total ticket count and suggests purging only above 400000: a count of 400000
   // shows nothing, while 400001 shows the bar with that number.
   if (Jitbit.Utils.Instance.IsMultiInstanceApp && User.IsAdmin() && HdSettings.DaysToDeleteAfter <= 0)
   {
	   var instanceStats = TicketStats.InstanceStats(CurrentInstanceID);
	   int ticketCount = await instanceStats.Get(GlobalStat.TotalTicketsCount);
	   if (ticketCount > 400000)
	   {
                WriteLiteral("\t\t<div class=\"announcementbar\" data-name=\"hugedb\" data-expiredays=\"60\">\r\n" +
                "\t\t\tYour account has ");
                                  Write(ticketCount);
                WriteLiteral(" tickets, please consider enabling <a");

                BeginWriteAttribute("href", " href=\"", 6034, "\"", 6098, 1);
WriteAttributeValue("", 6041, Url.Content("~/Admin/GeneralSettings#DaysToDeleteAfter"), 6041, 57, false);
                EndWriteAttribute();
                WriteLiteral(@">auto-purge</a> for tickets older than 2-3 years
			<a href=""https://support.jitbit.example/helpdesk/KB/View/5496619-how-to-purge-old-tickets"" target=""_blank"">learn more</a>
			<a href=""javascript:void(0);"" title=""dismiss"" class=""announcementClose""><i class=""fa fa-times-circle"" aria-hidden=""true""></i></a>
		</div>
");
	   }
   }
                WriteLiteral("\r\n");
   // Techs on non-phone browsers get two bars. Each carries a data-conditionfunction name, and
   // both share the data-name "notifications" with different expiry days.
   if (User.IsTech() && !Context.Request.IsSmartphone())
   {
                WriteLiteral(@"<div class=""announcementbar"" data-name=""notifications"" data-expiredays=""120"" data-conditionfunction=""areNotificationsDisabled"">
	Click the icon up here 🠅 (next to the address) to enable notifications in your browser for a better in-app experience
	<a href=""javascript:void(0);"" title=""dismiss"" class=""announcementClose""><i class=""fa fa-times-circle"" aria-hidden=""true""></i></a>
</div>
<div class=""announcementbar"" data-name=""notifications"" data-expiredays=""30"" data-conditionfunction=""IsIE"">
	You're using an outdated browser, some features may not work properly. Please use Edge, Chrome, Firefox, Safari etc.
	<a href=""javascript:void(0);"" title=""dismiss"" class=""announcementClose""><i class=""fa fa-times-circle"" aria-hidden=""true""></i></a>
</div>
");
   }
                WriteLiteral("\r\n");
   // Shown only to admins who are on an Admin controller page and whose plan reports a severe
   // overrun of allowed techs. It has no close button and no data-name, unlike the dismissible
   // bars.
   if (UserUtils.IsCurrentUserAdmin() && controllerName == "Admin" && Jitbit.Utils.Instance.PlanInfo.Get(CurrentInstanceID).SeverelyExceededAllowedTechCount())
   {
                WriteLiteral("\t<div class=\"announcementbar announcementerror\">\r\n\t\t<b>IMPORTANT</b> You hav" +
                "e severely exceeded the number of techs and admins allowed in your plan. <a");

                BeginWriteAttribute("href", " href=\"", 7543, "\"", 7581, 1);
WriteAttributeValue("", 7550, ExtensionOverrides.Action(Url,"Billing", "Admin"), 7550, 31, false);
                EndWriteAttribute();
                WriteLiteral(">More information...</a>\r\n\t</div>\r\n");
	}
                WriteLiteral("\r\n");
   // Trial techs not already in dark mode get a bar promoting the dark theme. It starts hidden
   // with display:none and names isDarkMode as its condition function.
   if (Jitbit.Utils.Instance.IsTrial(CurrentInstanceID) && User.IsTech() && !User.GetUserInfo().DarkMode)
   {
                WriteLiteral("\t<div class=\"announcementbar darkModeAnnouncement\" style=\"display:none;\" data-name=\"dark-mod" +
                "e\" data-conditionfunction=\"isDarkMode\" data-expiredays=\"90\">\r\n\t\t<b>Dark theme" +
                "!</b> Did you know we have a dark theme? You can turn it on in your <a");

                BeginWriteAttribute("href", " href=\"", 8039, "\"", 8076, 1);
WriteAttributeValue("", 8046, ExtensionOverrides.Action(Url,"Profile", "User"), 8046, 30, false);
                EndWriteAttribute();
                WriteLiteral(" target=\"_blank\">user profile</a>. Give it a try! \r\n\t\t<a href=\"#\" class=\"anno" +
                "uncementClose\"><i class=\"fa fa-times-circle\" aria-hidden=\"true\"></i></a>\r\n\t</di" +
                "v>\r\n");
   }
                WriteLiteral("\r\n");
     // Declared outside the if, but only assigned and used when the tenant announcement setting
     // has non-whitespace text.
     string announcementHtml;
   if (!string.IsNullOrWhiteSpace(HdSettings.TopAnnouncementHTML))
   {
	   announcementHtml = HdSettings.TopAnnouncementHTML;
	   // The "#tech#" marker limits an announcement to techs and is stripped before output.
	   // "#tech#Maintenance at 9" shows "Maintenance at 9" to techs and nothing to others, while
	   // text without the marker is shown to everyone.
	   if (!announcementHtml.Contains("#tech#") || User.IsTech())
	   {
                WriteLiteral("\t    <div class=\"announcementbar\" data-name=\"");
                                       // The data-name is a hash of the full announcement text,
                                       // marker included. Editing the text therefore gives the bar
                                       // a new name, and it is treated as a different
                                       // announcement.
                                       Write(announcementHtml.GetDeterministicHashCode());
                WriteLiteral("\" data-expiredays=\"5\">\r\n\t\t\t<a href=\"#\" title=\"Dismiss\" class=\"announceme" +
                "ntClose\"><i class=\"fa fa-times-circle\" aria-hidden=\"true\"></i></a>\r\n\t\t    ");
        Write(Html.Raw(announcementHtml.Replace("#tech#", "")));
                WriteLiteral("\r\n\t    </div>\r\n");
	   }
	}
                WriteLiteral("\r\n");
   // The admin-only announcement works like the general one but has no marker handling. Its raw
   // HTML and its hash-based name both use the setting exactly as stored.
   if (User.IsAdmin() && !string.IsNullOrWhiteSpace(HdSettings.TopAdminAnnouncementHTML))
   {
                WriteLiteral("\t<div class=\"announcementbar\" data-name=\"");
                                 Write(HdSettings.TopAdminAnnouncementHTML.GetDeterministicHashCode());
                WriteLiteral("\" data-expiredays=\"5\">\r\n\t\t<a href=\"#\" title=\"Dismiss\" class=\"announcementClose" +
                "\"><i class=\"fa fa-times-circle\" aria-hidden=\"true\"></i></a>\r\n\t\t");
   Write(Html.Raw(HdSettings.TopAdminAnnouncementHTML));
                WriteLiteral("\r\n\t</div>\r\n");
	}
                WriteLiteral("\r\n");
   // Trial admins see this bar only when the trial user limit check for the instance reports it is
   // exceeded.
   if (User.IsAdmin() && Jitbit.Utils.Instance.IsTrial(CurrentInstanceID) && UserUtils.IsTrialUserCountExceeded(CurrentInstanceID))
   {
                WriteLiteral("\t<div class=\"announcementbar\" data-name=\"max-trial-users\" data-expiredays=\"5\">\r" +
                "\n\t\tYou've exceeded the allowed number of users for trials. We limit that numb" +
                "er to prevent abuse from spammers, please contact us to lift this limitation.\r\n\t" +
                "\t<a href=\"#\" title=\"Dismiss\" class=\"announcementClose\"><i class=\"fa fa-times-cir" +
                "cle\" aria-hidden=\"true\"></i></a>\r\n\t</div>\r\n");
	}
                WriteLiteral("\r\n");
   if (User.IsTech() && !string.IsNullOrWhiteSpace(HdSettings.TopTechAnnouncementHTML))
   {
                WriteLiteral("\t<div class=\"announcementbar\" data-name=\"");
                                 Write(HdSettings.TopTechAnnouncementHTML.GetDeterministicHashCode());
                WriteLiteral("\" data-expiredays=\"5\">\r\n\t\t<a href=\"#\" title=\"Dismiss\" class=\"announcementClose" +
                "\"><i class=\"fa fa-times-circle\" aria-hidden=\"true\"></i></a>\r\n\t\t");
   Write(Html.Raw(HdSettings.TopTechAnnouncementHTML));
                WriteLiteral("\r\n\t</div>\r\n");
	}
                WriteLiteral("\r\n");
   // The global announcement is fetched three times in this block: once for the emptiness test,
   // once for the hash and once for the body. The name and content therefore each come from a
   // separate call.
   if (User.IsTech() && !string.IsNullOrEmpty(VariousUtils.GetGlobalAnnouncement()))
   {
                WriteLiteral("\t<div class=\"announcementbar\" data-name=\"");
                                 Write(VariousUtils.GetGlobalAnnouncement().GetDeterministicHashCode());
                WriteLiteral("\" data-expiredays=\"5\">\r\n\t\t");
   Write(Html.Raw(VariousUtils.GetGlobalAnnouncement()));
                WriteLiteral("\r\n\t\t<a href=\"#\" title=\"Dismiss\" class=\"announcementClose\"><i class=\"fa fa-t" +
                "imes-circle\" aria-hidden=\"true\"></i></a>\r\n\t</div>\r\n");
	}
                WriteLiteral("<div id=\"divBigHeader\" ");
                                // In SimpleMaster mode the whole big header stays in the markup
                                // but is hidden with an inline style.
                                Write(String.IsNullOrEmpty(Context.Request.Query["SimpleMaster"]) ? "" : "style=display:none");
                WriteLiteral(">\r\n\t<div");

                BeginWriteAttribute("class", " class=\"", 10535, "\"", 10576, 2);
                WriteAttributeValue("", 10543, "topheader", 10543, 9, true);
// The view can append extra classes to the top header through ViewBag.TopHeaderClass. A null value
// simply leaves "topheader" followed by a space.
WriteAttributeValue(" ", 10552, ViewBag.TopHeaderClass, 10553, 23, false);
                EndWriteAttribute();
                WriteLiteral(">\r\n\t\t<div id=\"logo\">\r\n\t\t\t<a");

                BeginWriteAttribute("href", " href=\"", 10604, "\"", 10700, 1);
// The logo link goes to the configured LogoURL, or to the application root when that setting is
// blank or whitespace.
WriteAttributeValue("", 10611, string.IsNullOrWhiteSpace(HdSettings.LogoURL) ? Url.Content("~/") : HdSettings.LogoURL, 10611, 89, false);
                EndWriteAttribute();
                WriteLiteral(">\r\n");
				// The uploaded logo image is skipped on smartphones, where only the text title
				// remains. Its URL carries the image Length as a version so that a change in size
				// produces a fresh URL.
				if (HdSettings.LogoImage != null && !Context.Request.IsSmartphone() )
				{
                WriteLiteral("\t\t\t\t\t<img alt=\"HelpDesk\"");

                BeginWriteAttribute("src", " src=\"", 10805, "\"", 10912, 1);
WriteAttributeValue("", 10811, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/File/LogoImage/" + CurrentInstanceID.ToString() + "?v=" + HdSettings.LogoImage.Length, false), 10811, 101, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n");
				}
                WriteLiteral("\t\t\t\t<span id=\"spanTitle\">");
                               // The site title is written as raw HTML here, while the page title
                               // element in the head uses TitleNoHtml.
                               Write(Html.Raw(HdSettings.Title));
                WriteLiteral("</span>\r\n\t\t\t</a>\r\n\t\t</div>\r\n\t\t<div id=\"userinfo\">\r\n");
			 // Read once and reused by both the new-ticket and the sign-in button conditions
			 // below.
			 bool isWindowsAuth = ADUtils.IsWindowsAuthentication();

			if (User.Identity.IsAuthenticated) { 
               Write(Html.Raw(Context.Request.IsSmartphone()? "" : VariousUtils.GetSpanLogoHtml(Html, CurrentInstanceID)));
					// A view hides the new-ticket button by setting ViewBag.HideNewTicketBtn to
					// any non-null value.
					if (ViewBag.HideNewTicketBtn == null && (isWindowsAuth == false  || User.Identity.IsAuthenticated || HdSettings.AllowGuestSubmission))
					{
                WriteLiteral("\t\t\t\t\t\t<span id=\"newTicket\">\r\n\t\t\t\t\t\t\t<a class=\"button newbutton\"");

                BeginWriteAttribute("href", " href=\"", 11592, "\"", 11628, 1);
WriteAttributeValue("", 11599, Url.Content("~/Tickets/New"), 11599, 29, false);
                EndWriteAttribute();
                BeginWriteAttribute("title", " title=\"", 11629, "\"", 11659, 1);
WriteAttributeValue("", 11637, LangStrings.NewTicket, 11637, 22, false);
                EndWriteAttribute();
                WriteLiteral("><i class=\"fa fa-plus\"></i>");
                                                                                      Write(LangStrings.NewTicket);
                WriteLiteral("</a>\r\n\t\t\t\t\t\t</span>\r\n");
					}
                WriteLiteral("\t\t\t\t\t<span class=\"divSearch\">\r\n\t\t\t\t\t\t<a");

                BeginWriteAttribute("href", " href=\"", 11779, "\"", 11818, 1);
WriteAttributeValue("", 11786, Url.Content("~/Tickets/Search"), 11786, 32, false);
                EndWriteAttribute();
                BeginWriteAttribute("title", " title=\"", 11819, "\"", 11868, 2);
WriteAttributeValue("", 11827, LangStrings.Advanced, 11827, 21, false);
WriteAttributeValue(" ", 11848, LangStrings.Search, 11849, 19, false);
                EndWriteAttribute();
                // Clicking the search icon with text in the box runs DoSearch and cancels
                // navigation. With an empty box the link falls through to the advanced search
                // page.
                WriteLiteral(" tabindex=\"-1\" onclick=\"if($(\'#tbQuery\').val()){ DoSearch(); return false;" +
                " }\"><i class=\"fa fa-search\"></i></a>\r\n\t\t\t\t\t\t<input type=\"text\" name=\"tbQuery" +
                "\" id=\"tbQuery\" maxlength=\"30\"");

                BeginWriteAttribute("placeholder", " placeholder=\"", 12048, "\"", 12092, 1);
WriteAttributeValue("", 12062, LangStrings.SearchPlaceHolder, 12062, 30, false);
                EndWriteAttribute();
                WriteLiteral(" title=\"Find tickets by text or simply enter a ticket ID here\" />\r\n\t\t\t" +
                "\t\t</span>\r\n");

                // The bell link starts hidden. The changelog script near the end of the page shows
                // it when there are enough new or important entries.
                WriteLiteral("\t\t\t\t\t<span class=\"changeloglink\" style=\"display:none\"><a style=\"color:#fd3e" +
                "3e;\" href=\"javascript:;\" title=\"New features available\"><i class=\"fa fa-bell-o" +
                "\" style=\"opacity:1\"></i></a></span>\r\n");

                WriteLiteral("\t\t\t\t\t<span id=\"spanLoggedIn\">\r\n\t\t\t\t\t\t<button type=\"button\" onclick=\"S" +
                "howRecents();\" id=\"btnUser\"><i style=\"font-size: 1.3em;\" class=\"fa fa-user\"></" +
                "i> &nbsp; ");
                                                                                                              Write(User.GetUserInfo().GetFirstnameOrLogin()); 
                WriteLiteral(" ");
                                                                                                                                            Write(User.GetUserInfo().OutOfOffice.Then("🏝️")); 
                WriteLiteral("&nbsp;<i class=\"fa fa-angle-down\"></i></button>\r\n\t\t\t\t\t</span>\r\n");
					// A red stop button appears only while the current principal reports it is
					// impersonating another user. The button navigates to the endpoint that ends
					// impersonation.
					if ((User as HDUserPrincipal).IsImpersonated())
					{
                WriteLiteral("\t\t\t\t\t\t<button type=\"button\" style=\"background:red\"");

                BeginWriteAttribute("onclick", " onclick=\"", 12785, "\"", 12860, 3);
                WriteAttributeValue("", 12795, "document.location.href=\'", 12795, 24, true);
WriteAttributeValue("", 12819, Url.Content("~/User/StopImpersonation"), 12819, 40, false);
                WriteAttributeValue("", 12859, "\'", 12859, 1, true);
                EndWriteAttribute();
                WriteLiteral(">Stop impersonation</button>\r\n");
					}
				}
				// The sign-in button appears only for anonymous users when Windows authentication
				// is off and the view has not set ViewBag.HideLoginBtn.
				if (!User.Identity.IsAuthenticated && !isWindowsAuth && ViewBag.HideLoginBtn == null) { 
                WriteLiteral("\t\t\t\t\t<button visible=\"false\" type=\"button\"");

                BeginWriteAttribute("onclick", " onclick=\"", 13046, "\"", 13109, 3);
                WriteAttributeValue("", 13056, "document.location.href=\'", 13056, 24, true);
WriteAttributeValue("", 13080, Url.Content("~/User/Login"), 13080, 28, false);
                WriteAttributeValue("", 13108, "\'", 13108, 1, true);
                EndWriteAttribute();
                WriteLiteral(">");
                                                                                                   Write(LangStrings.SignIn);
                WriteLiteral("</button>\r\n");
				}
                WriteLiteral("\t\t</div>\r\n\t\t<div class=\"grey outerroundedbox\" id=\"divRecent\">\r\n\t\t\t<img");

                BeginWriteAttribute("src", " src=\"", 13224, "\"", 13271, 1);
WriteAttributeValue("", 13230, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/images/indicator.svg"), 13230, 41, false);
                EndWriteAttribute();
                BeginWriteAttribute("alt", " alt=\"", 13272, "\"", 13278, 0);
                EndWriteAttribute();
                WriteLiteral(" />\r\n\t\t</div>\r\n\t\t<div style=\"clear:both\"></div>\r\n\t</div>\r\n\t\r\n");
	// Desktop browsers get a tab list, shown only to signed-in users. Smartphones instead get a
	// link showing the active menu name that toggles a select, and choosing an option navigates to
	// its value.
	if (!Context.Request.IsSmartphone())
	{
		if (User.Identity.IsAuthenticated) { 
                WriteLiteral("\t\t\t<ul class=\"tabmenu\">\r\n");
				if (User.Identity.IsAuthenticated) { 
                WriteLiteral("\t\t\t\t\t<li ");
                         // A tab is marked active when ViewBag.ActiveMenu equals its MenuElements
                         // value. If a view sets nothing, no tab is highlighted.
                         Write(Html.Raw((ViewBag.ActiveMenu == MenuElements.Tickets) ? "class='active'" : ""));
                WriteLiteral(">\r\n\t\t\t\t\t\t<a");

                BeginWriteAttribute("href", " href=\"", 13765, "\"", 13790, 1);
WriteAttributeValue("", 13772, Url.Content("~/"), 13772, 18, false);
                EndWriteAttribute();
                WriteLiteral("><i class=\"fa fa-inbox\"></i> ");
                                                        Write(LangStrings.Tickets);
                WriteLiteral("</a></li>\r\n");
				}
				if (!HdSettings.DisableKB)
				{
					// The KB tab needs the knowledge base enabled and either anonymous KB access
					// or a signed-in user.
					if (HdSettings.AllowAnonymousKBAccess || User.Identity.IsAuthenticated)
					{
                WriteLiteral("\t\t\t\t\t<li ");
                             Write(Html.Raw((ViewBag.ActiveMenu == MenuElements.KB)? "class='active'" : ""));
                WriteLiteral(">\r\n\t\t\t\t\t\t<a");

                BeginWriteAttribute("href", " href=\"", 14071, "\"", 14098, 1);
WriteAttributeValue("", 14078, Url.Content("~/KB"), 14078, 20, false);
                EndWriteAttribute();
                WriteLiteral("><i class=\"fa fa-book\"></i> ");
                                                     Write(LangStrings.KnowledgeBase);
                WriteLiteral("</a></li>\r\n");
					}
				}
				if (UserUtils.IsCurrentUserTech() && !HdSettings.DisableAssets)
				{
					// The Assets tab requires a tech with assets enabled. When assets are
					// restricted to admins, only admins see it.
					if (User.IsAdmin() || !HdSettings.RestrictAssetsToAdmins)
					{
                WriteLiteral("\t\t\t\t\t<li ");
                             Write(Html.Raw((ViewBag.ActiveMenu == MenuElements.Assets)?"class='active'":""));
                WriteLiteral(">\r\n\t\t\t\t\t\t<a");

                BeginWriteAttribute("href", " href=\"", 14413, "\"", 14444, 1);
WriteAttributeValue("", 14420, Url.Content("~/Assets"), 14420, 24, false);
                EndWriteAttribute();
                WriteLiteral("><i class=\"fa fa-laptop\"></i> ");
                                                       Write(LangStrings.Assets);
                WriteLiteral("</a></li>\r\n");
					}
				}
				// The Reports tab depends only on whether the settings allow any report, not on
				// the user's role.
				if (HdSettings.IsAnyReportAllowed())
				{
                WriteLiteral("\t\t\t\t\t<li ");
                         Write(Html.Raw((ViewBag.ActiveMenu == MenuElements.Reports)? "class='active'" : ""));
                WriteLiteral(">\r\n\t\t\t\t\t\t<a");

                BeginWriteAttribute("href", " href=\"", 14668, "\"", 14702, 1);
WriteAttributeValue("", 14675, Url.Content("~/Reporting"), 14675, 27, false);
                EndWriteAttribute();
                WriteLiteral("><i class=\"fa fa-bar-chart-o\"></i> ");
                                                          Write(LangStrings.Reports);
                WriteLiteral("</a></li>\r\n");
				}
				if (UserUtils.IsCurrentUserAdmin())
				{
                WriteLiteral("\t\t\t\t\t<li ");
                         Write(Html.Raw((ViewBag.ActiveMenu == MenuElements.Admin)? "class='active'" : ""));
                WriteLiteral(">\r\n\t\t\t\t\t\t<a");

                BeginWriteAttribute("href", " href=\"", 14929, "\"", 14959, 1);
WriteAttributeValue("", 14936, Url.Content("~/Admin"), 14936, 23, false);
                EndWriteAttribute();
                WriteLiteral("><i class=\"fa fa-cog\"></i> ");
                                                 Write(LangStrings.Administration);
                WriteLiteral("</a></li>\r\n");
				}
                WriteLiteral("\t\t\t\t<li>\r\n\t\t\t\t</li>\r\n\t\t\t</ul>\r\n");
		}
	}
	else
	{
                WriteLiteral("\t\t<div style=\"clear:both;text-align:center;margin:0 0 20px\">\r\n\t\t\t<a hre" +
                "f=\"javascript:;\" style=\"color:White;text-decoration:underline\" onclick=\"$(\'#dd" +
                "menu\').toggle().focus();\"><b>");
                                                                                                                             // On phones the active menu value is written as the
                                                                                                                             // label of the toggle link.
                                                                                                                             Write(ViewBag.ActiveMenu);
                WriteLiteral("</b></a><br />\r\n\t\t\t<select id=\"ddmenu\" style=\"display:none\" onchange=\"win" +
                "dow.location.href = $(this).val();\">\r\n\t\t\t\t<option");

                // The empty-valued "goto..." option is the initial selection, so picking a real
                // entry always fires onchange.
                BeginWriteAttribute("value", " value=\"", 15428, "\"", 15436, 0);
                EndWriteAttribute();
                WriteLiteral(">goto...</option>\r\n");
				if (User.Identity.IsAuthenticated) { 
                WriteLiteral("\t\t\t\t\t<option");

                BeginWriteAttribute("value", " value=\"", 15516, "\"", 15542, 1);
WriteAttributeValue("", 15524, Url.Content("~/"), 15524, 18, false);
                EndWriteAttribute();
                WriteLiteral(">");
                                              Write(LangStrings.Tickets);
                WriteLiteral("</option>\r\n\t\t\t\t\t<option");

                BeginWriteAttribute("value", " value=\"", 15587, "\"", 15627, 1);
WriteAttributeValue("", 15595, Url.Content("~/Tickets/Search"), 15595, 32, false);
                EndWriteAttribute();
                WriteLiteral(">");
                                                              Write(LangStrings.Search);
                WriteLiteral("</option>\r\n");
				}
				if (!HdSettings.DisableKB)
				{
					if (HdSettings.AllowAnonymousKBAccess || User.Identity.IsAuthenticated)
					{
                WriteLiteral("\t\t\t\t\t<option");

                BeginWriteAttribute("value", " value=\"", 15790, "\"", 15818, 1);
WriteAttributeValue("", 15798, Url.Content("~/KB"), 15798, 20, false);
                EndWriteAttribute();
                WriteLiteral(">");
                                           Write(LangStrings.KnowledgeBase);
                WriteLiteral("</option>\r\n");
					}
				}
				// Mobile options for Assets, Reports and Admin are each decided by the role and
				// setting checks shown on their if lines.
				if (UserUtils.IsCurrentUserTech() && !HdSettings.DisableAssets)
				{
                WriteLiteral("\t\t\t\t\t<option");

                BeginWriteAttribute("value", " value=\"", 15955, "\"", 15987, 1);
WriteAttributeValue("", 15963, Url.Content("~/Assets"), 15963, 24, false);
                EndWriteAttribute();
                WriteLiteral(">");
                                                 Write(LangStrings.Assets);
                WriteLiteral("</option>\r\n");
				}
				if (UserUtils.IsCurrentUserTech())
				{
                WriteLiteral("\t\t\t\t\t<option");

                BeginWriteAttribute("value", " value=\"", 16086, "\"", 16121, 1);
WriteAttributeValue("", 16094, Url.Content("~/Reporting"), 16094, 27, false);
                EndWriteAttribute();
                WriteLiteral(">");
                                                   Write(LangStrings.Reports);
                WriteLiteral("</option>\r\n");
				}
				if (UserUtils.IsCurrentUserAdmin())
				{
                WriteLiteral("\t\t\t\t\t<option");

                BeginWriteAttribute("value", " value=\"", 16222, "\"", 16253, 1);
WriteAttributeValue("", 16230, Url.Content("~/Admin"), 16230, 23, false);
                EndWriteAttribute();
                WriteLiteral(">");
                                               Write(LangStrings.Administration);
                WriteLiteral("</option>\r\n");
				}
                WriteLiteral("\t\t\t </select>\r\n\t\t </div>\r\n");
	}
   // The secondary tab bar is filled from TabMenu2 on desktop or TabMenu2Mobile on phones. Both
   // are optional, so a missing section just leaves the list empty.
   if (User.Identity.IsAuthenticated) { 
                WriteLiteral("\t\t<ul class=\"tabmenu2\">\r\n");
			if (!Context.Request.IsSmartphone())
				Write(RenderSection("TabMenu2", false));
			else
                Write(RenderSection("TabMenu2Mobile", false));
                WriteLiteral("\t\t</ul>\r\n");
	}
                WriteLiteral("\r\n");
// The framework raises an error at the end of rendering when a section defined by the view was
// never rendered. Marking both sections as ignored covers the one not chosen above, and both for
// anonymous users. Ignoring a section that was already rendered has no effect.
if (IsSectionDefined("TabMenu2Mobile"))
	IgnoreSection("TabMenu2Mobile");
if (IsSectionDefined("TabMenu2"))
	IgnoreSection("TabMenu2");
                WriteLiteral("\t<div style=\"clear:both\"></div>\r\n</div>");
                WriteLiteral("\r\n\r\n\r\n<div class=\"maincontent\">\r\n\t");
// The requesting view's own output goes inside the main content div, between the header and the
// footer.
Write(RenderBody());
                WriteLiteral("\r\n</div>\r\n\r\n</div>\r\n\r\n\r\n\r\n<div class=\"footer\">\r\n");
	   if (String.IsNullOrEmpty(Context.Request.Query["SimpleMaster"]))
	   {
                WriteLiteral("\t\t<a class=\"help\" id=\"anchorHelp\"");

                BeginWriteAttribute("href", " href=\"", 17045, "\"", 17122, 3);
                WriteAttributeValue("", 17052, "https://www.jitbit.example/docs/", 17052, 28, true);
// The help link's path segment is the view's ViewBag.HelpFile string, or "nohelp" when it is unset
// or not a string.
WriteAttributeValue("", 17080, ViewBag.HelpFile as string ?? "nohelp", 17080, 41, false);
                WriteAttributeValue("", 17121, "/", 17121, 1, true);
                EndWriteAttribute();
                WriteLiteral(" target=\"_new\" ><img");

                BeginWriteAttribute("src", " src=\"", 17143, "\"", 17190, 1);
WriteAttributeValue("", 17149, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/images/helpBtnBg.png"), 17149, 41, false);
                EndWriteAttribute();
                WriteLiteral(" alt=\"get help\" style=\"width:19px;\" /> ");
                                                                                                                     Write(LangStrings.GetHelp);
                WriteLiteral("</a>\r\n");
	   }
                WriteLiteral("\r\n\t<div class=\"poweredBy\" ");
                         // The powered-by block is always written but hidden by an inline style
                         // when HidePoweredBy is on.
                         Write(HdSettings.HidePoweredBy ? "style=display:none" : "");
                WriteLiteral(">\r\n");
		  // The two footer links differ only in their destination and tracking parameter,
		  // depending on whether this is the multi-instance deployment.
		  if (Jitbit.Utils.Instance.IsMultiInstanceApp)
		  {
                WriteLiteral("\r\n\t\t\t\t<a href=\"https://www.jitbit.example/saas-helpdesk/?utm_source=footer_link\"" +
                " rel=\"nofollow\" target=\"_blank\">Powered by <img class=\"logo\" alt=\"Jitbit Helpdesk" +
                " Logo\"");

                BeginWriteAttribute("src", " src=\"", 17558, "\"", 17606, 1);
WriteAttributeValue("", 17564, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/images/footerlogo.png"), 17564, 42, false);
                EndWriteAttribute();
                WriteLiteral(" /> Jitbit HelpDesk</a>\r\n\t\t\t");
		  }
		  else
		  {
                WriteLiteral("\r\n\t\t\t\t<a href=\"https://www.jitbit.example/helpdesk/?utm_source=footer_link_selfho" +
                "sted\" rel=\"nofollow\" target=\"_blank\">Powered by <img class=\"logo\" alt=\"Jitbit Help" +
                "desk Logo\"");

                BeginWriteAttribute("src", " src=\"", 17840, "\"", 17888, 1);
WriteAttributeValue("", 17846, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/images/footerlogo.png"), 17846, 42, false);
                EndWriteAttribute();
                WriteLiteral(" /> Jitbit HelpDesk</a>\r\n\t\t\t");
		  }
                WriteLiteral("\t</div>\r\n</div>\r\n\r\n");
   if (!Context.Request.IsSmartphone() && Jitbit.Utils.Instance.IsMultiInstanceApp && !Jitbit.Utils.Instance.IsTrial(CurrentInstanceID) && UserUtils.IsCurrentUserAdmin())
   {
                // The script compares the last id seen, kept in localStorage, with the first list
                // item's id. If lastSeen is 10 and the items are 14, 13, 12, 11, 10, four are
                // newer, so only those are shown and the bell appears; a single important one is
                // also enough. Clicking the bell opens the modal and stores the first id as seen.
                WriteLiteral(@"	<script>
		$(function () {
			try{
				var lastSeenId = localStorage.getItem(""changeLogLastSeenID"");
				var lastUpdateId = $("".changeloglist li"").first().data(""id"");
				if (lastSeenId == null || parseInt(lastSeenId) < parseInt(lastUpdateId)) {
					//there are new updates, let's see how many
					var newUpdates;
					if (lastSeenId != null) {
						newUpdates = $("".changeloglist li"").filter(function () {
							return parseInt($(this).data(""id"")) > parseInt(lastSeenId);
						});
					} else {
						newUpdates = $("".changeloglist li"");
					}
                    
					var hasImportantUpdates = newUpdates.filter(function () { return $(this).data(""important"") == ""True"" }).length > 0;
					if (newUpdates.length >= 4 || hasImportantUpdates) { //there are more than 4 new updates. Show them and hide old updates
						$("".changeloglist li"").hide();
						newUpdates.show();
						$("".changeloglink"").show(); 
					}
				}
			}  catch (e) {}

			$("".changeloglink a"").click(function () {
			");

                WriteLiteral(@"	$("".changelogpopup"").modal();
				try {
					localStorage.setItem(""changeLogLastSeenID"", $("".changeloglist li"").first().data(""id""));
				} catch (e) {
					return;
				}

				$("".changeloglink"").hide();
			});
		});
	</script>
	<div class=""outerroundedbox changelogpopup"" style=""display:none;"">
		<h3>We've recently updated the Helpdesk app. Here are the new fixes and features:</h3>
		<br />
		<ul class=""changeloglist"">
");
             // Each entry becomes a list item whose data-id holds its ID. The list order follows
             // the collection, and the script above treats the first item as the newest.
             foreach (var changelogitem in AppChangeLog.HDChangeLog)
             {
                WriteLiteral("\t\t\t\t<li data-id=\'");
                             Write(changelogitem.ID);
                WriteLiteral("\' data-important=\"");
                                                    // A C# bool is written as "True" or "False", which
                                                    // is the exact string the script's important filter
                                                    // compares against.
                                                    Write(changelogitem.IsImportant);
                WriteLiteral("\">");
                                                                                         Write(Html.Raw(AppChangeLog.GetHtmlForChangeLogType(changelogitem.Type)));
                WriteLiteral(" <div class=\"clDescription\">");
                                                                                                                                                                                    Write(Html.Raw(changelogitem.Body));
                WriteLiteral("</div></li>\r\n");
             }
                WriteLiteral("\t\t</ul>\r\n\t\t<br />\r\n\t\t<div class=\"grey2\" style=\"float:left\">We will occasional" +
                "ly show only the most important updates here, to administrators only. You can a" +
                "lso click on the link at the bottom of the main admin page to see this list at a" +
                "ny time.</div>\r\n\t\t<br style=\"clear:both\" />\r\n\t</div>\r\n");
   }
                WriteLiteral("\r\n\r\n<script>\r\n");

                // These globals are written before any library script, so the later scripts can
                // read the app root, the content root, the user's language and the current user's
                // id.
                WriteLiteral("\tvar globalRootAppUrl = \'");
                   Write(Url.Content("~/"));
                WriteLiteral("\';\r\n");

                WriteLiteral("\tvar globalRootCdnUrl = \'");
                    Write(Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/"));
                WriteLiteral("\';\r\n");

                WriteLiteral("\tvar globalLang = \'");
                // The client language comes from the current user's resolved language. The same
                // value selects the language strings file loaded below.
                Write(UserUtils.GetCurrentUserLanguage(HdSettings));
                WriteLiteral("\';\r\n\r\n\tvar GlobalApp = {\r\n\t\tCurrentUserId: ");
                   Write(User.GetUserID());
                WriteLiteral("\r\n\t}\r\n</script>\r\n\r\n");

                WriteLiteral("<script");

                BeginWriteAttribute("src", " src=\"", 20369, "\"", 20417, 1);
// jQuery must load before the next inline script. That script replays every callback queued in
// window.qq through the real $, so the queue must stay ahead of it.
WriteAttributeValue("", 20375, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/Scripts/jquery.min.js"), 20375, 42, false);
                EndWriteAttribute();
                WriteLiteral("></script>\r\n<script>qq.forEach(function(f){$(f)});</script>");
                WriteLiteral("\r\n\r\n");
Write(Jitbit.Utils.WebHelpers.AddScriptFile(Html, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/js/jquery.unobtrusive-ajax.min.js")));
                WriteLiteral(" ");
                WriteLiteral("\r\n\r\n");

                WriteLiteral("<script");

                BeginWriteAttribute("src", " src=\"", 20646, "\"", 20762, 1);
// The language strings JSON is requested per language with the defer attribute, so it runs after
// parsing and does not block the rest of the page.
WriteAttributeValue("", 20652, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/File/LangStringsJson?l=" + UserUtils.GetCurrentUserLanguage(HdSettings), false), 20652, 110, false);
                EndWriteAttribute();
                WriteLiteral(" defer></script>\r\n\r\n");
Write(Jitbit.Utils.WebHelpers.AddScriptFile(Html, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/js/utils.js")));
                WriteLiteral("\r\n");
Write(Jitbit.Utils.WebHelpers.AddScriptFile(Html, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/js/jquery.cookie.js")));
                WriteLiteral("\r\n");
Write(Jitbit.Utils.WebHelpers.AddScriptFile(Html, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/js/jquery.simplemodal.min.js")));
                WriteLiteral("\r\n\r\n");
   // Self-hosted trials load a tooltip library. After a 300 ms delay they wrap each .disabledTrial
   // element in a span and attach a tooltip saying the feature is disabled.
   if (Jitbit.Utils.WebHelpers.IsSelfHostedTrial(Html))
   {
                WriteLiteral("\t<link");

                BeginWriteAttribute("href", " href=\"", 21073, "\"", 21119, 1);
WriteAttributeValue("", 21080, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/js/tooltipster.css"), 21080, 39, false);
                EndWriteAttribute();
                WriteLiteral(" rel=\"stylesheet\" />\r\n");
Write(Jitbit.Utils.WebHelpers.AddScriptFile(Html, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/js/jquery.tooltipster.min.js")));
                WriteLiteral("\t<script>\r\n\t\t$(function () {\r\n");
			string text = (Jitbit.Utils.Instance.IsTrial(CurrentInstanceID) || Jitbit.Utils.WebHelpers.IsSelfHostedTrial(Html)) ? "Disabled in the trial version" : "Disabled in your current plan";
                WriteLiteral("\t\t\t\tsetTimeout(function () {\r\n\t\t\t\t\t$(\'.disabledTrial\').wrap(\"<span></span>" +
                "\").parent().tooltipster({\r\n\t\t\t\t\tcontent: \'");
						 Write(text);
                WriteLiteral("\',\r\n\t\t\t\t\ttheme: \'my-custom-theme\'\r\n\t\t\t\t});\r\n\t\t\t})\r\n\t\t}, 300);" +
                "\r\n\t</script>\r\n");
		}
                WriteLiteral("\r\n");
   // The SignalR client script is loaded only for techs.
   if (User.IsTech())
   {
Write(Jitbit.Utils.WebHelpers.AddScriptFile(Html, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/Scripts/dist/browser/signalr.min.js")));
	}
                WriteLiteral("\r\n");
Jitbit.Utils.WebHelpers.RenderCss(Html);
                WriteLiteral("\r\n");
   // Custom JavaScript is served per instance as a deferred file. Its URL carries CustomJSHash, so
   // changing the script yields a new URL.
   if (!String.IsNullOrEmpty(HdSettings.CustomJS))
   {
                WriteLiteral("\t<script");

                BeginWriteAttribute("src", " src=\"", 21986, "\"", 22100, 1);
WriteAttributeValue("", 21992, Jitbit.Utils.WebHelpers.ContentCDN(Url , "~/File/CustomJs/" + CurrentInstanceID.ToString() + "?v=" + HdSettings.CustomJSHash, false), 21992, 108, false);
                EndWriteAttribute();
                WriteLiteral(" defer></script>\r\n");
   }
	   if (controllerName == "KB" && !String.IsNullOrEmpty(HdSettings.KBHeadCode))
	   {
           // KB head code that ends with "</script>" after trimming whitespace is written as raw
           // markup. The span comparison is ordinal and case-sensitive, so "</SCRIPT>" takes the
           // other branch.
           if (HdSettings.KBHeadCode.AsSpan().Trim().EndsWith("</script>"))
           {
Write(Html.Raw(HdSettings.KBHeadCode));
          } else { 
                // Any other head code is escaped as a JavaScript string literal and run through
                // eval inside try/catch. A snippet like console.log('x') therefore runs as script,
                // and errors it throws are swallowed.
                WriteLiteral("\t\t<script>try { eval(\"");
                               Write(Html.Raw(System.Web.HttpUtility.JavaScriptStringEncode(HdSettings.KBHeadCode)));
                WriteLiteral("\"); } catch(e) { }</script>\r\n");
           } 
	   }
                WriteLiteral("\r\n");
     // Every page except the ViewTicket action clears the "ticketIds" session storage entry. The
     // route must carry an action value for this comparison.
     if (ViewContext.RouteData.Values["action"].ToString() != "ViewTicket")
     { 
                WriteLiteral("\t<script> try { if (sessionStorage) sessionStorage.removeItem(\"ticketIds\"); } "
                + "catch (ex) { }</script> ");
     } 
                WriteLiteral("\r\n</");
                WriteLiteral("body>\r\n</");
                WriteLiteral("html>");
            }
            #pragma warning restore 1998
        /// <summary>
        /// The injected properties are assigned before ExecuteAsync runs. The default! initialisers
        /// only satisfy nullability until then.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
