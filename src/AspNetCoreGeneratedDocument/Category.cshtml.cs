/*
 * Renders the knowledge-base page for one category as HTML. It first sets ViewBag values for the
 * layout, then registers a head section and two breadcrumb sections, then writes the body: the
 * category sidebar, the category name, its notes and its article list. Below the body come action
 * buttons that depend on the user's role and sign-in state. Last come inline scripts that must
 * match those buttons: StartSorting for the reorder button and Subscribe/Unsubscribe for the
 * subscription button. Each script is written only under a condition that holds whenever its
 * button is shown.
 */
#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_KB_Category), @"mvc.1.0.view", @"/Views/KB/Category.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "Views\KB\Category.cshtml"
using HelpDesk;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "Views\KB\Category.cshtml"
using HelpDesk.BusinessLayer;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "Views\KB\Category.cshtml"
using Jitbit.Utils;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "Views\KB\Category.cshtml"
using HelpDesk.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "Views\KB\Category.cshtml"
using HelpDesk.Resources;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "Views\KB\Category.cshtml"
using System.Security.Claims;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The page's Model is a KBModel that carries the category id, name and notes, an optional tag
    /// id, and the articles to list.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/KB/Category.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_KB_Category : HelpDesk.BusinessLayer.BaseViewPage<KBModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the output strictly top to bottom. The DefineSection calls only register
        /// callbacks, which the layout renders wherever it places those sections, so their markup
        /// does not appear at this point in the stream.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 8 "Views\KB\Category.cshtml"
   
	// The title joins the localized knowledge-base label and the category name with " - ". If the
	// label is "Knowledge Base" and the category is "Printers", the title is "Knowledge Base -
	// Printers".
	ViewBag.Title = LangStrings.KnowledgeBase + " - " + Model.CategoryName;
	ViewBag.ActiveMenu = MenuElements.KB;
	ViewBag.HelpFile = "kbase";
	// The notes are rendered as raw HTML further down, so tags are stripped here to give a
	// plain-text meta description.
	ViewBag.MetaDescription = StringUtils.StripHTMLFast(Model.CategoryNotes);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
            DefineSection("Head", async() => {
                WriteLiteral("\r\n");
#nullable restore
#line 15 "Views\KB\Category.cshtml"
		// The fixed-width viewport meta tag is added only for requests that WebHelpers recognizes
		// as coming from a smartphone.
		if (WebHelpers.IsSmartphone(Context.Request))
		{
			
#line default
#line hidden
#nullable disable
                WriteLiteral("\t\t<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no\" /> ");
#nullable restore
#line 17 "Views\KB\Category.cshtml"
		}

		// The canonical link is written only when TagID is null. Its URL is the category id, a
		// hyphen and the name passed through FormatForURL. For id 12 this gives ~/KB/Category/12-
		// followed by the formatted name.
		if (!Model.TagID.HasValue)
		{

#line default
#line hidden
#nullable disable
                WriteLiteral("		<link rel=\"canonical\"");
                BeginWriteAttribute("href", " href=\"", 610, "\"", 708, 1);
#nullable restore
#line 20 "Views\KB\Category.cshtml"
WriteAttributeValue("", 617, Url.Content("~/KB/Category/" + Model.CategoryID.ToString() + "-" + StringUtils.FormatForURL(Model.CategoryName)), 617, 91, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\r\n");
#nullable restore
#line 21 "Views\KB\Category.cshtml"
		}
	

#line default
#line hidden
#nullable disable
            }
            );
            WriteLiteral("\r\n");
            // Desktop breadcrumb: a link to the knowledge-base root, a » separator, then the
            // category name as plain text.
            DefineSection("TabMenu2", async() => {
                WriteLiteral("\r\n\t<a");
                BeginWriteAttribute("href", " href=\"", 747, "\"", 774, 1);
#nullable restore
#line 26 "Views\KB\Category.cshtml"
WriteAttributeValue("", 754, Url.Content("~/KB"), 754, 20, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(">");
#nullable restore
#line 26 "Views\KB\Category.cshtml"
                                    Write(LangStrings.KnowledgeBase);

#line default
#line hidden
#nullable disable
                WriteLiteral("</a> &raquo;\r\n\t");
#nullable restore
#line 27 "Views\KB\Category.cshtml"
// Write HTML-encodes the name, unlike the notes below, which go through Html.Raw.
Write(Model.CategoryName);

#line default
#line hidden
#nullable disable
                WriteLiteral("\r\n");
            }
            );
            // Mobile breadcrumb; its markup is identical to TabMenu2 and must be kept in step with
            // it.
            DefineSection("TabMenu2Mobile", async() => {
                WriteLiteral("\r\n\t<a");
                BeginWriteAttribute("href", " href=\"", 871, "\"", 898, 1);
#nullable restore
#line 32 "Views\KB\Category.cshtml"
WriteAttributeValue("", 878, Url.Content("~/KB"), 878, 20, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(">");
#nullable restore
#line 32 "Views\KB\Category.cshtml"
                                    Write(LangStrings.KnowledgeBase);

#line default
#line hidden
#nullable disable
                WriteLiteral("</a> &raquo;\r\n\t");
#nullable restore
#line 33 "Views\KB\Category.cshtml"
Write(Model.CategoryName);

#line default
#line hidden
#nullable disable
                WriteLiteral("\r\n");
            }
            );
            WriteLiteral(@"
<div class=""kbViewContainer"">

	");
#nullable restore
#line 40 "Views\KB\Category.cshtml"
// The sidebar partial gets a fresh KBModel for the current instance rather than this page's model.
// It also gets a new ViewDataDictionary copied from ViewData with "CategoryId" added, so the
// partial can see the current category without changing this page's ViewData.
Write(Html.Partial("_CategoriesList", new KBModel(CurrentInstanceID), new ViewDataDictionary(ViewData){{ "CategoryId", Model.CategoryID }}));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n\t<div style=\"width:75%\">\r\n\r\n\t<div class=\"outerroundedbox\">\r\n\t\t<h1 style=\"padding:0;\">");
#nullable restore
#line 45 "Views\KB\Category.cshtml"
						  Write(Model.CategoryName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h1>\r\n");
#nullable restore
#line 46 "Views\KB\Category.cshtml"
		// The notes wrapper div is skipped when the notes are null, empty or only whitespace,
		// which avoids an empty 30px gap.
		if (!String.IsNullOrWhiteSpace(Model.CategoryNotes))
		{

#line default
#line hidden
#nullable disable
            WriteLiteral("			<div style=\"margin-bottom:30px;margin-top:20px;\">\r\n");
            WriteLiteral("				");
#nullable restore
#line 49 "Views\KB\Category.cshtml"
			  // Html.Raw emits the notes unencoded, so markup stored in them renders as HTML.
			  Write(Html.Raw(Model.CategoryNotes));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
            WriteLiteral("			</div>\r\n");
#nullable restore
#line 51 "Views\KB\Category.cshtml"
		}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t");
#nullable restore
#line 53 "Views\KB\Category.cshtml"
	   // The reorder script further down looks up the element with id "articles", and this view
	   // does not write that id itself.
	   Write(Html.Partial("_ArticleList", Model.Articles));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n\t</div>\r\n\r\n\t<div class=\"outerroundedbox\">\r\n");
#nullable restore
#line 57 "Views\KB\Category.cshtml"
		// Authoring buttons need a tech who is either an admin or assigned to this category. The
		// && and || short-circuit, so the category-membership lookup runs only for techs who are
		// not admins. CategoryID.Value is read here, so a category id is assumed to be present.
		if (UserUtils.IsCurrentUserTech() && (User.IsAdmin() || TicketCategories.IsTechInCategory(User.GetUserID(), Model.CategoryID.Value)))
		{

#line default
#line hidden
#nullable disable
            WriteLiteral("			<button type=\"button\"");
            BeginWriteAttribute("onclick", " onclick=\"", 1701, "\"", 1794, 3);
            WriteAttributeValue("", 1711, "document.location=\'", 1711, 19, true);
#nullable restore
#line 58 "Views\KB\Category.cshtml"
// The onclick value has three parts: the literal document.location=', the New action URL with
// categoryId as a route value, and a closing quote.
WriteAttributeValue("", 1730, Url.Action("New", "KB", new { categoryId = Model.CategoryID}), 1730, 63, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 1793, "\'", 1793, 1, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 58 "Views\KB\Category.cshtml"
                                                                                                                            Write(LangStrings.NewArticle);

#line default
#line hidden
#nullable disable
            // StartSorting exists only in the script block written for techs. That block's
            // condition is broader than the one guarding this button, so the function is present
            // whenever the button is.
            WriteLiteral("...</button>\r\n			<button type=\"button\" class=\"graybutton\" onclick=\"StartSorting(this);\">");
#nullable restore
#line 59 "Views\KB\Category.cshtml"
                                                                                   Write(LangStrings.ReorderArticles);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button>\r\n");
#nullable restore
#line 60 "Views\KB\Category.cshtml"
		}
	
		// Shown to signed-in users, and to guests only when the helpdesk setting allows guest
		// submission. The button leads to the new-ticket page.
		if (User.Identity.IsAuthenticated || HdSettings.AllowGuestSubmission)
		{

#line default
#line hidden
#nullable disable
            WriteLiteral("			<button type=\"button\" class=\"graybutton\"");
            BeginWriteAttribute("onclick", " onclick=\"", 2073, "\"", 2132, 3);
            WriteAttributeValue("", 2083, "document.location=\'", 2083, 19, true);
#nullable restore
#line 63 "Views\KB\Category.cshtml"
WriteAttributeValue("", 2102, Url.Action("New", "Tickets"), 2102, 29, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 2131, "\'", 2131, 1, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 63 "Views\KB\Category.cshtml"
                                                                                                                    Write(LangStrings.HaventFoundAnswer);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button>\r\n");
#nullable restore
#line 64 "Views\KB\Category.cshtml"
		}
		if (User.Identity.IsAuthenticated)
		{
			// The subscription state is read once per render. It sets the button's first handler
			// and label; later toggles are handled only in the browser by the script below.
			bool isSubscribed = KBUtils.IsUserSubscribedToCategory(UserUtils.CurrentUserID, Model.CategoryID.Value);

#line default
#line hidden
#nullable disable
            WriteLiteral("			<button type=\"button\" id=\"btnSubscribe\" class=\"graybutton\"");
            BeginWriteAttribute("onclick", " onclick=\"", 2393, "\"", 2453, 1);
#nullable restore
#line 67 "Views\KB\Category.cshtml"
// The inline handler starts as the opposite of the current state. A subscribed user first gets
// Unsubscribe().
WriteAttributeValue("", 2403, isSubscribed ? "Unsubscribe()" : "Subscribe()", 2403, 50, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" title=\"Subscribe/unsubscribe to receive new and updated articles in this category\">");
#nullable restore
#line 67 "Views\KB\Category.cshtml"
                                                                                                                                                                                                        Write(isSubscribed ? LangStrings.Unsubscribe : LangStrings.Subscribe);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button>\r\n");
#nullable restore
#line 68 "Views\KB\Category.cshtml"
		}
	

#line default
#line hidden
#nullable disable
            WriteLiteral("	</div>\r\n\r\n	</div>\r\n</div>\r\n\r\n\r\n");
#nullable restore
#line 75 "Views\KB\Category.cshtml"
 // This block is written for every tech, not only those who pass the category check for the
 // reorder button.
 if (UserUtils.IsCurrentUserTech())
{

#line default
#line hidden
#nullable disable
#nullable restore
#line 77 "Views\KB\Category.cshtml"
Write(Html.AddScriptFile(Url.ContentCDN("~/Scripts/Sortable.min.js")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\t<script>\r\n\t\tfunction StartSorting(btn) {\r\n\t\t\tvar $btn = $(btn);\r\n\t\t\tif ($btn.text() === \"");
#nullable restore
#line 80 "Views\KB\Category.cshtml"
                          // StartSorting toggles the button label by comparing the current text
                          // with the localized reorder string. If they match, the label becomes
                          // the client-side Save string; otherwise it goes back to the reorder
                          // string.
                          Write(Html.Raw(LangStrings.ReorderArticles));

#line default
#line hidden
#nullable disable
            WriteLiteral("\")\r\n\t\t\t\t$btn.text(_langStrings.Save);\r\n\t\t\telse\r\n\t\t\t\t$btn.text(\"");
#nullable restore
#line 82 "Views\KB\Category.cshtml"
                 Write(Html.Raw(LangStrings.ReorderArticles));

#line default
#line hidden
#nullable disable
            // Each call toggles the drag icons and calls Sortable.create on #articles. After a
            // drag, the new order is posted as a single comma-joined field. Ids 5, 3 and 9 in that
            // order send "article[]=5,3,9" to ChangeArticlesOrder.
            WriteLiteral("\");\r\n\r\n\t\t\t$(\'.dragicon\').animate({ width: \'toggle\' });\r\n\r\n\t\t\tvar sortable = Sortable.create(document.getElementById(\"articles\"), {\r\n\t\t\t\tonUpdate: function(e, u) {\r\n\t\t\t\t\tvar data = \"article[]=\" + sortable.toArray().join(\",\");\r\n\t\t\t\t\t$.post(\'");
#nullable restore
#line 87 "Views\KB\Category.cshtml"
 Write(Url.Action("ChangeArticlesOrder"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\', data);\r\n\t\t\t\t}\r\n\t\t\t});\r\n\t\t}\r\n\t</script>\r\n");
#nullable restore
#line 91 "Views\KB\Category.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line 92 "Views\KB\Category.cshtml"
 // Same condition as the subscribe button above, so Subscribe and Unsubscribe exist whenever that
 // button does.
 if (User.Identity.IsAuthenticated)
{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t<script>\r\n\t\tfunction Subscribe() {\r\n\t\t\t$.post(\'");
#nullable restore
#line 95 "Views\KB\Category.cshtml"
 Write(Url.Action("SubscribeToCategory"));

#line default
#line hidden
#nullable disable
            WriteLiteral("?categoryId=");
#nullable restore
#line 95 "Views\KB\Category.cshtml"
                                           // The category id is placed directly in the query
                                           // string, e.g. ?categoryId=12.
                                           Write(Model.CategoryID);

#line default
#line hidden
#nullable disable
            // After posting, the label is switched and the handler swapped without waiting for the
            // response. The inline onclick is cleared and the jQuery click handlers are removed
            // first, so only one handler stays bound and each click calls the opposite function.
            WriteLiteral("\');\r\n\t\t\t$(\'#btnSubscribe\').text(_langStrings.Unsubscribe).prop(\'onclick\', null).off(\"click\").on(\"click\", Unsubscribe);\r\n\t\t}\r\n\t\tfunction Unsubscribe() {\r\n\t\t\t$.post(\'");
#nullable restore
#line 99 "Views\KB\Category.cshtml"
 Write(Url.Action("UnsubscribeFromCategory"));

#line default
#line hidden
#nullable disable
            WriteLiteral("?categoryId=");
#nullable restore
#line 99 "Views\KB\Category.cshtml"
                                                   Write(Model.CategoryID);

#line default
#line hidden
#nullable disable
            // Mirror of Subscribe: restores the Subscribe label and rebinds Subscribe as the only
            // click handler.
            WriteLiteral("\');\r\n\t\t\t$(\'#btnSubscribe\').text(_langStrings.Subscribe).prop(\'onclick\', null).off(\"click\").on(\"click\", Subscribe);\r\n\t\t}\r\n\t</script>\r\n");
#nullable restore
#line 102 "Views\KB\Category.cshtml"
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        /// <summary>
        /// Each of these properties is marked for injection by the view activator before
        /// ExecuteAsync runs. The default! initializers only satisfy the nullable checks.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Typed to KBModel, so Html.Partial and Html.Raw calls run against this page's ViewData
        /// and model.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<HelpDesk.Models.KBModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
