/*
 * Renders the knowledge-base article page for a KBArticleModel. It first sets ViewBag values and
 * the Head, TabMenu2 and TabMenu2Mobile sections, then writes the category list, a tools menu, the
 * article body converted from BBCode, tags, dates, attachments and category notes, with each part
 * gated by the user's role. Technicians also get a hidden form that posts to KB/UpdateArticle. The
 * inline ShowIssueEditor script reveals that form only after the server's HasEditingFlag call
 * reports no other editor, and it sets and clears that flag with beacons. The assembly attribute
 * lets the view engine find this class under the /Views/KB/View.cshtml path.
 */
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_KB_View), @"mvc.1.0.view", @"/Views/KB/View.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.Extensions.Configuration;
    using Jitbit.Utils;
    using HelpDesk.BusinessLayer;
    using HelpDesk.Resources;
    using HelpDesk.Models;
    using HelpDesk;
    
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/KB/View.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_KB_View : HelpDesk.BusinessLayer.BaseViewPage<HelpDesk.Models.KBArticleModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page in document order. The DefineSection lambdas are only registered here;
        /// they run when the layout renders those sections, so code inside them must not depend on
        /// anything written later in this method.
        /// </summary>
        public override async System.Threading.Tasks.Task ExecuteAsync()
        {
WriteLiteral("\r\n");

  
	// The page title is the article subject followed by the localized knowledge-base label, joined
	// with " - ".
	ViewBag.Title = Model.Subject + " - " + LangStrings.KnowledgeBase;
	ViewBag.ActiveMenu = MenuElements.KB;
	ViewBag.HelpFile = "viewkbissue";
	// The meta description uses Model.Body as stored, still in BBCode, not the HTML rendered
	// further down. StringUtils.SmartTrim is called with a limit of 30, a space as the break
	// character and "..." as the suffix.
	ViewBag.MetaDescription = HdSettings.Title + " " + LangStrings.KnowledgeBase + " - " + Model.Subject + " - " + StringUtils.SmartTrim(Model.Body, 30, ' ', "...");
	// This registers the lightbox stylesheet. The matching script is added at the very end of the
	// page, and both are needed for the image attachments marked imgLink.
	WebHelpers.AddStyle(Html, WebHelpers.ContentCDN(Url, "~/js/simplelightbox.min.css?v=1"));

WriteLiteral("\r\n");
            // In the print stylesheet the header, sidebar, breadcrumbs and toolbar are hidden and
            // the article box is widened from 75% to 100%. The attachments table stays hidden
            // until ShowIssueEditor shows it. Hovering an attachment link fades its image and
            // shows the file name overlay.
            DefineSection("Head", async() => {
WriteLiteral(@"
	<style media=""print"">
		#divBigHeader, .rightsidebar, .breadcrumbs, #KBtoolbar, .MultiFile-intercepted, .kbTreeList {
			display: none;
		}
		.kbArticleBox {width: 100% !important}
		.meta {text-align:right}
	</style>
	<style>
		.kbArticleBox {width: 75%}
		table.attachments {display:none} /*show only when editing*/

		a.attachments div {position:absolute;display:none;width: 95px;white-space: normal;overflow-wrap: break-word;padding: 2px;z-index:100;font-weight:bold;height:60px;overflow:hidden;color:#666}
		a.attachments:hover div {display:initial}
		a.attachments:hover img {opacity: 0.7;}
	</style>

");
  
    // The fixed-scale viewport meta tag is written only when WebHelpers.IsSmartphone reports a
    // smartphone request.
    if (WebHelpers.IsSmartphone(Context.Request)) {

WriteLiteral("\t\t<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, maximum-scale" +
"=1.0, user-scalable=no\" /> ");

                
            
    }

WriteLiteral("\t<link rel=\"canonical\"");

// The canonical link is ~/KB/View/{ArticleId}-{FormatForURL(Subject)}. Every URL that reaches this
// article therefore names the same address, built only from the id and the formatted subject.
BeginWriteAttribute("href", " href=\"", 1341, "\"", 1429, 1);
#nullable restore
#line 35 "/Views/KB/View.cshtml"
WriteAttributeValue("", 1348, Url.Content("~/KB/View/" + Model.ArticleId + "-" + Jitbit.Utils. StringUtils.FormatForURL(Model.Subject)), 1348, 81, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(" />\r\n");
            }
            );
WriteLiteral("\r\n");
            // This breadcrumb reads: knowledge base index » category » subject. TabMenu2Mobile
            // below repeats the same markup, so a change to one must be copied to the other.
            DefineSection("TabMenu2", async() => {
WriteLiteral("\r\n\t<a");

BeginWriteAttribute("href", " href=\"", 1464, "\"", 1491, 1);
#nullable restore
#line 38 "/Views/KB/View.cshtml"
WriteAttributeValue("", 1471, ExtensionOverrides.Action(Url, "Index"), 1471, 20, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(">");
#nullable restore
#line 38 "/Views/KB/View.cshtml"
                            Write(LangStrings.KnowledgeBase);

#line default
#line hidden
#nullable disable
WriteLiteral("</a> &raquo;\r\n\t<a");

BeginWriteAttribute("href", " href=\"", 1536, "\"", 1639, 1);
#nullable restore
#line 39 "/Views/KB/View.cshtml"
// The category link id is the CategoryID, a hyphen and the formatted category name. For category 7
// the id starts with "7-".
WriteAttributeValue("", 1543, Url.Action("Category", new { id = Model.CategoryID + "-" + Jitbit.Utils.StringUtils.FormatForURL(Model.CategoryName) }), 1543, 96, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(">");
#nullable restore
#line 39 "/Views/KB/View.cshtml"
                                                                                                                         Write(Model.CategoryName);

#line default
#line hidden
#nullable disable
WriteLiteral("</a> &raquo;\r\n\t");
#nullable restore
#line 40 "/Views/KB/View.cshtml"
Write(Model.Subject);

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n");
            }
            );
WriteLiteral("\r\n");
            // Same breadcrumb as TabMenu2, written into the section used for the mobile layout.
            DefineSection("TabMenu2Mobile", async() => {
WriteLiteral("\r\n\t<a");

BeginWriteAttribute("href", " href=\"", 1726, "\"", 1753, 1);
#nullable restore
#line 42 "/Views/KB/View.cshtml"
WriteAttributeValue("", 1733, ExtensionOverrides.Action(Url, "Index"), 1733, 20, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(">");
#nullable restore
#line 42 "/Views/KB/View.cshtml"
                            Write(LangStrings.KnowledgeBase);

#line default
#line hidden
#nullable disable
WriteLiteral("</a> &raquo;\r\n\t<a");

BeginWriteAttribute("href", " href=\"", 1798, "\"", 1901, 1);
#nullable restore
#line 43 "/Views/KB/View.cshtml"
WriteAttributeValue("", 1805, Url.Action("Category", new { id = Model.CategoryID + "-" + Jitbit.Utils.StringUtils.FormatForURL(Model.CategoryName) }), 1805, 96, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(">");
#nullable restore
#line 43 "/Views/KB/View.cshtml"
                                                                                                                         Write(Model.CategoryName);

#line default
#line hidden
#nullable disable
WriteLiteral("</a> &raquo;\r\n\t");
#nullable restore
#line 44 "/Views/KB/View.cshtml"
Write(Model.Subject);

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n");
            }
            );
WriteLiteral("\r\n<div class=\"kbViewContainer\">\r\n\r\n");
#nullable restore
#line 48 "/Views/KB/View.cshtml"
// The category list partial gets a fresh KBModel for the current instance. It also gets a copy of
// ViewData with CategoryId added, so the partial knows the article's category without the entry
// being added to this view's own ViewData.
Write(await Html.PartialAsync("_CategoriesList", new KBModel(CurrentInstanceID), new ViewDataDictionary(ViewData) { { "CategoryId", Model.CategoryID } }));

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n\r\n<div class=\"kbArticleBox\">\r\n<div class=\"outerroundedbox\">\r\n\t\r\n\t<div id=\"KBtoolbar\">\r\n\t<div class=\"tools\">\r\n\t\t<button class=\"graybutton\" title=\"More actions...\" id=\"toolsbtn\" type=\"button\" style=\"margin-right:0\">");
#nullable restore
#line 56 "/Views/KB/View.cshtml"
                                                                                                                       Write(LangStrings.More);

#line default
#line hidden
#nullable disable
WriteLiteral("...</button>\r\n\t\t<div class=\"outerroundedbox\" id=\"toolsPopup\" style=\"min-width:100px\">" +
"\r\n\t\t\t<ul>\r\n");
#nullable restore
#line 58 "/Views/KB/View.cshtml"
             // The Edit item appears for admins and for technicians assigned to the article's
             // category. It calls ShowIssueEditor, which is defined in the script block further
             // down.
             if (UserUtils.IsCurrentUserAdmin() || TicketCategories.IsTechInCategory(User.GetUserID(), Model.CategoryID))
			{

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t\t\t<li><a href=\"javascript:void(0)\" onclick=\"ShowIssueEditor();\">");
#nullable restore
#line 59 "/Views/KB/View.cshtml"
                                                                                 Write(LangStrings.Edit);

#line default
#line hidden
#nullable disable
WriteLiteral("...</a></li>\r\n");
#nullable restore
#line 60 "/Views/KB/View.cshtml"
			}

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t\t<li><a href=\"javascript:void(0)\" onclick=\"self.print()\">");
#nullable restore
#line 61 "/Views/KB/View.cshtml"
                                                                       Write(LangStrings.Print);

#line default
#line hidden
#nullable disable
WriteLiteral("...</a></li>\r\n");
#nullable restore
#line 62 "/Views/KB/View.cshtml"
			 // Only signed-in users get the subscribe toggle. The Subscribe and Unsubscribe script
			 // functions are emitted under the same condition near the end of the page, so the
			 // onclick names written here always resolve.
			 if (User.Identity.IsAuthenticated) {
				// The current subscription state picks both the initial onclick handler and the
				// label. Example: a subscribed user gets onclick="Unsubscribe()" and the
				// Unsubscribe label.
				bool subscribed = KBUtils.IsUserSubscribedToArticle(UserUtils.CurrentUserID, Model.ArticleId);

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t\t\t<li><a id=\"btnSubscribe\" href=\"javascript:;\"");

BeginWriteAttribute("onclick", " onclick=\"", 3002, "\"", 3062, 1);
#nullable restore
#line 64 "/Views/KB/View.cshtml"
WriteAttributeValue("", 3012, subscribed ? "Unsubscribe()" : "Subscribe()", 3012, 50, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(" title=\"Subscribe/unsubscribe to receive this article\'s updates\">");
#nullable restore
#line 64 "/Views/KB/View.cshtml"
                                                                                                                                                                          Write(subscribed ? LangStrings.Unsubscribe : LangStrings.Subscribe);

#line default
#line hidden
#nullable disable
WriteLiteral("</a></li>\r\n");
#nullable restore
#line 65 "/Views/KB/View.cshtml"
			}

#line default
#line hidden
#nullable disable
#nullable restore
#line 66 "/Views/KB/View.cshtml"
			 // Technician-only part of the menu: a separator, a Delete item, and the list of users
			 // who will be notified.
			 if (User.IsTech()) {

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t\t\t<hr />\r\n");
#nullable restore
#line 68 "/Views/KB/View.cshtml"
					// Delete appears for admins or for the technician who created the article. The
					// red delete button in the edit form is gated more narrowly, to admins only.
					if (User.IsAdmin() || Model.CreatedByUserID == User.GetUserID())
					{

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t\t\t\t<li><a href=\"javascript:void(0)\" onclick=\"return DeleteFromKB()\">");
#nullable restore
#line 69 "/Views/KB/View.cshtml"
                                                                                 Write(LangStrings.Delete);

#line default
#line hidden
#nullable disable
WriteLiteral("</a></li>\r\n");
#nullable restore
#line 70 "/Views/KB/View.cshtml"
					}

					// The subscriber set depends on the instance, the category and the article.
					// Any() keeps the separator and header from appearing when nobody is
					// subscribed.
					var allSubscribers = KBUtils.GetKBSubscribers(CurrentInstanceID, Model.CategoryID, Model.ArticleId);
					if (allSubscribers.Any())
					{

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t\t\t\t<hr />\r\n\t\t\t\t\t\t<li class=\"admindescription\"><a title=\"Users who will get " +
"notified about this article updates - i.e. category technicians, article subscri" +
"bers and category subscribers\">Current subscribers:</a></li>\r\n");
#nullable restore
#line 75 "/Views/KB/View.cshtml"
						// Writes one list item per subscriber, showing the Username only.
						foreach (var subscriber in allSubscribers) {

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t\t\t\t\t<li>");
#nullable restore
#line 77 "/Views/KB/View.cshtml"
                           Write(subscriber.Username);

#line default
#line hidden
#nullable disable
WriteLiteral("</li>\r\n");
#nullable restore
#line 78 "/Views/KB/View.cshtml"
						}
					}
				}

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t</ul>\r\n\t\t</div>\r\n\t</div>\r\n\t</div>\r\n\r\n");
// The ticketBody container holds the subject, body, tags, meta line and edit form. ShowIssueEditor
// switches between view and edit mode by showing and hiding these elements by id and class.
WriteLiteral("\t<div id=\"ticketBody\">\r\n\r\n");
#nullable restore
#line 93 "/Views/KB/View.cshtml"
		 // The "already editing" banner is written for every technician but starts hidden unless
		 // ViewBag.OtherTechsViewing is non-empty. ShowIssueEditor shows it again when
		 // HasEditingFlag returns a truthy value.
		 if(UserUtils.IsCurrentUserTech())
		 {

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t<div class=\"outerroundedbox grey highlight techsViewingContainer\" id=\"alreadyEdit" +
"ing\"");

BeginWriteAttribute("style", " style=\"", 4129, "\"", 4241, 2);
WriteAttributeValue("", 4137, "padding:10px;margin-bottom:10px;", 4137, 32, true);
#nullable restore
#line 95 "/Views/KB/View.cshtml"
WriteAttributeValue("", 4169, string.IsNullOrEmpty(ViewBag.OtherTechsViewing) ? "display:none" : "", 4169, 72, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(">\r\n\t\t\tSomeone else is already editing this article\r\n\t\t</div>\r\n");
#nullable restore
#line 98 "/Views/KB/View.cshtml"
		}

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n\t<h1><span id=\"subject\">");
#nullable restore
#line 100 "/Views/KB/View.cshtml"
                      // The span with id subject becomes contentEditable in edit mode. On save its
                      // text is copied into the hidden tbSubject field, which is how a changed
                      // subject reaches the server.
                      Write(Model.Subject);

#line default
#line hidden
#nullable disable
WriteLiteral("</span> \r\n");
#nullable restore
#line 101 "/Views/KB/View.cshtml"
 // Articles marked ForTechsOnly get a badge next to the heading.
 if (Model.ForTechsOnly) {

#line default
#line hidden
#nullable disable
WriteLiteral(" <span class=\"badge fortech-badge\">");
#nullable restore
#line 101 "/Views/KB/View.cshtml"
                                                                Write(LangStrings.ForTechsOnly);

#line default
#line hidden
#nullable disable
WriteLiteral("</span> ");
#nullable restore
#line 101 "/Views/KB/View.cshtml"
                                                                                                         }

#line default
#line hidden
#nullable disable
WriteLiteral("\t</h1>\r\n\t\t<div id=\"body\">");
#nullable restore
#line 102 "/Views/KB/View.cshtml"
                        // The body is passed through DecodeBbCodeImgs, using the instance id and
                        // the app root URL, and then through BBCode2HTML. Html.Raw writes the
                        // result unencoded so the produced tags render as markup. The editor below
                        // starts from the same decoded text.
                        Write(Html.Raw(StringUtils.BBCode2HTML(HelpDesk.BusinessLayer.VariousUtils.DecodeBbCodeImgs(Model.Body, CurrentInstanceID, Url.Content("~/")), "", false)));

#line default
#line hidden
#nullable disable
WriteLiteral("</div>\r\n\r\n");
#nullable restore
#line 104 "/Views/KB/View.cshtml"
		 // The tags block has id divtags so edit mode can hide it. Each tag links to
		 // ~/KB/Tag/{TagID}.
		 if (Model.Tags.Any()) {

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t<div id=\"divtags\" class=\"tagslist grey\" style=\"padding:0;margin-top:20px;\">\r\n");
#nullable restore
#line 106 "/Views/KB/View.cshtml"
				foreach (var tag in Model.Tags)
				{


#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t\t\t<span class=\"tag\"><a");

BeginWriteAttribute("href", " href=\"", 4775, "\"", 4817, 3);
#nullable restore
#line 108 "/Views/KB/View.cshtml"
WriteAttributeValue("", 4782, Url.Content("~/KB/Tag"), 4782, 24, false);
WriteAttributeValue("", 4806, "/", 4806, 1, true);
#nullable restore
#line 108 "/Views/KB/View.cshtml"
WriteAttributeValue("", 4807, tag.TagID, 4807, 10, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(">");
#nullable restore
#line 108 "/Views/KB/View.cshtml"
                                                                                                                                                                 Write(tag.Name);

#line default
#line hidden
#nullable disable
WriteLiteral("</a></span>\r\n");
#nullable restore
#line 109 "/Views/KB/View.cshtml"
				}

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t</div>\r\n");
#nullable restore
#line 111 "/Views/KB/View.cshtml"
		 }

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n");
#nullable restore
#line 113 "/Views/KB/View.cshtml"
		// The whole created/updated line is skipped when DateCreated is null. The "g" format is
		// the culture's short date plus short time.
		if (Model.DateCreated != null) {

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t<div class=\"grey meta\" style=\"margin-top:10px\">\r\n\t\t\t\t<span class=\"adminde" +
"scription\">");
#nullable restore
#line 115 "/Views/KB/View.cshtml"
                                       Write(LangStrings.Creation_date);

#line default
#line hidden
#nullable disable
WriteLiteral(":</span> ");
#nullable restore
#line 115 "/Views/KB/View.cshtml"
                                                                  Write(Model.DateCreated.Value.ToString("g"));

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n");
#nullable restore
#line 116 "/Views/KB/View.cshtml"
				 // Creator and updater names are shown only to technicians, and only when the name
				 // is non-empty.
				 if (User.IsTech() && !string.IsNullOrEmpty(Model.CreatorUsername))
				{

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t\t\t<span>(");
#nullable restore
#line 117 "/Views/KB/View.cshtml"
                        Write(Model.CreatorUsername);

#line default
#line hidden
#nullable disable
WriteLiteral(")</span>\r\n");
#nullable restore
#line 118 "/Views/KB/View.cshtml"
				}

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t\t&nbsp;&nbsp;&nbsp;&nbsp;\r\n\t\t\t\t<span class=\"admindescription\">");
#nullable restore
#line 120 "/Views/KB/View.cshtml"
                                       Write(LangStrings.Updated);

#line default
#line hidden
#nullable disable
WriteLiteral(":</span> ");
#nullable restore
#line 120 "/Views/KB/View.cshtml"
                                                              Write(Model.LastUpdated.Value.ToString("g"));

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n");
#nullable restore
#line 121 "/Views/KB/View.cshtml"
				 if (User.IsTech() && !string.IsNullOrEmpty(Model.UpdaterUsername))
				{

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t\t\t<span>(");
#nullable restore
#line 122 "/Views/KB/View.cshtml"
                        Write(Model.UpdaterUsername);

#line default
#line hidden
#nullable disable
WriteLiteral(")</span>\r\n");
#nullable restore
#line 123 "/Views/KB/View.cshtml"
				}

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t</div>\r\n");
#nullable restore
#line 125 "/Views/KB/View.cshtml"
		}

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n");
#nullable restore
#line 127 "/Views/KB/View.cshtml"
		 // The edit form exists only for technicians. It is a multipart POST to KB/UpdateArticle
		 // with articleid in the route, so files added through the _FileUpload partial are sent
		 // with it. The using block writes the closing form tag on dispose, and the false argument
		 // tells BeginForm not to add an antiforgery token.
		 if (UserUtils.IsCurrentUserTech())
			using (Html.BeginForm("UpdateArticle", "KB", new { articleid = Model.ArticleId }, FormMethod.Post, false, new { enctype = "multipart/form-data" })) {

#line default
#line hidden
#nullable disable
// Posted as "subject". It stays empty until the save button's onclick fills it from the editable
// heading.
WriteLiteral("\t\t\t\t<input type=\"hidden\" id=\"tbSubject\" name=\"subject\" />\r\n");
WriteLiteral("\t\t\t\t<div class=\"editor\" style=\"display:none\">\r\n\t\t\t\t\t");
#nullable restore
#line 130 "/Views/KB/View.cshtml"
               // The rich editor has id BodyEditor and posts as "Body". The script turns
               // #BodyEditor into a wswgEditor and auto-resizes #Body.
               Write(Html.RichEditor("BodyEditor", "Body", HelpDesk.BusinessLayer.VariousUtils.DecodeBbCodeImgs(Model.Body, CurrentInstanceID, Url.Content("~/")), new Params{ { "style", "height:200px;margin-right:auto;" }, {"placeholder", LangStrings.Details }}));

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n\t\t\t\t</div>\r\n");
#nullable restore
#line 132 "/Views/KB/View.cshtml"
			 	 Write(Html.ValidationMessageFor(model => model.Body));

#line default
#line hidden
#nullable disable
// The changeCategory span stays empty until ShowIssueEditor loads the category select from
// GetCategoriesHtmlSelect. The techsOnly checkbox starts at the article's current ForTechsOnly
// value.
WriteLiteral("\t\t\t\t<div id=\"properties\" class=\"grey onoffcontainer\" style=\"margin: 10px 0;displ" +
"ay:none;\">\r\n\t\t\t\t\t<span id=\"changeCategory\"></span>\r\n\t\t\t\t\t&nbsp;&nbsp;");
#nullable restore
#line 135 "/Views/KB/View.cshtml"
					  Write(Html.CheckBox("techsOnly", Model.ForTechsOnly));

#line default
#line hidden
#nullable disable
WriteLiteral(" <label for=\"techsOnly\">");
#nullable restore
#line 135 "/Views/KB/View.cshtml"
                                                                       Write(LangStrings.ForTechsOnly);

#line default
#line hidden
#nullable disable
WriteLiteral("</label>\r\n\t\t\t\t\t<br />\r\n\t\t\t\t\t<br />\r\n");
#nullable restore
#line 137 "/Views/KB/View.cshtml"
					 // The tag box value is a comma-joined list of Name|TagID pairs. Example: tags
					 // Printing (id 3) and VPN (id 8) give "Printing|3,VPN|8". With no tags it is
					 // an empty string.
					 string tags = Model.Tags.Any() ? Model.Tags.Select(x => x.Name + "|" + x.TagID).StringJoin(',') : "";

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t\t\t");
#nullable restore
#line 138 "/Views/KB/View.cshtml"
               // The tag box is given the ~/KB/Tag/ link prefix, the localized "type a tag" prompt
               // and the ~/File/TagSearch lookup URL.
               Write(Html.TagBox("tbTags", tags, "", "", ExtensionOverrides.Action(Url, "Tag") + "/", null, LangStrings.TypeTag, Url.Content("~/File/TagSearch")));

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n\t\t\t\t\t<br />\r\n\r\n\t\t\t\t\t");
#nullable restore
#line 141 "/Views/KB/View.cshtml"
               Write(Html.Partial("_FileUpload"));

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n\t\t\t\t</div>\r\n");
// The save button copies the heading text into tbSubject and returns true so the form still
// submits. Without that copy, the posted subject would be empty.
WriteLiteral("\t\t\t\t<input type=\"submit\" id=\"htmlBtnSave\" onclick=\"$(\'#tbSubject\').val($(\'#subj" +
"ect\').text());return true;\" style=\"display:none\"");

BeginWriteAttribute("value", " value=\"", 6828, "\"", 6853, 1);
#nullable restore
#line 143 "/Views/KB/View.cshtml"
WriteAttributeValue("", 6836, LangStrings.Save, 6836, 17, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral("/>\r\n");
#nullable restore
#line 144 "/Views/KB/View.cshtml"
				// An admin-only delete button, shown in edit mode by ShowIssueEditor. It calls the
				// same DeleteFromKB as the toolbar item.
				if (UserUtils.IsCurrentUserAdmin())
				{

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t\t\t<button type=\"button\" id=\"btnDelKB\" class=\"redbutton\" style=\"display: none\" " +
"title=\"delete this article from the Knowledge Base\" onclick=\"return DeleteFromKB" +
"()\">");
#nullable restore
#line 145 "/Views/KB/View.cshtml"
                                                                                                                                                           Write(LangStrings.Delete);

#line default
#line hidden
#nullable disable
WriteLiteral("</button>\r\n");
#nullable restore
#line 146 "/Views/KB/View.cshtml"
				}

#line default
#line hidden
#nullable disable
// Cancel runs HideEditor, which clears the editing flag and reloads the page.
WriteLiteral("\t\t\t\t<button type=\"button\" id=\"htmlBtnCancel\" class=\"graybutton\" style=\"display:n" +
"one\" onclick=\"HideEditor();\">");
#nullable restore
#line 147 "/Views/KB/View.cshtml"
                                                                                                                              Write(LangStrings.Cancel);

#line default
#line hidden
#nullable disable
WriteLiteral("</button>\r\n");
#nullable restore
#line 148 "/Views/KB/View.cshtml"
			}

#line default
#line hidden
#nullable disable
WriteLiteral("\t</div>\r\n</div>\r\n\r\n");
#nullable restore
#line 153 "/Views/KB/View.cshtml"
   // The attachments block and the _TicketAttachments partial are written only when the article
   // has attachments.
   if (Model.Attachments.Any()) {

#line default
#line hidden
#nullable disable
WriteLiteral("\t<div class=\"meta\">\r\n");
#nullable restore
#line 155 "/Views/KB/View.cshtml"
			foreach (var attachment in Model.Attachments) { 
				// An attachment counts as an image when its image path contains "thumbnail",
				// ignoring case. Those links get the imgLink class and are the only ones the
				// lightbox is attached to.
				var isImg = Attachments.GetAttachmentImagePath(Url, attachment).ContainsIgnoreCase("thumbnail");

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t<a");

// Each link opens ~/File/Get/{FileID} in a new tab and has id lnkFile{FileID}. The file name
// appears in the title, in the hover div and under the image.
BeginWriteAttribute("href", " href=\'", 7496, "\'", 7539, 2);
#nullable restore
#line 156 "/Views/KB/View.cshtml"
WriteAttributeValue("", 7503, Url.Content("~/File/Get/"), 7503, 27, false);
#nullable restore
#line 156 "/Views/KB/View.cshtml"
WriteAttributeValue("", 7530, attachment.FileID, 7530, 9, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
BeginWriteAttribute("id", " id=\"", 7540, "\"", 7563, 2);
#nullable restore
#line 156 "/Views/KB/View.cshtml"
WriteAttributeValue("", 7545, "lnkFile", 7545, 7, true);
#nullable restore
#line 156 "/Views/KB/View.cshtml"
WriteAttributeValue("", 7552, attachment.FileID, 7552, 11, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(" target=\"_blank\"");

BeginWriteAttribute("class", " class=\"", 7580, "\"", 7633, 3);
#nullable restore
#line 156 "/Views/KB/View.cshtml"
WriteAttributeValue("", 7588, "grey2", 7588, 5, true);
WriteAttributeValue(" ", 7593, "attachments", 7594, 12, true);
#nullable restore
#line 156 "/Views/KB/View.cshtml"
WriteAttributeValue(" ", 7605, isImg ? "imgLink" : "", 7606, 27, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
BeginWriteAttribute("title", " title=\"", 7634, "\"", 7653, 1);
#nullable restore
#line 156 "/Views/KB/View.cshtml"
                                                                                                WriteAttributeValue("", 7642, attachment.FileName, 7642, 11, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral("><div>");
#nullable restore
#line 156 "/Views/KB/View.cshtml"
                                                                                                                                         Write(attachment.FileName);

#line default
#line hidden
#nullable disable
WriteLiteral("</div><img");

BeginWriteAttribute("src", " src=\"", 7681, "\"", 7729, 1);
#nullable restore
#line 156 "/Views/KB/View.cshtml"
// GetAttachmentImagePath is called a second time here for the img source, and Html.Raw keeps the
// path from being re-encoded inside the attribute.
WriteAttributeValue("", 7687, Html.Raw(Attachments.GetAttachmentImagePath(Url, attachment)), 7687, 42, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(" /><br />");
#nullable restore
#line 156 "/Views/KB/View.cshtml"
                                                                                                                                                                       Write(attachment.FileName);

#line default
#line hidden
#nullable disable
WriteLiteral("</a>\r\n");
#nullable restore
#line 157 "/Views/KB/View.cshtml"
			}

#line default
#line hidden
#nullable disable
WriteLiteral("\t</div>\r\n");
#nullable restore
#line 159 "/Views/KB/View.cshtml"
	  // The ticket attachments partial is given FromKB set to true in a copied ViewData. Its table
	  // is hidden by the Head CSS until ShowIssueEditor calls .attachments show().
	  Write(Html.Partial("~/Views/Ticket/_TicketAttachments.cshtml", Model.Attachments, new ViewDataDictionary(ViewData) {{"FromKB", true}}));

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n");
#nullable restore
#line 160 "/Views/KB/View.cshtml"
}

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n");
#nullable restore
#line 162 "/Views/KB/View.cshtml"
 // Category notes are written as raw HTML, and only when they contain more than whitespace.
 if (!string.IsNullOrWhiteSpace(Model.CategoryNotes))
 {

#line default
#line hidden
#nullable disable
WriteLiteral("\t<div style=\"margin-top:20px;\" class=\"grey2 narrowCenteredContainer meta\">");
#nullable restore
#line 164 "/Views/KB/View.cshtml"
                                                                                         Write(Html.Raw(Model.CategoryNotes));

#line default
#line hidden
#nullable disable
WriteLiteral("</div>\r\n");
#nullable restore
#line 165 "/Views/KB/View.cshtml"
 }

#line default
#line hidden
#nullable disable
// ShowIssueEditor first asks HasEditingFlag about this article. A truthy reply only shows the
// banner. Otherwise it switches to edit mode: properties and attachments are shown; body, tags and
// meta are hidden; the subject gets "[empty]" if blank and becomes contentEditable.
WriteLiteral("\r\n</div>\r\n\r\n</div>\r\n\r\n\r\n\r\n\r\n<script type=\"text/javascript\">\r\n\tfunction ShowIssueEdi" +
"tor() {\r\n\t\t$.get(\"");
#nullable restore
#line 175 "/Views/KB/View.cshtml"
           Write(Url.Content("~/KB/HasEditingFlag"));

#line default
#line hidden
#nullable disable
WriteLiteral("?articleId=");
#nullable restore
#line 175 "/Views/KB/View.cshtml"
                                                     Write(Model.ArticleId);

#line default
#line hidden
#nullable disable
WriteLiteral("\", function (data) {\r\n\t\t\t$(\"#alreadyEditing\").hide();\r\n\t\t\tif (data)\r\n\t\t\t\t$(\"#alre" +
"adyEditing\").show();\r\n\t\t\telse {\r\n\t\t\t\t$(\"#properties\").show();\r\n\t\t\t\t$(\".attachments\")." +
"show();\r\n\t\t\t\t$(\"#body\").hide();\r\n\t\t\t\t$(\'#divtags\').hide();\r\n\t\t\t\t$(\".meta\").hide();\r\n\t\t\t\t" +
"if (!$(\"#subject\").text())\r\n\t\t\t\t\t$(\"#subject\").text(\'[empty]\');\r\n\t\t\t\t$(\"#subject\").addClas" +
"s(\"contentEditable\").get(0).contentEditable = true;\r\n\t\t\t\t$(\".editor\").show();\r\n");
// Edit mode then starts the rich editor with noSanitation. It resizes the editor on keyup and once
// after 500 ms, swaps the buttons and loads the category select. It sets the editing flag with a
// beacon and registers a beforeunload beacon that clears the flag when the page is left.
WriteLiteral("\t\t\t\t$(\"#BodyEditor\").wswgEditor({ noSanitation: true });\r\n\t\t\t\t$(wswgEdito" +
"r.getEditorDoc()).bind(\'keyup\', function () { AutoResizeEditableIframe(wswgEdit" +
"or.getEditorDoc()); });\r\n\t\t\t\tsetTimeout(function () { AutoResizeEditableIfram" +
"e(wswgEditor.getEditorDoc()); }, 500);\r\n\t\t\t\t$(\"#Body\").bind(\'keyup\', function() " +
"{AutoResize($(\"#Body\").get(0));});\r\n\r\n\t\t\t\t$(\"#htmlBtnEdit\").hide();\r\n\t\t\t\t$(" +
"\"#htmlBtnCancel\").show();\r\n\t\t\t\t$(\"#htmlBtnSave\").show();\r\n\t\t\t\t$(\"#btnDelKB\").show" +
"();\r\n\r\n\t\t\t\t$.get(\"");
#nullable restore
#line 195 "/Views/KB/View.cshtml"
                   Write(Url.Content("~/KB/GetCategoriesHtmlSelect"));

#line default
#line hidden
#nullable disable
WriteLiteral("?categoryId=");
#nullable restore
#line 195 "/Views/KB/View.cshtml"
                                                             Write(Model.CategoryID);

#line default
#line hidden
#nullable disable
WriteLiteral("\", function (data) {\r\n\t\t\t\t\t$(\'#changeCategory\').html(data);\r\n\t\t\t\t});\r\n\r\n\t\t\t" +
"\tnavigator.sendBeacon(\"");
#nullable restore
#line 199 "/Views/KB/View.cshtml"
                   Write(Url.Content("~/KB/SetEditingFlag"));

#line default
#line hidden
#nullable disable
WriteLiteral("?articleId=");
#nullable restore
#line 199 "/Views/KB/View.cshtml"
                                                      Write(Model.ArticleId);

#line default
#line hidden
#nullable disable
WriteLiteral("\");\r\n\r\n\t\t\t\twindow.addEventListener(\"beforeunload\", function () { navigator.sendBeac" +
"on(\"");
#nullable restore
#line 201 "/Views/KB/View.cshtml"
                                                                                  Write(Url.Content("~/KB/ClearEditingFlag"));

#line default
#line hidden
#nullable disable
WriteLiteral("?articleId=");
#nullable restore
#line 201 "/Views/KB/View.cshtml"
                                                                                                                         Write(Model.ArticleId);

#line default
#line hidden
#nullable disable
// HideEditor clears the editing flag before reloading, so other technicians stop seeing the
// banner. The reload discards unsaved edits and restores view mode.
WriteLiteral("\"); });\r\n\t\t\t}\r\n\t\t});\r\n\t}\r\n\r\n\tfunction HideEditor() {\r\n\t\tnavigator.sendBeacon(" +
"\"");
#nullable restore
#line 206 "/Views/KB/View.cshtml"
               Write(Url.Content("~/KB/ClearEditingFlag"));

#line default
#line hidden
#nullable disable
WriteLiteral("?articleId=");
#nullable restore
#line 206 "/Views/KB/View.cshtml"
                                                      Write(Model.ArticleId);

#line default
#line hidden
#nullable disable
// On load, inline image thumbnails are processed, the lightbox starts only if imgLink anchors
// exist, and same-origin links in the body lose target="_blank". DeleteFromKB asks for
// confirmation, posts the delete and then redirects to the knowledge-base index. Returning false
// on cancel stops the link's default action.
WriteLiteral("\");\r\n\t\twindow.location.reload();\r\n\t}\r\n\r\n\t$(function () {\r\n\t\tHideInlineImgThunmbs" +
"AndAddLink();\r\n\t\tif ($(\".meta a.imgLink\").length)\r\n\t\t\t$(\".meta a.imgLink\").simpleLightbox(" +
"{ fileExt: false });\r\n\r\n\t\t// remove target=\'_blank\' from all local links\r\n\t\t$.each($(\'a[targe" +
"t=\"_blank\"]\', \'#body\'), function (i) {\r\n\t\t\tif (this.href.startsWith(window.location." +
"origin))\r\n\t\t\t\tthis.removeAttribute(\'target\');\r\n\t\t});\r\n\r\n        ExpandYoutubeAndVim" +
"eo(\"#body\");\r\n\t});\r\n\r\n\tfunction DeleteFromKB()\r\n\t{\r\n\t\twindow.onbeforeunload = null;" +
"\r\n\t\tif(confirm(\'Are you sure you want to delete the article from the Knowledge B" +
"ase?\'))\r\n\t\t{\r\n\t\t\t$.post(\"");
#nullable restore
#line 233 "/Views/KB/View.cshtml"
                   Write(Url.Action("DeleteArticleFromKB", "KB", new { articleId = Model.ArticleId }));

#line default
#line hidden
#nullable disable
WriteLiteral("\", function(data) { window.location=\'");
#nullable restore
#line 233 "/Views/KB/View.cshtml"
                                                                                                                                            Write(ExtensionOverrides.Action(Url, "Index", "KB"));

#line default
#line hidden
#nullable disable
WriteLiteral("\'; });\r\n\t\t}\r\n\t\telse\r\n\t\t{\r\n\t\t\treturn false;\r\n\t\t}\r\n\t}\r\n</script>\r\n\r\n");
#nullable restore
#line 243 "/Views/KB/View.cshtml"
 // Subscribe and Unsubscribe post to the server and then relabel the button using _langStrings.
 // They drop the inline onclick and rebind the click handler to the opposite function, so repeated
 // clicks alternate without a page reload.
 if (User.Identity.IsAuthenticated) {

#line default
#line hidden
#nullable disable
WriteLiteral("\t<script>\r\n\t\tfunction Subscribe() {\r\n\t\t\t$.post(\'");
#nullable restore
#line 245 "/Views/KB/View.cshtml"
            Write(ExtensionOverrides.Action(Url, "SubscribeToArticle"));

#line default
#line hidden
#nullable disable
WriteLiteral("?articleId=");
#nullable restore
#line 245 "/Views/KB/View.cshtml"
                                                 Write(Model.ArticleId);

#line default
#line hidden
#nullable disable
WriteLiteral("\');\r\n\t\t\t$(\'#btnSubscribe\').text(_langStrings.Unsubscribe).prop(\'onclick\', null).o" +
"ff(\"click\").on(\"click\", Unsubscribe);\r\n\t\t}\r\n\t\tfunction Unsubscribe() {\r\n\t\t\t$.post(\'" +
"");
#nullable restore
#line 248 "/Views/KB/View.cshtml"
             Write(ExtensionOverrides.Action(Url, "UnsubscribeFromArticle"));

#line default
#line hidden
#nullable disable
WriteLiteral("?articleId=");
#nullable restore
#line 248 "/Views/KB/View.cshtml"
                                                              Write(Model.ArticleId);

#line default
#line hidden
#nullable disable
WriteLiteral("\');\r\n\t\t\t$(\'#btnSubscribe\').text(_langStrings.Subscribe).prop(\'onclick\', null).off" +
"(\"click\").on(\"click\", Subscribe);\r\n\t\t}\r\n\t</script>\r\n");
#nullable restore
#line 251 "/Views/KB/View.cshtml"
}

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n");
#nullable restore
#line 253 "/Views/KB/View.cshtml"
 // addSuggestedTag adds "name|0" to the tag box, matching the Name|TagID format built at 603 but
 // with TagID 0. It then hides the element that was clicked.
 if (UserUtils.IsCurrentUserTech()) {

#line default
#line hidden
#nullable disable
WriteLiteral("\t<script>\r\n\t\tfunction addSuggestedTag(el, tagName) {\r\n\t\t\t$(\"#tbTags\").addTag(tagNam" +
"e + \"|\" + 0);\r\n\t\t\t$(el).hide();\r\n\t\t}\r\n\t</script>\r\n");
#nullable restore
#line 259 "/Views/KB/View.cshtml"
}

#line default
#line hidden
#nullable disable
WriteLiteral("\r\n");
#nullable restore
#line 261 "/Views/KB/View.cshtml"
// The lightbox script, paired with the stylesheet registered at the top. The document-ready
// handler above calls simpleLightbox on the imgLink anchors.
Write(WebHelpers.AddScriptFile(Html, WebHelpers.ContentCDN(Url, "~/js/simple-lightbox.min.js")));

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        /// <summary>
        /// These helpers are injected by the view activator before ExecuteAsync runs. Url builds
        /// every link on the page, and Html is typed to KBArticleModel so lambdas such as model
        /// =&gt; model.Body compile against it.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<HelpDesk.Models.KBArticleModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
