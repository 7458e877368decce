#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Ticket__TicketDetails), @"mvc.1.0.view", @"/Views/Ticket/_TicketDetails.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using System.IO;
    using Jitbit.Utils;
    using HelpDesk.BusinessLayer;
    using HelpDesk.Models;
    using HelpDesk.Resources;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Ticket/_TicketDetails.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Ticket__TicketDetails : HelpDesk.BusinessLayer.BaseViewPage<HelpDesk.Models.TicketDetailsModel>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            var submitter = Model.SubmitterUserInfo;
            var tz = HdSettings.TimezoneID;

            WriteLiteral("\r\n<div class=\"outerroundedborder lightbg grey\" id=\"stickyHeader\">\r\n\t<div>\r\n\t<h3>\r\n\t\t<a href=\"javascript:void(0);\" class=\"scrollToTop\">");
            Write(Model.Subject);
            WriteLiteral("</a> <span class=\"greyer\" style=\"font-weight:normal\">#");
            Write(Model.TicketID);
            WriteLiteral("</span>\r\n\t\t<span class=\"badge live-badge activeChat\" title=\"User is currently in the live chat widget on the website\" ");
            Write(Html.Raw(HelpdeskSignalrHub.IsCurrentlyInChat(Model.TicketID) ? "" : "style='display:none'"));
            WriteLiteral("><i class=\"fa fa-circle\" aria-hidden=\"true\"></i> live</span>\r\n\t\t<span class=\"badge live-badge techsViewingContainer\"");
            BeginWriteAttribute("style", " style=\"", 787, "\"", 868, 1);
            WriteAttributeValue("", 795, String.IsNullOrEmpty(ViewBag.OtherTechsViewing) ? "display:none;" : "", 795, 73, false);
            EndWriteAttribute();
            BeginWriteAttribute("title", " title=\"", 869, "\"", 877, 0);
            EndWriteAttribute();
            WriteLiteral("><i class=\"fa fa-eye\" aria-hidden=\"true\" style=\"color:#63ad51;animation:none;\"></i> <span class=\"techsViewingUsernames\">");
            Write(ViewBag.OtherTechsViewing);
            WriteLiteral("</span></span></h3>\r\n\t\t<div><span data-ago-date=\"");
            Write(Model.IssueDate.ToUtc(HdSettings.TimezoneID).ToString("s"));
            WriteLiteral("\">");
            Write(HdService.ToAgoString(Model.IssueDate, "d", 30, false, false));
            WriteLiteral("</span> - ");
            Write(submitter.FullName);
            WriteLiteral(" - <span");
            BeginWriteAttribute("class", " class=\"", 1209, "\"", 1247, 2);
            WriteAttributeValue("", 1217, "priority", 1217, 8, true);
            WriteAttributeValue("", 1225, Model.Priority, 1225, 22, false);
            EndWriteAttribute();
            WriteLiteral(">");
            Write(HdService.GetPriorityDescription(Model.Priority));
            WriteLiteral("</span> - ");
            Write(TicketStatuses.GetStatusName(Model.StatusID, Model.StatusName));
            WriteLiteral("</div>\r\n\t</div>\r\n\t<div>\r\n\t\t<a class=\"button graybutton scrollToTop\" href=\"javascript:void(0);\"");
            BeginWriteAttribute("title", " title=\"", 1465, "\"", 1497, 1);
            WriteAttributeValue("", 1473, LangStrings.ScrollToTop, 1473, 24, false);
            EndWriteAttribute();
            WriteLiteral("><i class=\"fa fa-arrow-up bounce\" aria-hidden=\"true\"></i></a>\r\n\t</div>\r\n</div>\r\n\r\n<table class=\"outerroundedbox issueDetails\" width=\"100%\">\r\n\t<tbody>\r\n\t<tr>\r\n\t\t<th style=\"width:31%;padding: 9px 20px 8px;\">");
            Write(LangStrings.Details);
            WriteLiteral("</th>\r\n\t\t<th style=\"width:69%;text-align:right;\"><a style=\"display:none\" id=\"btnPrev\" class=\"fa fa-angle-left button graybutton\" title=\"Previous Ticket (J)\"></a>&nbsp;<a style=\"display:none\" id=\"btnNext\" class=\"fa fa-angle-right button graybutton\" title=\"Next Ticket (K)\"></a></th>\r\n\t</tr>\r\n\t<tr>\r\n\t\t<td style=\"width:31%;height:50px;vertical-align:middle\"><h2 id=\"h2TicketId\">#");
            Write(Model.TicketID);
            WriteLiteral("</h2></td>\r\n\t\t<td style=\"width:69%;vertical-align:middle\">\r\n\t\t\t<h2 id=\"ticketStatus\">");
            Write(TicketStatuses.GetStatusName(Model.StatusID, Model.StatusName));
            WriteLiteral("\r\n");
            if (Model.IsCurrentUserTechInThisCategory)
            {
                if (Model.UpdatedByUser)
                {
                    WriteLiteral("<span");
                    BeginWriteAttribute("onclick", " onclick=\"", 2365, "\"", 2403, 3);
                    WriteAttributeValue("", 2375, "RemoveBadge(", 2375, 12, true);
                    WriteAttributeValue("", 2387, Model.TicketID, 2387, 15, false);
                    WriteAttributeValue("", 2402, ")", 2402, 1, true);
                    EndWriteAttribute();
                    WriteLiteral(" style=\"float:right;margin-right:5px;cursor: pointer;position: relative;top: 4px;\" class=\"badge cust-badge\" title=\"click to remove this badge\">");
                    Write(LangStrings.UpdByCust);
                    WriteLiteral(" <a href=\"javascript:void(0)\">x</a></span>");
                }
                if (Model.UpdatedByPerformer)
                {
                    WriteLiteral("<span class=\"badge tech-badge\" style=\"float:right;margin-right:5px;cursor: pointer;position: relative;top: 4px;\">");
                    Write(LangStrings.UpdByTech);
                    WriteLiteral("</span>");
                }
                if (Model.UpdatedForTechView)
                {
                    WriteLiteral("<span");
                    BeginWriteAttribute("onclick", " onclick=\"", 2882, "\"", 2920, 3);
                    WriteAttributeValue("", 2892, "RemoveBadge(", 2892, 12, true);
                    WriteAttributeValue("", 2904, Model.TicketID, 2904, 15, false);
                    WriteAttributeValue("", 2919, ")", 2919, 1, true);
                    EndWriteAttribute();
                    WriteLiteral(" style=\"float:right;margin-right:5px;cursor: pointer;position: relative;top: 4px;\" class=\"badge fortech-badge\" title=\"click to remove this badge\">");
                    Write(LangStrings.UpdForTech);
                    WriteLiteral(" <a href=\"javascript:void(0)\">x</a></span>");
                }
            }
            WriteLiteral("\t\t\t</h2>\r\n\t\t</td>\r\n\t</tr>\r\n\r\n\t<tr>");
            WriteLiteral("\t\t<td><span class=\"grey\">");
            Write(LangStrings.Priority);
            WriteLiteral(":</span></td>\r\n\t\t<td style=\"position:relative;\">\r\n\t\t\t<div>\r\n\t\t\t\t<div class='info' id=\"lblPriority\"><span");
            BeginWriteAttribute("class", " class=\"", 3350, "\"", 3388, 2);
            WriteAttributeValue("", 3358, "priority", 3358, 8, true);
            WriteAttributeValue("", 3366, Model.Priority, 3366, 22, false);
            EndWriteAttribute();
            WriteLiteral(">");
            Write(HdService.GetPriorityDescription(Model.Priority));
            WriteLiteral("</span></div>\r\n");
            if (HdSettings.RestrictPriority == false
                && Model.StatusID != TicketStatus.Closed
                && (Model.UserID == User.GetUserID()
                || User.GetUserInfo().IsManager)
                || Model.IsCurrentUserTechInThisCategory)
            {
                WriteLiteral("\t\t\t\t<div class=\"editor\" style=\"Display:none\">\r\n\t\t\t\t\t<span id=\"spanEditPriority\">\r\n                        <select id=\"ddlPriority\"  ");
                Write(Html.IsSelfHostedTrial() ? "disabled=disabled class=disabledTrial" : "");
                WriteLiteral(">\r\n                            <option value=\"-1\" ");
                Write(Model.Priority == -1 ? "selected='selected'" : "");
                WriteLiteral(" class=\"priority-1\">");
                Write(HdService.GetPriorityDescription(-1));
                WriteLiteral("</option>\r\n                            <option value=\"0\" ");
                Write(Model.Priority == 0 ? "selected='selected'" : "");
                WriteLiteral(" class=\"priority0\">");
                Write(HdService.GetPriorityDescription(0));
                WriteLiteral("</option>\r\n                            <option value=\"1\" ");
                Write(Model.Priority == 1 ? "selected='selected'" : "");
                WriteLiteral(" class=\"priority1\">");
                Write(HdService.GetPriorityDescription(1));
                WriteLiteral("</option>\r\n\t\t\t\t\t\t\t<option value=\"2\" ");
                Write(Model.Priority == 2 ? "selected='selected'" : "");
                WriteLiteral(" class=\"priority2\">");
                Write(HdService.GetPriorityDescription(2));
                WriteLiteral("</option>\r\n");
                foreach (var priority in TicketPriority.GetPriorities(CurrentInstanceID, true))
                {
                    WriteLiteral("\t\t\t\t\t\t\t\t<option");
                    BeginWriteAttribute("value", " value=\"", 4737, "\"", 4758, 1);
                    WriteAttributeValue("", 4745, priority.PriorityID, 4745, 13, false);
                    EndWriteAttribute();
                    WriteLiteral(" ");
                    Write(Model.Priority == priority.PriorityID ? "selected='selected'" : "");
                    WriteLiteral(">");
                    Write(priority.Name);
                    WriteLiteral("</option>\r\n");
                }
                WriteLiteral("                        </select>\r\n\t\t\t\t\t\t<button class=\"graybutton\" type=\"button\" id=\"btnSavePriority\"");
                BeginWriteAttribute("onclick", " onclick=\"", 4953, "\"", 5245, 22);
                WriteAttributeValue("", 4963, "$.post(\'", 4963, 8, true);
                WriteAttributeValue("", 4971, Url.Content("~/Ticket/ChangePriority"), 4971, 39, false);
                WriteAttributeValue("", 5010, "\',", 5010, 2, true);
                WriteAttributeValue(" ", 5012, "{ticketId:", 5013, 11, true);
                WriteAttributeValue("", 5023, Model.TicketID, 5023, 15, false);
                WriteAttributeValue("", 5038, ",", 5038, 1, true);
                WriteAttributeValue(" ", 5039, "priorityId:$(\'#ddlPriority\').val()});", 5040, 38, true);
                WriteAttributeValue(" ", 5077, "var", 5078, 4, true);
                WriteAttributeValue(" ", 5081, "$lb", 5082, 4, true);
                WriteAttributeValue(" ", 5085, "=", 5086, 2, true);
                WriteAttributeValue(" ", 5087, "$(\'#lblPriority\');", 5088, 19, true);
                WriteAttributeValue(" ", 5106, "var", 5107, 4, true);
                WriteAttributeValue(" ", 5110, "$op", 5111, 4, true);
                WriteAttributeValue(" ", 5114, "=", 5115, 2, true);
                WriteAttributeValue(" ", 5116, "$(\'#ddlPriority", 5117, 16, true);
                WriteAttributeValue(" ", 5132, "option:selected\');", 5133, 19, true);
                WriteAttributeValue(" ", 5151, "$lb.text($op.text());", 5152, 22, true);
                WriteAttributeValue(" ", 5173, "$lb[0].style.cssText", 5174, 21, true);
                WriteAttributeValue(" ", 5194, "=", 5195, 2, true);
                WriteAttributeValue(" ", 5196, "$op[0].style.cssText;", 5197, 22, true);
                WriteAttributeValue(" ", 5218, "ToggleEditor(this,", 5219, 19, true);
                WriteAttributeValue(" ", 5237, "false);", 5238, 8, true);
                EndWriteAttribute();
                WriteLiteral(">OK</button>\r\n\t\t\t\t\t\t<a href=\"javascript:void(0);\" onclick=\"ToggleEditor(this, false);\"><span>");
                Write(HdService.LangCache.Cancel);
                WriteLiteral("</span></a>\r\n\t\t\t\t\t</span>\r\n\t\t\t\t</div>\r\n\t\t\t\t<a class=\"editButton\" id=\"btnPriority\" onclick=\"ToggleEditor(this, true);return false;\" title=\"Change priority...\" aria-label=\"Change priority\"><img");
                BeginWriteAttribute("src", " src=\"", 5557, "\"", 5598, 1);
                WriteAttributeValue("", 5563, Url.ContentCDN("~/images/cog.svg"), 5563, 35, false);
                EndWriteAttribute();
                WriteLiteral(" /></a>\r\n");
            }
            WriteLiteral("\t\t\t</div>\r\n\t\t</td>\r\n\t</tr>\r\n\r\n\r\n\t<tr>");
            WriteLiteral("\t\t<td><span class=\"grey\">");
            Write(LangStrings.Category);
            WriteLiteral(":</span></td>\r\n\t\t<td style=\"position:relative;\">\r\n\t\t\t<div>\r\n\t\t\t\t<div class='info' id=\"spanCatName\">");
            Write(TicketCategories.GetCategoryName(CurrentInstanceID, Model.CategoryID, true));
            WriteLiteral("</div>\r\n");
            if (Model.IsCurrentUserTechInThisCategory || UserUtils.CurrentUserInfo.IsManager)
            {
                WriteLiteral("\t\t\t\t<div class=\"editor\" style=\"Display:none\">\r\n\t\t\t\t\t<span id=\"changeCategory\"></span>\r\n\t\t\t\t\t<button id=\"btnSaveCategory\" class=\"graybutton\" onclick=\"SaveCategory();ToggleEditor(this, false);\">OK</button>\r\n\t\t\t\t\t<a href=\"javascript:void(0);\" onclick=\"ToggleEditor(this, false);\"><span>");
                Write(HdService.LangCache.Cancel);
                WriteLiteral("</span></a>\r\n\t\t\t\t</div>\r\n\t\t\t\t<a class=\"editButton\" id=\"btnChangeCategory\" onclick=\"ToggleEditor(this, true);GetCategories()\" title=\"Change category...\" aria-label=\"Change category\"><img");
                BeginWriteAttribute("src", " src=\"", 6479, "\"", 6520, 1);
                WriteAttributeValue("", 6485, Url.ContentCDN("~/images/cog.svg"), 6485, 35, false);
                EndWriteAttribute();
                WriteLiteral(" /></a>\r\n");
            }
            WriteLiteral("\t\t\t</div>\r\n\t\t</td>\r\n\t</tr>\r\n\r\n\t<tr>");
            WriteLiteral("\t\t<td><span class=\"grey\">");
            Write(LangStrings.From);
            WriteLiteral(":</span></td>\r\n\t\t<td style=\"position: relative\">\r\n\t\t\t<div>\r\n\t\t\t\t<div class=\"info\">\r\n\t\t\t\t\t<a id=\"lnkFrom\" data-userid=\'");
            Write(Model.UserID);
            WriteLiteral("\' data-firstname=\"");
            Write(submitter.FirstName);
            WriteLiteral("\" data-lastname=\"");
            Write(submitter.LastName);
            WriteLiteral("\" data-username=\"");
            Write(submitter.Username);
            WriteLiteral("\" class=\"uPopup\"");
            BeginWriteAttribute("href", " href=\"", 6884, "\"", 6934, 1);
            WriteAttributeValue("", 6891, Url.Content("~/User/View/" + Model.UserID), 6891, 43, false);
            EndWriteAttribute();
            WriteLiteral(">");
            Write(UserUtils.GetUserFullName(submitter.Username, submitter.FirstName, submitter.LastName, false, false));
            WriteLiteral("</a>\r\n");
            if (submitter.CompanyId != null)
            {
                WriteLiteral("\t\t\t\t\t\t<span> / <a");
                BeginWriteAttribute("href", " href=\"", 7090, "\"", 7149, 1);
                WriteAttributeValue("", 7097, Url.Content("~/User/Company/" + submitter.CompanyId), 7097, 52, false);
                EndWriteAttribute();
                WriteLiteral(" id=\"lnkFromCompany\" class=\"cPopup\"");
                WriteLiteral(" data-userid=\"");
                Write(submitter.CompanyId);
                WriteLiteral("\" data-username=\"fromUser.CompanyName\">");
                Write(submitter.CompanyName);
                WriteLiteral("</a>\r\n\t\t\t\t\t\t</span>\r\n");
            }
            if (!string.IsNullOrEmpty(Model.OnBehalfUserName))
            {
                WriteLiteral("\t\t\t\t\t\t<div class=\"grey\" id=\"spanOnBehalf\">logged by ");
                Write(Model.OnBehalfUserName);
                WriteLiteral("</div>\r\n");
            }
            WriteLiteral("\t\t\t\t</div>\r\n");
            if (Model.IsCurrentUserTechInThisCategory)
            {
                WriteLiteral("\t\t\t\t\t<div class='editor' style=\"display:none\">\r\n\t\t\t\t\t\t");
                Write(Html.UserBox("txtUsers", submitter.UserID, "$('#txtUsers_txt').focus();", null, null, 0, false, submitter.FullName));
                WriteLiteral("\r\n\t\t\t\t\t\t<button id=\"btnSaveFromUser\" class=\"graybutton\" onclick=\"SaveSubmitter();ToggleEditor(this, false)\">OK</button>\r\n\t\t\t\t\t\t<a href=\"javascript:void(0);\" onclick=\"ToggleEditor(this, false);\"><span>");
                Write(HdService.LangCache.Cancel);
                WriteLiteral("</span></a>\r\n\t\t\t\t\t</div>\r\n\t\t\t\t\t<a id=\"btnChangeFromUser\" class=\"editButton\" onclick=\"ToggleEditor(this, true)\" title=\"Change ticket submitter...\" aria-label=\"Change ticket submitter\"><img");
                BeginWriteAttribute("src", " src=\"", 8105, "\"", 8146, 1);
                WriteAttributeValue("", 8111, Url.ContentCDN("~/images/cog.svg"), 8111, 35, false);
                EndWriteAttribute();
                WriteLiteral(" /></a>\r\n");
            }
            WriteLiteral("\t\t\t</div>\r\n\t\t</td>\r\n\t</tr>\r\n\r\n\t<tr>");
            WriteLiteral("\t\t<td class=\"grey\">Via:</td>\r\n\t\t<td>\r\n\t\t\t<div>\r\n\t\t\t\t<a href=\"javascript:;\" onclick=\"ShowOriginDetails()\">");
            Write(VariousUtils.GetEnumDescription(Model.Origin));
            WriteLiteral("</a>\r\n");
            string originalEmailFileID = "";
            if (Model.Origin == TicketOrigin.Email)
            {
                var original = Model.Attachments.Where(f => f.CommentID == 0 && f.FileName == "OriginalEmail.eml").FirstOrDefault();
                originalEmailFileID = original != null ? original.FileID.ToString() : "";
            }
            WriteLiteral("\t\t\t\t<div style=\"display:none\" class=\"grey\" id=\"divOrigin\" data-originalemailfileid=\"");
            Write(originalEmailFileID);
            WriteLiteral("\"></div>\r\n\t\t\t</div>\r\n\t\t</td>\r\n\t</tr>\r\n\r\n\t<tr>");
            UserInfo assignee = null;
            if (Model.AssignedToUserID != null)
            {
                assignee = UserUtils.GetUserInfoById(Convert.ToInt32(Model.AssignedToUserID));
            }

            IEnumerable<UserInfo> assignees = HdSettings.EnableMultiAsssign ? TicketUtils.GetSecondaryAssignees(Model.TicketID) : Enumerable.Empty<UserInfo>();

            WriteLiteral("\t\t<td><span class=\'grey\'>");
            Write(LangStrings.AssignedTo);
            WriteLiteral(":</span></td>\r\n\t\t<td style=\"position: relative\">\r\n\t\t\t<div>\r\n\t\t\t\t<div class=\'info\'>\r\n\t\t\t\t\t<a id=\"lnkAssignedTo\" data-userid=\'");
            Write(Model.AssignedToUserID);
            WriteLiteral("\' data-username=\"");
            Write(assignee != null ? assignee.Username : "");
            WriteLiteral("\" class=\"uPopup\"");
            BeginWriteAttribute("href", " href=\"", 9471, "\"", 9531, 1);
            WriteAttributeValue("", 9478, Url.Content("~/User/View/" + Model.AssignedToUserID), 9478, 53, false);
            EndWriteAttribute();
            WriteLiteral(">\r\n");
            if (assignee != null)
            {
                WriteLiteral("\t\t\t\t\t\t\t");
                WriteLiteral(" ");
                Write(UserUtils.GetUserFullName(assignee.Username, assignee.FirstName, assignee.LastName, false, false));
                WriteLiteral("\r\n");
                if (assignee.OutOfOffice)
                {
                    WriteLiteral("\t\t\t\t\t\t\t\t<span title=\"out of office\">🏝️</span>\r\n");
                }
                if (assignee.Disabled)
                {
                    WriteLiteral("\t\t\t\t\t\t\t\t<span title=\"User is disabled!\" class=\"fa fa-ban\"></span>\r\n");
                }
            }
            WriteLiteral("\t\t\t\t\t</a>\r\n\t\t\t\t\t&nbsp;\r\n\t\t\t\t</div>\r\n");
            if (Model.IsCurrentUserTechInThisCategory)
            {
                WriteLiteral("\t\t\t\t\t<div class=\"editor\" style=\"display:none\">\r\n\t\t\t\t\t\t<select id=\"selTechId\"></select> ");
                WriteLiteral("\r\n\t\t\t\t\t\t<button id=\"btnSaveAssignee\" onclick=\"SaveAssignee();ToggleEditor(this, false);\" class=\"graybutton\">OK</button>\r\n\t\t\t\t\t\t<a href=\"javascript:void(0);\" onclick=\"ToggleEditor(this, false);\"><span>");
                Write(HdService.LangCache.Cancel);
                WriteLiteral("</span></a>\r\n");
                if (HdSettings.EnableMultiAsssign)
                {
                    WriteLiteral("\t\t\t\t\t\t\t<div class=\"grey\" id=\"divAddSecondaryAssignees\" ");
                    Write(Html.Raw(Model.AssignedToUserID != null && !assignees.Any() ? "" : "style='display:none'"));
                    WriteLiteral("><a href=\"javascript:void(0)\" onclick=\"$(\'#trMultiAssign\').fadeIn();$(this).parent().hide();ToggleEditor(this, false);\" class=\"grey2\">add secondary assignees...</a></div>\r\n");
                }
                WriteLiteral("\t\t\t\t\t</div>\r\n\t\t\t\t\t<a id=\"btnAssign\" class=\"editButton\" onclick=\"ToggleEditor(this, true);GetTechs(HDApp.CategoryId);\" title=\"Assign the ticket...\" aria-label=\"Assign ticket\"><img");
                BeginWriteAttribute("src", " src=\"", 10872, "\"", 10913, 1);
                WriteAttributeValue("", 10878, Url.ContentCDN("~/images/cog.svg"), 10878, 35, false);
                EndWriteAttribute();
                WriteLiteral(" /></a>\r\n");
            }
            WriteLiteral("\t\t\t</div>\r\n\t\t</td>\r\n\t</tr>\r\n\r\n");
            if (HdSettings.EnableMultiAsssign)
            {
                string assigneesString = assignees.Any() ? assignees.Select(x => x.FullName.Replace(",", "") + "|" + x.UserID).StringJoin(',') : "";
                WriteLiteral("\t\t<tr ");
                Write(Html.Raw(assignees.Any() ? "" : "style='display:none'"));
                WriteLiteral(" id=\"trMultiAssign\">\r\n\t\t\t<td class=\"grey\">");
                Write(LangStrings.SecondaryAssignees);
                WriteLiteral(":</td>\r\n\t\t\t<td class=\"grey\">\r\n");
                if (Model.IsCurrentUserTechInThisCategory)
                {
                    Write(Html.TagBox("tbAssignees", assigneesString, "AddSecondaryAssignee(tagId, tagName);", "RemoveSecondaryAssignee(tagId);", Url.Content("~/User/View/"), null, "type...", Url.Content("~/User/AutoComplete?catId=" + Model.CategoryID), true, "", ""));
                }
                else
                {
                    WriteLiteral("\t\t\t\t\t<div class=\"grey tagslist\">\r\n");
                    foreach (var ass in assignees)
                    {
                        WriteLiteral(" <span class=\"tag\"><a");
                        BeginWriteAttribute("href", " href=\"", 11766, "\"", 11812, 1);
                        WriteAttributeValue("", 11773, Url.Content("~/User/View/" + ass.UserID), 11773, 39, false);
                        EndWriteAttribute();
                        WriteLiteral(">");
                        Write(ass.FullName);
                        WriteLiteral("</a></span> ");
                    }
                    WriteLiteral("\t\t\t\t\t</div>\r\n");
                }
                WriteLiteral("\t\t\t</td>\r\n\t\t</tr>\r\n");
            }
            WriteLiteral("\r\n\t<tr>");
            WriteLiteral("\t\t<td><span class=\"grey\">");
            Write(LangStrings.Date);
            WriteLiteral(":</span></td>\r\n\t\t<td style=\"position: relative\">\r\n\t\t\t<div>\r\n\t\t\t\t<div class=\"info\" id=\"lblTicketDate\">\r\n\t\t\t\t\t");
            Write(Model.IssueDate.ToU(tz).ToString("g"));
            WriteLiteral("\r\n\t\t\t\t\t&nbsp;\r\n\t\t\t\t</div>\r\n");
            if (UserUtils.IsCurrentUserAdmin())
            {
                WriteLiteral("\t\t\t\t\t<div class=\"editor\" style=\"display:none;white-space:nowrap;\">\r\n\t\t\t\t\t\t<input type=\"datetime-local\" id=\"txTicketDate\"");
                BeginWriteAttribute("value", " value=\"", 12286, "\"", 12347, 1);
                WriteAttributeValue("", 12294, Model.IssueDate.ToU(tz).ToString("yyyy-MM-dd HH:mm"), 12294, 53, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n\t\t\t\t\t\t<button id=\"btnSaveTicketDate\" class=\"graybutton\" onclick=\"SaveTicketDate();ToggleEditor(this, false)\">OK</button>\r\n\t\t\t\t\t\t<a href=\"javascript:void(0);\" onclick=\"ToggleEditor(this, false);\"><span>");
                Write(HdService.LangCache.Cancel);
                WriteLiteral("</span></a>\r\n\t\t\t\t\t</div>\r\n");
                WriteLiteral("\t\t\t\t\t<a class=\"editButton\" onclick=\"ToggleEditor(this, true)\" title=\"Change ticket date...\" aria-label=\"Change ticket date\"><img");
                BeginWriteAttribute("src", " src=\"", 12737, "\"", 12778, 1);
                WriteAttributeValue("", 12743, Url.ContentCDN("~/images/cog.svg"), 12743, 35, false);
                EndWriteAttribute();
                WriteLiteral(" /></a>\r\n");
            }
            WriteLiteral("\t\t\t</div>\r\n\t\t</td>\r\n\t</tr>\r\n\r\n\t<tr>");
            WriteLiteral("\t\t<td>\r\n\t\t\t<span class=\"grey\">");
            Write(LangStrings.Due);
            WriteLiteral(":</span>\r\n\t\t\t<div class=\"userPopup outerroundedbox\" style=\"min-height:50px\" id=\"dueTip\">\r\n\t\t\t\t");
            Write(LangStrings.DueDatePopUp);
            WriteLiteral("\r\n\t\t\t\t<b class=\"border-notch notch\"></b><b class=\"notch\"></b>\r\n\t\t\t</div>\r\n\t\t</td>\r\n\t\t<td style=\"position: relative\">\r\n\t\t\t<div>\r\n\t\t\t\t<div class=\"info\" id=\"lblDueDate\">\r\n");
            if (Model.DueDate != null)
            {
                Write(Convert.ToDateTime(Model.DueDate).ToU(tz).ToString("g"));
                WriteLiteral("\t\t\t\t\t\t<a");
                BeginWriteAttribute("href", " href=\"", 13295, "\"", 13454, 1);
                WriteAttributeValue("", 13302, Url.Action("DueDateCal", "Ticket", new { id = Model.TicketID, subject = Model.Subject, dueDate = Model.DueDate.Value.ToString("yyyy-MM-dd HH:mm:ss") }), 13302, 152, false);
                EndWriteAttribute();
                WriteLiteral(" title=\"Save to my calendar (iCal)\" style=\"text-decoration:none;margin-left: 3px;\">\r\n\t\t\t\t\t\t\t<i class=\"fa fa-download grey2\" aria-hidden=\"true\"></i>\r\n\t\t\t\t\t\t</a>\r\n");
            }
            WriteLiteral("\t\t\t\t\t&nbsp;\r\n\t\t\t\t</div>\r\n\r\n");
            if (Model.IsCurrentUserTechInThisCategory)
            {
                WriteLiteral("\t\t\t\t\t<div class=\"editor\" ID=\"spanEditDueDate\" style=\"display:none;white-space:nowrap;\">\r\n\t\t\t\t\t\t<input type=\"datetime-local\" id=\"txDueDate\" ");
                Write(Html.IsSelfHostedTrial() ? "disabled=disabled class=disabledTrial" : "");
                WriteLiteral(" value=\"");
                Write(Model.DueDate != null ? (Model.DueDate.Value.ToU(tz).ToString("yyyy-MM-dd HH:mm")) : HdService.CurrTime.ToString("yyyy-MM-dd HH:mm"));
                WriteLiteral("\" />\r\n\t\t\t\t\t\t<a href=\"javascript:void(0);\" onclick=\"ClearDueDate();\" style=\"color:Red;\">x</a>\r\n\t\t\t\t\t\t<button id=\"btnSaveDueDate\" class=\"graybutton\" onclick=\"SaveDueDate();ToggleEditor(this, false)\">OK</button>\r\n\t\t\t\t\t\t<a href=\"javascript:void(0);\" onclick=\"ToggleEditor(this, false);\"><span>");
                Write(HdService.LangCache.Cancel);
                WriteLiteral("</span></a>\r\n\t\t\t\t\t</div>\r\n");
                WriteLiteral("\t\t\t\t\t<a id=\"btnDueDate\" class=\"editButton\" onclick=\"ToggleEditor(this, true)\" title=\"Set due date...\" aria-label=\"Change ticket due date\"><img");
                BeginWriteAttribute("src", " src=\"", 14547, "\"", 14588, 1);
                WriteAttributeValue("", 14553, Url.ContentCDN("~/images/cog.svg"), 14553, 35, false);
                EndWriteAttribute();
                WriteLiteral(" /></a>\r\n");
            }
            WriteLiteral("\t\t\t</div>\r\n\t\t</td>\r\n\t</tr>\r\n");
            if (Model.IsCurrentUserTechInThisCategory)
            {
                WriteLiteral("\t\t<tr>");
                WriteLiteral("\t\t\t<td>\r\n\t\t\t\t<span class=\"grey\">");
                Write(LangStrings.TimeSpent);
                WriteLiteral(":</span>\r\n\t\t\t</td>\r\n\t\t\t<td style=\"position: relative\">\r\n\t\t\t\t<div>\r\n\t\t\t\t\t<div class=\"info\">\r\n\t\t\t\t\t\t<span id=\"lblTimeSpent\">");
                Write(Model.TimeSpentInSeconds.ToTimeString());
                WriteLiteral("</span>\r\n");
                if (!HdSettings.DisableAutoTimerPause)
                {
                    WriteLiteral("\t\t\t\t\t\t\t<a href=\"javascript:void(0)\" id=\"lnkPauseTimer\"");
                    BeginWriteAttribute("onclick", "\r\n\t\t\t\t\t\t\t   onclick=\"", 15053, "\"", 15198, 3);
                    WriteAttributeValue("", 15074, "StopTimeSpentTimer();$(\'#lblTimeSpent\').text(\'", 15074, 46, true);
                    WriteAttributeValue("", 15120, Model.TimeSpentInSeconds.ToTimeString(), 15120, 58, false);
                    WriteAttributeValue("", 15178, "\');$(this).remove();", 15178, 20, true);
                    EndWriteAttribute();
                    WriteLiteral("\r\n\t\t\t\t\t\t\t   title=\"Stop timer (and reset to last saved value)\"><i class=\"grey2 fa fa-step-backward\"></i></a>\r\n");
                }
                WriteLiteral("\t\t\t\t\t</div>\r\n\t\t\t\t\r\n\t\t\t\t\t<div class=\"editor\" id=\"spanTimeSpentEditor\" style=\"display:none\">\r\n");
                WriteLiteral("\t\t\t\t\t\t<input type=\"text\" id=\"txtTimeSpent\" pattern=\"\\d{1,3}:\\d{1,2}:\\d{1,2}\" oninput=\"this.reportValidity();\" style=\"width:65px\"");
                BeginWriteAttribute("value", " value=\"", 15580, "\"", 15588, 0);
                EndWriteAttribute();
                WriteLiteral(" title=\"hh:mm:ss\" />\r\n\t\t\t\t\t\r\n\t\t\t\t\t\t<button id=\"btnSaveTimeSpent\" class=\"graybutton\" onclick=\"SaveTime(); ToggleEditor(this, false)\">OK</button>\r\n\t\t\t\t\t\t<a href=\"javascript:void(0);\" onclick=\"ToggleEditor(this, false);\"><span>");
                Write(HdService.LangCache.Cancel);
                WriteLiteral("</span></a>\r\n\t\t\t\t\t</div>\r\n\t\t\r\n");
                if (User.IsAdmin() || !HdSettings.DisableAutoTimerPause)
                {
                    WriteLiteral("\t\t\t\t\t\t<a id=\"btnTimeSpent\" class=\"editButton\" onclick=\"StopTimeSpentTimer(); $(\'#lnkPauseTimer\').remove(); $(\'#txtTimeSpent\').val($(\'#lblTimeSpent\').text()); ToggleEditor(this, true, true);\" title=\"Edit time spent\" aria-label=\"Edit time spent\"><img");
                    BeginWriteAttribute("src", " src=\"", 16183, "\"", 16224, 1);
                    WriteAttributeValue("", 16189, Url.ContentCDN("~/images/cog.svg"), 16189, 35, false);
                    EndWriteAttribute();
                    WriteLiteral(" /></a>\r\n");
                }
                WriteLiteral("\t\t\t\t</div>\r\n\t\t\t</td>\r\n\t\t</tr>\r\n");
            }
            WriteLiteral("\t<tr>");
            var workHours = Jitbit.Utils.DateTimeUtils.TimeDiff(HdSettings, Model.IssueDate, Model.StartDate);
            WriteLiteral("\t\t<td><span class=\"grey\">");
            Write(LangStrings.StartDate);
            WriteLiteral(":</span></td>\r\n\t\t<td>\r\n\t\t\t<div>\r\n                <div class=\"info\" id=\"lblStartDate\"");
            BeginWriteAttribute("title", " title=\"", 16552, "\"", 16655, 1);
            WriteAttributeValue("", 16560, VariousUtils.Then(workHours != null, LangStrings.Response_time + ": " + StringUtils.TimeSpanToString(workHours)), 16560, 95, false);
            EndWriteAttribute();
            WriteLiteral(">\r\n");
            if (Model.StartDate != null)
            {
                Write(Model.StartDate.Value.ToU(tz).ToString("g"));
            }
            WriteLiteral("                    &nbsp;\r\n                </div>\r\n");
            if (UserUtils.IsCurrentUserAdmin())
            {
                if (Model.StartDate != null)
                {
                    WriteLiteral("\t\t\t\t\t<div class=\"editor\" style=\"display:none;white-space:nowrap;\">\r\n\t\t\t\t\t\t<input type=\"datetime-local\" id=\"txStartDate\"");
                    BeginWriteAttribute("value", " value=\"", 17135, "\"", 17236, 1);
                    WriteAttributeValue("", 17143, Model.StartDate != null ? (Model.StartDate.Value.ToU(tz).ToString("yyyy-MM-dd HH:mm")) : "", 17143, 93, false);
                    EndWriteAttribute();
                    WriteLiteral(" />\r\n\t\t\t\t\t\t<button class=\"graybutton\" onclick=\"SaveStartDate();ToggleEditor(this, false)\">OK</button>\r\n\t\t\t\t\t\t<a href=\"javascript:void(0);\" onclick=\"ToggleEditor(this, false);\"><span>");
                    Write(HdService.LangCache.Cancel);
                    WriteLiteral("</span></a>\r\n\t\t\t\t\t</div>\r\n");
                    WriteLiteral("\t\t\t\t\t<a class=\"editButton\" onclick=\"ToggleEditor(this, true)\" title=\"Change ticket start date (admins only)...\" aria-label=\"Change ticket start date\"><img");
                    BeginWriteAttribute("src", " src=\"", 17628, "\"", 17669, 1);
                    WriteAttributeValue("", 17634, Url.ContentCDN("~/images/cog.svg"), 17634, 35, false);
                    EndWriteAttribute();
                    WriteLiteral(" /></a>\r\n");
                }
            }
            WriteLiteral("\t\t\t</div>\r\n\t\t</td>\r\n\t</tr>\r\n\t\r\n\t<tr>");
            var closedWorkHours = Jitbit.Utils.DateTimeUtils.TimeDiff(HdSettings, Model.IssueDate, Model.ResolvedDate);
            WriteLiteral("\t\t<td><span class=\"grey\">");
            Write(LangStrings.CloseDate);
            WriteLiteral(":</span></td>\r\n\t\t<td>\r\n\t\t\t<div>\r\n\t\t\t\t<div class=\"info\" id=\"lblCloseDate\"");
            BeginWriteAttribute("title", " title=\"", 17979, "\"", 18069, 1);
            WriteAttributeValue("", 17987, VariousUtils.Then(closedWorkHours != null, LangStrings.Duration + ": " + StringUtils.TimeSpanToString(closedWorkHours)), 17987, 82, false);
            EndWriteAttribute();
            WriteLiteral(">\r\n");
            if (Model.ResolvedDate != null)
            {
                Write(Model.ResolvedDate.Value.ToU(tz).ToString("g"));
            }
            WriteLiteral("\t\t\t\t\t&nbsp;\r\n\t\t\t\t</div>\r\n\t\t\r\n");
            if (UserUtils.IsCurrentUserAdmin())
            {
                WriteLiteral("\t\t\t\t<div class=\"editor\" ID=\"spanEditCloseDate\" style=\"display:none;white-space:nowrap;\">\r\n\t\t\t\t\t<input type=\"datetime-local\" id=\"txCloseDate\"");
                BeginWriteAttribute("class", " class=\"", 18398, "\"", 18454, 1);
                WriteAttributeValue("", 18406, (Html.IsSelfHostedTrial() ? "disabledTrial" : ""), 18406, 48, false);
                EndWriteAttribute();
                WriteLiteral(" ");
                Write(Html.IsSelfHostedTrial() ? "disabled=disabled" : "");
                WriteLiteral("  value=\"");
                Write(Model.ResolvedDate != null ? (Model.ResolvedDate.Value.ToU(tz).ToString("yyyy-MM-dd HH:mm")) : null);
                WriteLiteral("\" />\r\n\t\t\t\t\t<button id=\"btnSaveCloseDate\" class=\"graybutton\" onclick=\"SaveCloseDate();ToggleEditor(this, false)\">OK</button>\r\n\t\t\t\t\t<a href=\"javascript:void(0);\" onclick=\"ToggleEditor(this, false);\"><span>");
                Write(HdService.LangCache.Cancel);
                WriteLiteral("</span></a>\r\n\t\t\t\t</div>\r\n");
                WriteLiteral("\t\t\t\t<a id=\"btnCloseDate\" class=\"editButton\" onclick=\"ToggleEditor(this, true)\" title=\"Set close date...\" aria-label=\"Change close date\"><img");
                BeginWriteAttribute("src", " src=\"", 19017, "\"", 19058, 1);
                WriteAttributeValue("", 19023, Url.ContentCDN("~/images/cog.svg"), 19023, 35, false);
                EndWriteAttribute();
                WriteLiteral(" /></a>\r\n");
            }
            WriteLiteral("\t\t\t</div>\r\n\t\t</td>\r\n\t</tr>\r\n\t\r\n");
            if (Model.IsCurrentUserTechInThisCategory)
            {
                WriteLiteral("\t\t<tr id=\"trRepeat\">");
                var repeat = TicketScheduler.GetScheduledTicketOriginal(Model.TicketID);

                WriteLiteral("\r\n\t\t\t<td><span class=\"grey\">");
                Write(LangStrings.Repeat);
                WriteLiteral(":</span></td>\r\n\t\t\t<td style=\"position: relative\">\r\n\t\t\t\t<div>\r\n");
                if (repeat != null)
                {
                    WriteLiteral("\t\t\t\t\t\t<span>");
                    Write(TicketScheduler.GetFreqTypeString(repeat.FreqType));
                    WriteLiteral("</span>\r\n");
                }
                else
                {
                    WriteLiteral("\t\t\t\t\t\t<span>");
                    Write(LangStrings.TicketIsNotRepeating);
                    WriteLiteral("</span>\r\n");
                }
                WriteLiteral("\t\t\t\t\t<a class=\"editButton\"");
                BeginWriteAttribute("onclick", " onclick=\"", 19604, "\"", 19685, 3);
                WriteAttributeValue("", 19614, "document.location=\'", 19614, 19, true);
                WriteAttributeValue("", 19633, Url.Content("~/Ticket/Schedule/" + Model.TicketID), 19633, 51, false);
                WriteAttributeValue("", 19684, "\'", 19684, 1, true);
                EndWriteAttribute();
                WriteLiteral(" aria-label=\"Add/modify ticket schedule\"><img");
                BeginWriteAttribute("src", " src=\"", 19731, "\"", 19772, 1);
                WriteAttributeValue("", 19737, Url.ContentCDN("~/images/cog.svg"), 19737, 35, false);
                EndWriteAttribute();
                WriteLiteral(" /></a>\r\n\t\t\t\t</div>\r\n\t\t\t</td>\r\n\t\t</tr>\r\n\t\t<tr>");
                var tags = Model.Tags;
                var tagsString = tags.Any() ? tags.Select(x => x.Name + "|" + x.TagID).StringJoin(',') : "";

                WriteLiteral("\t\t\t<td class=\"grey\">");
                Write(LangStrings.Tags);
                WriteLiteral(":</td>\r\n\t\t\t<td class=\"grey\" colspan=\"2\">");
                WriteLiteral("\r\n\t\t\t\t<div style=\"position:static\">\r\n\t\t\t\t\t");
                Write(Html.TagBox("tbTags", tagsString, "AddTag(tagId, tagName);", "RemoveTag(tagId);", Url.Content("~/?tagId="), null, LangStrings.TypeTag, Url.Content("~/File/TagSearch"), false, "", ""));
                WriteLiteral("\r\n\t\t\t\t</div>\r\n\t\t\t</td>\r\n\t\t</tr>\r\n");
            }
            WriteLiteral("\t\r\n");
            if (!HdSettings.DisableAssets)
            {
                WriteLiteral("\t\t<tr>");
                var itemsForTicket = Assets.GetAssetsForTicket(Model.TicketID);
                string assetsString = itemsForTicket.Any() ? itemsForTicket.Select(x => x.ModelName + "|" + x.ItemID).StringJoin(',') : "";

                if (Model.IsCurrentUserTechInThisCategory || itemsForTicket.Any())
                {
                    WriteLiteral("\t\t\t<td class=\"grey\">");
                    Write(LangStrings.Assets);
                    WriteLiteral(":</td>\r\n\t\t\t<td class=\"grey\" colspan=\"2\">");
                    WriteLiteral("\r\n");
                    if (Model.IsCurrentUserTechInThisCategory)
                    {
                        WriteLiteral("\t\t\t\t\t<div style=\"position:static\">\r\n\t\t\t\t\t\t");
                        Write(Html.TagBox("tbAssets", assetsString, "AddAsset(tagId, tagName);", "RemoveAsset(tagId);", Url.Content("~/Assets/Edit/"), null, LangStrings.TypeAssetName, Url.Content("~/Assets/AutoComplete?userId=" + Model.UserID + "&companyId=" + submitter.CompanyId), true, "", ""));
                        WriteLiteral("\r\n\t\t\t\t\t</div>\r\n");
                    }
                    else
                    {
                        foreach (var asset in itemsForTicket)
                        {
                            WriteLiteral(" <span class=\"tag\">");
                            Write(asset.ModelName);
                            WriteLiteral("</span> ");
                        }
                    }
                    WriteLiteral("\t\t\t</td>\r\n");
                }
                WriteLiteral("\t\t</tr>");
            }
            WriteLiteral("\t</tbody>\r\n");
            WriteLiteral("\t<tbody id=\"TicketCustomFields\">\r\n\t\t");
            Write(await Html.PartialAsync("_TicketCustomFields", new TicketCustomFieldsModel()
            {
                TicketID = Model.TicketID,
                DisableEditing = Model.StatusID == TicketStatus.Closed && !User.IsTech(),
                CategoryID = Model.CategoryID
            }));
            WriteLiteral("\r\n\t</tbody>\r\n</table>\r\n\r\n");
            if (User.IsTech())
            {
                Write(await Html.PartialAsync("_UserToolTip"));
                Write(await Html.PartialAsync("_CompanyToolTip"));
            }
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
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<HelpDesk.Models.TicketDetailsModel> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
