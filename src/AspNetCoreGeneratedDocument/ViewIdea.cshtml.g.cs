#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Ideas_ViewIdea), @"mvc.1.0.view", @"/Views/Ideas/ViewIdea.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    using HelpDesk;
    using HelpDesk.Resources;
    using HelpDesk.Models;
    using HelpDesk.BusinessLayer;
    using Jitbit.Utils;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.Extensions;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
using Nager.Date;

#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Ideas/ViewIdea.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Ideas_ViewIdea : HelpDesk.BusinessLayer.BaseViewPage<HelpDesk.Models.ViewIdeaModel>
    #nullable disable
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            WriteLiteral("\r\n");
#nullable restore
#line 4 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
  
	ViewBag.Title = Model.Subject + " : " + LangStrings.IdeasForum;
	
	ViewBag.HelpFile = "ideas";

#line default
#line hidden
#nullable disable

            WriteLiteral("\r\n");
            DefineSection("Head", async() => {
                WriteLiteral("\r\n");
#nullable restore
#line 9 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
	 if (WebHelpers.IsSmartphone(Context.Request))
	 {

#line default
#line hidden
#nullable disable
                WriteLiteral("\t\t<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no\" /> ");
#nullable restore
#line 11 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
	 }

#line default
#line hidden
#nullable disable
                WriteLiteral("\t<style>\r\n\t\t.tagsinput {display:none}\r\n\t</style>\r\n");
            }
            );
            WriteLiteral("\r\n");
            DefineSection("TabMenu2", async() => {
                WriteLiteral("\r\n\t<li>\r\n\t\t<a");
                BeginWriteAttribute("href", " href='", 625, "'", 652, 1);
#nullable restore
#line 17 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteAttributeValue("", 632, Url.Content("~/KB"), 632, 20, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral("><i class=\"fa fa-book\"></i> ");
#nullable restore
#line 17 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                           Write(LangStrings.KnowledgeBase);

#line default
#line hidden
#nullable disable
                WriteLiteral("</a>\r\n\t</li>\r\n\t<li class=\"active2\"><a");
                BeginWriteAttribute("href", " href='", 744, "'", 774, 1);
#nullable restore
#line 18 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteAttributeValue("", 751, Url.Content("~/Ideas"), 751, 23, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral("><i class=\"fa fa-lightbulb-o\"></i> ");
#nullable restore
#line 18 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                         Write(String.IsNullOrEmpty(HdSettings.IdeasName) ? LangStrings.IdeasForum : HdSettings.IdeasName);

#line default
#line hidden
#nullable disable
                WriteLiteral("</a></li>\r\n");
            }
            );
            WriteLiteral("\r\n");
            DefineSection("TabMenu2Mobile", async() => {
                WriteLiteral("\r\n\t<a");
                BeginWriteAttribute("href", " href='", 949, "'", 979, 1);
#nullable restore
#line 21 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteAttributeValue("", 956, Url.Content("~/Ideas"), 956, 23, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(">");
#nullable restore
#line 21 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                        Write(LangStrings.IdeasForum);

#line default
#line hidden
#nullable disable
                WriteLiteral("</a> &raquo;\r\n\t");
#nullable restore
#line 22 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
Write(Model.Subject);

#line default
#line hidden
#nullable disable
                WriteLiteral("\r\n");
            }
            );
            WriteLiteral("\r\n<div class=\"narrowCenteredContainer\">\r\n\r\n\t<p>\r\n\t\t<span");
            BeginWriteAttribute("class", " class=\"", 1094, "\"", 1148, 2);
            WriteAttributeValue("", 1102, "badge", 1102, 5, true);
#nullable restore
#line 27 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteAttributeValue(" ", 1107, Ideas.GetCssBadgeByStatus(Model.Status), 1108, 40, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" style=\"margin-right:5px\">");
#nullable restore
#line 27 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                               Write(VariousUtils.GetEnumDescription(Model.Status));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span> Suggested ");
#nullable restore
#line 27 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                                              Write(HdService.ToAgoString(Model.IdeaDate, "d", 30, false, false));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 28 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
  
		if (Model.User != null)
		{
			if (!Model.User.FullName.Contains('@') || User.Identity.IsAuthenticated)
			{
				if (!User.IsTech())
				{

#line default
#line hidden
#nullable disable
            WriteLiteral("                ");
#nullable restore
#line 35 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteLiteral(" by ");

#line default
#line hidden
#nullable disable
#nullable restore
#line 35 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                     Write(Model.User.FullName);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 36 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
				}
				else
				{

#line default
#line hidden
#nullable disable
            WriteLiteral("                ");
#nullable restore
#line 39 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteLiteral(" by <a href=\"");
#nullable restore
#line 39 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                 Write(Url.Content("~/User/View/" + Model.UserID));

#line default
#line hidden
#nullable disable
            WriteLiteral("\">");
#nullable restore
#line 39 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                   Write(Model.User.FullName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\r\n");
#nullable restore
#line 40 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
				}
			}
		}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t</p>\r\n\r\n\t<div class=\"outerroundedbox\">\r\n\r\n");
            WriteLiteral("\t\t<div class=\"grey\" style=\"text-align:center;float:left;margin-right:20px;\">\r\n			<div class=\"outerroundedbox\" style=\"width:55px;margin-bottom:7px\">\r\n				<h2>");
#nullable restore
#line 60 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
               Write(Model.Upvotes);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h2>\r\n\t\t\t\tvotes\r\n\t\t\t</div>\r\n");
            using (Html.BeginForm("Upvote", "Ideas", new { ideaId = Model.IdeaID }))
            {
                WriteLiteral("\t\t\t\t<input type=\"submit\" value=\"Upvote\" style=\"width:100%\" />\r\n");
            }
            WriteLiteral("\t\t</div>\r\n\r\n");
            WriteLiteral("\t\t<div class=\"tools\">\r\n			<button class=\"graybutton\"");
            BeginWriteAttribute("title", " title=\"", 2160, "\"", 2196, 2);
#nullable restore
#line 71 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteAttributeValue("", 2168, LangStrings.more_options, 2168, 25, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 2193, "...", 2193, 3, true);
            EndWriteAttribute();
            WriteLiteral(" id=\"toolsbtn\" type=\"button\" style=\"margin-right:0\">");
#nullable restore
#line 71 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                                                     Write(LangStrings.More);

#line default
#line hidden
#nullable disable
            WriteLiteral("...</button>\r\n			<div class=\"outerroundedbox\" id=\"toolsPopup\">\r\n				<ul>\r\n");
#nullable restore
#line 74 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
					if (UserUtils.IsCurrentUserTech())
					{
						foreach (IdeaStatus status in ((IdeaStatus[])(Enum.GetValues(typeof(IdeaStatus)))).Cast<IdeaStatus>().Where(s => s != Model.Status))
						{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t\t\t<li><a");
            BeginWriteAttribute("href", " href=\"", 2529, "\"", 2611, 1);
            WriteAttributeValue("", 2536, Url.Content("~/Ideas/SetStatus?ideaId=" + Model.IdeaID + "&statusId=" + status.ToString()), 2536, 75, false);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 76 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                                                       Write(LangStrings.Status);

#line default
#line hidden
#nullable disable
            WriteLiteral(" <i class=\"fa fa-long-arrow-right\"></i> \"");
#nullable restore
#line 76 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                                                                                                                               Write(VariousUtils.GetEnumDescription(status));

#line default
#line hidden
#nullable disable
            WriteLiteral("\"</a></li>\r\n");
#nullable restore
#line 77 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
						}

#line default
#line hidden
#nullable disable
            WriteLiteral("						<hr />\r\n						<li><a");
            BeginWriteAttribute("href", " href=\"", 2743, "\"", 2807, 1);
#nullable restore
#line 79 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteAttributeValue("", 2750, Url.Content("~/Tickets/New/?fromIdeaId=" + Model.IdeaID), 2750, 57, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" title=\"Convert the idea into a ticket\">");
#nullable restore
#line 79 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                                                                                                                           Write(LangStrings.NewTicket);

#line default
#line hidden
#nullable disable
            WriteLiteral("...</a></li>\r\n						<hr />\r\n");
#nullable restore
#line 81 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
					}
					if (User.Identity.IsAuthenticated)
					{
						bool subscribed = Ideas.IsUserSubscribedToIdea(UserUtils.CurrentUserID, Model.IdeaID);

#line default
#line hidden
#nullable disable
            WriteLiteral("						<li><a id=\"btnSubscribe\" href=\"javascript:;\"");
            BeginWriteAttribute("onclick", " onclick=\"", 3116, "\"", 3176, 1);
#nullable restore
#line 84 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteAttributeValue("", 3126, subscribed ? "Unsubscribe()" : "Subscribe()", 3126, 50, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" title=\"Subscribe/unsubscribe to receive this idea's updates\">");
#nullable restore
#line 84 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                                                                                                                                            Write(subscribed ? LangStrings.Unsubscribe : LangStrings.Subscribe);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n");
#nullable restore
#line 85 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
					}

					if (UserUtils.IsCurrentUserTech() || Model.UserID == User.GetUserID())
					{

#line default
#line hidden
#nullable disable
            WriteLiteral("						<li><a href=\"javascript:;\" onclick=\"$(\'.tagslist > .tag\').remove(); $(\'.tagsinput\').show();\">Edit tags...</a></li>\r\n						<li><a href=\"javascript:void(0)\" id=\"btnDelete\" onclick=\"DeleteClick();\">");
#nullable restore
#line 88 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                       Write(LangStrings.Delete);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n");
#nullable restore
#line 89 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
					}

#line default
#line hidden
#nullable disable
            WriteLiteral("				</ul>\r\n			</div>\r\n		</div>\r\n\r\n");
            WriteLiteral("\t\t<div style=\"display:inline-block;max-width:700px\" class=\"bodyText\">\r\n			<h2>");
#nullable restore
#line 95 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
           Write(Model.Subject);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h2>\r\n			");
#nullable restore
#line 96 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
    Write(Html.Raw(StringUtils.BBCode2HTML(Model.Body, "", false)));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n");
            WriteLiteral("			<div class=\"tagslist grey\" style=\"padding:0;margin-top:20px;\">\r\n");
#nullable restore
#line 99 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
				 foreach(Tag tag in Model.Tags) {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t<span class=\"tag\"><a");
            BeginWriteAttribute("href", " href=\"", 4018, "\"", 4067, 1);
#nullable restore
#line 100 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteAttributeValue("", 4025, Url.Action("Tag", new { id = tag.TagID }), 4025, 42, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 100 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                       Write(tag.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></span>\r\n");
#nullable restore
#line 101 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
				}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\r\n");
#nullable restore
#line 103 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
				 if (User.IsTech() || Model.UserID == User.GetUserID())
				 {
					string tags = Model.Tags.Any() ? Model.Tags.Select(x => x.Name + "|" + x.TagID).StringJoin(',') : "";

#line default
#line hidden
#nullable disable
#nullable restore
#line 105 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
					Write(Html.TagBox("tbTags", tags, "AddTag(tagId, tagName);", "RemoveTag(tagId);", Url.Action("Tag", "Ideas") + "/", null, LangStrings.TypeTag, Url.Content("~/File/TagSearch")));

#line default
#line hidden
#nullable disable
#nullable restore
#line 105 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
																																							 
				 }

#line default
#line hidden
#nullable disable
            WriteLiteral("			</div>\r\n\r\n		</div>\r\n		<br style=\"clear:both\" />\r\n");
#nullable restore
#line 111 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
		 if (User.Identity.IsAuthenticated)
		 {

#line default
#line hidden
#nullable disable
            WriteLiteral("			<input type=\"text\" title=\"Add new reply\" id=\"txtNewComment\" placeholder=\"Add comment...\" onfocus=\"ShowNewComment();\" onclick=\"ShowNewComment();\" />\r\n");
#nullable restore
#line 113 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
		 }

#line default
#line hidden
#nullable disable
            WriteLiteral("	</div>\r\n\r\n");
#nullable restore
#line 116 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
	 if (User.Identity.IsAuthenticated)
	 {

#line default
#line hidden
#nullable disable
            WriteLiteral("		<div class=\"outerroundedbox\" id=\"newComment\" style=\"display:none;margin-bottom:25px;\">\r\n");
#nullable restore
#line 118 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
			using (Html.BeginForm("AddComment", "Ideas", new { ideaId = Model.IdeaID }))
			{

#line default
#line hidden
#nullable disable
            WriteLiteral("				<textarea name=\"Body\" id=\"Body\" style=\"width:100%\"></textarea>\r\n				<button type=\"submit\" id=\"submitComment\" style=\"margin-top:10px\">");
#nullable restore
#line 120 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                              Write(LangStrings.Submit);

#line default
#line hidden
#nullable disable
            WriteLiteral(" <span style=\"font-size:10px;font-weight:normal\">(ctrl + enter)</span></button>\r\n");
#nullable restore
#line 121 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
			}

#line default
#line hidden
#nullable disable
            WriteLiteral("		</div>\r\n");
#nullable restore
#line 123 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
	 }

#line default
#line hidden
#nullable disable
#nullable restore
#line 125 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
	 foreach (IdeaComment c in Model.Comments)
	 {
		 if(!c.ForTechsOnly || (User as HDUserPrincipal).IsTech)
		 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t<div");
            BeginWriteAttribute("id", " id=\"", 5435, "\"", 5463, 2);
            WriteAttributeValue("", 5440, "tdComment", 5440, 9, true);
#nullable restore
#line 127 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteAttributeValue("", 5449, c.CommentID, 5449, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"commentDiv editTable\">\r\n");
#nullable restore
#line 128 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
			if (!HdSettings.DisableAvatars)
			{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t<div class=\"tdAvatar\">\r\n\t\t\t\t\t\t");
#nullable restore
#line 130 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                   Write(UserUtils.GetAvatarImgTag(Url, c.UserID, c.Email, TicketComment.IsTechUser(c.UserID)));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t\t</div>\r\n");
#nullable restore
#line 132 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
			}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t<div width=\"100%\"");
            BeginWriteAttribute("class", " class='", 5694, "'", 5792, 4);
            WriteAttributeValue("", 5702, "outerroundedborder", 5702, 18, true);
            WriteAttributeValue(" ", 5720, "lightbg", 5721, 8, true);
            WriteAttributeValue(" ", 5728, "ticketComment", 5729, 14, true);
#nullable restore
#line 133 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteAttributeValue(" ", 5742, VariousUtils.Else(HdSettings.DisableAvatars, "commentNotch"), 5743, 49, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n\r\n");
#nullable restore
#line 135 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
					if (UserUtils.IsCurrentUserTech())
					{

#line default
#line hidden
#nullable disable
            WriteLiteral("						<ul class=\"tools\">\t\t\t\t\t\t\r\n							<li><button type=\"button\"");
            BeginWriteAttribute("onclick", " onclick=\"", 5938, "\"", 5973, 4);
            WriteAttributeValue("", 5948, "DelComment(", 5948, 11, true);
#nullable restore
#line 137 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteAttributeValue("", 5959, c.CommentID, 5959, 12, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5971, ")", 5971, 1, true);
            WriteAttributeValue(" ", 5972, "", 5973, 1, true);
            EndWriteAttribute();
            WriteLiteral(" title=\"Delete this comment\"><i class=\"fa fa-trash-o\"></i></button></li>\r\n						</ul>\r\n");
#nullable restore
#line 139 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
					}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n					<b>\r\n");
#nullable restore
#line 142 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
							 var name = UserUtils.GetUserFullName(c.UserName, c.FirstName, c.LastName, false, false);
							 if (c.UserName != null ) if (!name.Contains('@') || User.Identity.IsAuthenticated) {

#line default
#line hidden
#nullable disable
#nullable restore
#line 143 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                                                                                                                                 Write(name);

#line default
#line hidden
#nullable disable
#nullable restore
#line 143 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                                                                                                                                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("					</b>\r\n\r\n");
#nullable restore
#line 146 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
					if (c.ForTechsOnly)
					{

#line default
#line hidden
#nullable disable
            WriteLiteral("						<span class=\"badge fortech-badge\" title=\"this reply is visible to technicians only\">");
#nullable restore
#line 148 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                                Write(LangStrings.ForTechsOnly);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n");
#nullable restore
#line 149 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
					}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 151 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
					if (TicketComment.IsTechUser(c.UserID))
					{

#line default
#line hidden
#nullable disable
            WriteLiteral("						<span class=\"badge tech-badge\" title=\"this reply is from a support agent\">");
#nullable restore
#line 153 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                            Write(LangStrings.Tech);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n");
#nullable restore
#line 154 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
					}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t\t<div class=\"commentBody\">\r\n\t\t\t\t\t\t<span>");
#nullable restore
#line 156 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                         Write(Html.Raw(StringUtils.PlainTextToHtml(c.Body, false)));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n\t\t\t\t\t</div>\r\n\t\t\t\t</div>\r\n\t\t\t\t<div class=\"commentDate grey2\"");
            BeginWriteAttribute("title", "  title=\"", 6849, "\"", 6883, 1);
#nullable restore
#line 159 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteAttributeValue("", 6858, c.CommentDate.ToString(), 6858, 25, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 159 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                   Write(HdService.ToAgoString(c.CommentDate, "g", 5, true, true));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n\t\t\t</div>\r\n");
#nullable restore
#line 161 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
		}
	}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\r\n");
#nullable restore
#line 166 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
	 if (!User.Identity.IsAuthenticated)
	 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<br />\r\n\t\t<a");
            BeginWriteAttribute("href", " href=\"", 7075, "\"", 7179, 1);
#nullable restore
#line 169 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
WriteAttributeValue("", 7082, Url.Content("~/User/Login?ReturnUrl=" + System.Web.HttpUtility.HtmlEncode(Context.Request.GetDisplayUrl())), 7082, 97, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"button graybutton\">Log in to comment...</a>\r\n");
#nullable restore
#line 170 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
	 }

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n\r\n<script>\r\n\tfunction ShowNewComment() {\r\n\t\t$(\'#newComment\').fadeIn();\r\n\t\t$(\'#txtNewComment\').hide();\r\n\t\t$(\"#Body\").focus();\r\n\t}\r\n\r\n\tfunction DelComment(commentId) {\r\n\t\tif (confirm(_langStrings.AreYouSure)) {\r\n\t\t\t$.post(\"");
#nullable restore
#line 181 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
Write(Url.Content("~/Ideas/DeleteComment"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\", { commentId: commentId, ideaId: ");
#nullable restore
#line 181 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                   Write(Model.IdeaID);

#line default
#line hidden
#nullable disable
            WriteLiteral(" }, function (data) {\r\n\t\t\t\t$(\'#tdComment\' + commentId).remove(); //deleting comment TR element\r\n\t\t\t});\r\n\t\t}\r\n\t}\r\n\r\n");
#nullable restore
#line 185 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
	 if (UserUtils.IsCurrentUserTech() || Model.UserID == User.GetUserID())
	 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\tfunction DeleteClick()\r\n\t{\r\n\t\twindow.onbeforeunload = null;\r\n\t\tif(confirm(_langStrings.AreYouSure))\r\n\t\t{\r\n\t\t\t$.post(\"");
#nullable restore
#line 192 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
Write(Url.Action("Delete", "Ideas", new { ideaId = Model.IdeaID }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\", function(data) { window.location=\'");
#nullable restore
#line 192 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                                                                  Write(Url.Action("Index", "Ideas"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\'; });\r\n\t\t}\r\n\t\telse\r\n\t\t{\r\n\t\t\treturn false;\r\n\t\t}\r\n\t}\r\n\t");
#nullable restore
#line 198 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
	 }

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\tfunction RemoveTag(tagId) {\r\n\t\t$.post(\"");
#nullable restore
#line 200 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
Write(Url.Content("~/Ideas/RemoveTag"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\", { ideaId: ");
#nullable restore
#line 200 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                  Write(Model.IdeaID);

#line default
#line hidden
#nullable disable
            WriteLiteral(", tagId: tagId });\r\n\t}\r\n\tfunction AddTag(tagId, tagName) {\r\n\t\t$.post(\"");
#nullable restore
#line 202 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
Write(Url.Content("~/Ideas/AddTag"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\", { ideaId: ");
#nullable restore
#line 202 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                             Write(Model.IdeaID);

#line default
#line hidden
#nullable disable
            WriteLiteral(", tagId: tagId, tagName: tagName });\r\n\t}\r\n</script>\r\n<script type=\"module\">\r\n\t$(\'#Body\').keydown(function (e) {\r\n\t  if (e.ctrlKey && e.keyCode == 13) {\r\n\t\t  if ($(\'#Body\').val()) {\r\n\t\t\t  $(\'#submitComment\').click();\r\n\t\t  }\r\n\t  }\r\n\t});\r\n</script>\r\n\r\n");
#nullable restore
#line 215 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
 if (User.Identity.IsAuthenticated)
 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t<script>\r\n\t\tfunction Subscribe() {\r\n\t\t\t$.post(\'");
#nullable restore
#line 218 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
Write(Url.Action("SubscribeToIdea"));

#line default
#line hidden
#nullable disable
            WriteLiteral("?ideaId=");
#nullable restore
#line 218 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                    Write(Model.IdeaID);

#line default
#line hidden
#nullable disable
            WriteLiteral("\');\r\n\t\t\t$(\'#btnSubscribe\').text(_langStrings.Unsubscribe).prop(\'onclick\', null).off(\"click\").on(\"click\", Unsubscribe);\r\n\t\t}\r\n\t\tfunction Unsubscribe() {\r\n\t\t\t$.post(\'");
#nullable restore
#line 221 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
Write(Url.Action("UnsubscribeFromIdea"));

#line default
#line hidden
#nullable disable
            WriteLiteral("?ideaId=");
#nullable restore
#line 221 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
                                                                          Write(Model.IdeaID);

#line default
#line hidden
#nullable disable
            WriteLiteral("\');\r\n\t\t\t$(\'#btnSubscribe\').text(_langStrings.Subscribe).prop(\'onclick\', null).off(\"click\").on(\"click\", Subscribe);\r\n\t\t}\r\n\t</script>\r\n");
#nullable restore
#line 224 "/Users/jalnevex/Documents/code/jalnevex/HelpDeskSln/HelpDesk/Views/Ideas/ViewIdea.cshtml"
 }

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<HelpDesk.Models.ViewIdeaModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
