#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Tickets__TicketGrid), @"mvc.1.0.view", @"/Views/Tickets/_TicketGrid.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.Http.Json;
    using System.Net.Quic;
    using System.Net.Security;
    using System.Net.WebSockets;
    using System.Runtime.Caching;
    using System.Text.Json;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore;
    using Microsoft.AspNetCore.Antiforgery;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.DataProtection;
    using Microsoft.AspNetCore.Authentication.Cookies;
    using Microsoft.AspNetCore.Cors;
    using Microsoft.AspNetCore.CookiePolicy;
    using Microsoft.Extensions.Hosting;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.Connections;
    using Microsoft.AspNetCore.HttpOverrides;
    using Microsoft.AspNetCore.Http.Features;
    using Microsoft.AspNetCore.Http.HttpResults;
    using Microsoft.AspNetCore.Http.Json;
    using Microsoft.AspNetCore.Http.Metadata;
    using Microsoft.AspNetCore.HttpsPolicy;
    using Microsoft.AspNetCore.Localization;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Abstractions;
    using Microsoft.AspNetCore.Mvc.ApiExplorer;
    using Microsoft.AspNetCore.Mvc.Infrastructure;
    using Microsoft.AspNetCore.Mvc.Controllers;
    using Microsoft.AspNetCore.Mvc.Core;
    using Microsoft.AspNetCore.Mvc.Filters;
    using Microsoft.AspNetCore.Mvc.Formatters;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Routing;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using Microsoft.AspNetCore.Mvc.Diagnostics;
    using Microsoft.AspNetCore.Razor;
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using Microsoft.AspNetCore.WebUtilities;
    using Microsoft.IO;
    using Microsoft.Extensions.Primitives;
    using Microsoft.AspNetCore.Razor.Runtime;
    using Microsoft.Extensions.Configuration;
    using Microsoft.AspNetCore.SignalR;
    using Nager.Date;
    using System.Net.Mail;
    using System.Collections.Concurrent;
    using System.Data.Common;
    using System.DirectoryServices;
    using Microsoft.AspNetCore.Connections;
    using HtmlAgilityPack;
    using System.Linq.Expressions;
    using Jitbit.Utils;
    using Microsoft.Data.SqlClient;
    using System.Net.NetworkInformation;
    using MimeKit;
    using MailKit;
    using MailKit.Net.Smtp;
    using System.Security.Principal;
    using Microsoft.AspNetCore.Session;
    using Riok.Mapperly.Abstractions;
    using HelpDesk;
    using HelpDesk.BusinessLayer;
    using HelpDesk.Models;
    using HelpDesk.Controllers;
    using HelpDesk.Resources;
    using Jitbit;
    using PhotoSauce.MagicScaler;
    using System.IO;
using System.Text.Json.Serialization;
using System.Linq;
    using System.Security.Cryptography;
    using System.IO.Compression;
    #line hidden
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Tickets/_TicketGrid.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Tickets__TicketGrid : HelpDesk.BusinessLayer.BaseViewPage<HelpDesk.Models.TicketGridModel>
    {
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n<div class=\"grey outerroundedbox\" id=\"noTicketsMessage\"");
            BeginWriteAttribute("style", " style=\"", 199, "\"", 251, 1);
            WriteAttributeValue("", 207, 
#line 2 "/Views/Tickets/_TicketGrid.cshtml"
                             Model.Tickets.Any() ? "display:none" : "", 207, 44, false);

            EndWriteAttribute();
            WriteLiteral(">\r\n\t");

#line 3 "/Views/Tickets/_TicketGrid.cshtml"
   Write(Html.Raw(LangStrings.NoIssuesLongTextWithLink.Replace("href=\"Tickets", "href=\"" + Url.Content("~/Tickets"))));

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
            WriteLiteral("\r\n</div>\r\n\r\n");
#nullable restore
#line 5 "/Views/Tickets/_TicketGrid.cshtml"
 if (Model.Tickets.Any())
{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t");
            WriteLiteral("<form");
            BeginWriteAttribute("action", " action=\"", 502, "\"", 547, 1);
#nullable restore
#line 6 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 511, Url.Content("~/Tickets/BulkAction"), 511, 36, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" method=\"post\" id=\"gridForm\" data-ajax=\"true\" , data-ajax-success=\"UncheckAll()\">\r\n\t");
            WriteLiteral("<div id=\"divTicketsGrid\">\r\n\t");
            WriteLiteral("<table cellpadding=\"7\" id=\"tblTickets\" style=\"width:100%\" class=\"horizseparated outerroundedbox\">\r\n");
#nullable restore
#line 8 "/Views/Tickets/_TicketGrid.cshtml"
 if (!Jitbit.Utils.WebHelpers.IsSmartphone(this.Context.Request))
 { // smartphone users see no headers, so we're skipping the thead

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t");
            WriteLiteral("<thead>\r\n\t\t\t");
            WriteLiteral("<tr style=\"white-space:nowrap;\">\r\n\t\t\t\t");
            WriteLiteral("<th style=\"width:100%\">");
#nullable restore
#line 12 "/Views/Tickets/_TicketGrid.cshtml"
                  Write(Html.Raw(Model.AllowSorting ? "<a href='javascript:;' onclick='SortByColNum(5)'>" + LangStrings.Subject + Model.GetSortArrow(5) + "</a>" : LangStrings.Subject));

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t\t");
            WriteLiteral("<th data-serverindex=\"2\" ");
#nullable restore
#line 13 "/Views/Tickets/_TicketGrid.cshtml"
                                   Write(Model.HiddenColumns.Contains("2") ? "style=display:none" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral(">");
#nullable restore
#line 13 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                                  Write(Html.Raw(Model.AllowSorting ? "<a href='javascript:;' onclick='SortByColNum(2)'>" + LangStrings.Priority + Model.GetSortArrow(2) + "</a>" : LangStrings.Priority));

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t\t");
            WriteLiteral("<th data-serverindex=\"6\" ");
#nullable restore
#line 14 "/Views/Tickets/_TicketGrid.cshtml"
                                   Write(Model.HiddenColumns.Contains("6") ? "style=display:none" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral(">");
#nullable restore
#line 14 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                                  Write(Html.Raw(Model.AllowSorting ? "<a href='javascript:;' onclick='SortByColNum(6)'>" + LangStrings.Status + Model.GetSortArrow(6) + "</a>" : LangStrings.Status));

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t\t");
            WriteLiteral("<th id=\"thTicketDate\" data-serverindex=\"4\" ");
#nullable restore
#line 15 "/Views/Tickets/_TicketGrid.cshtml"
                                                  Write(Model.HiddenColumns.Contains("4") ? "style=display:none" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral(">");
#nullable restore
#line 15 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                                  Write(Html.Raw(Model.AllowSorting ? "<a href='javascript:;' onclick='SortByColNum(4)'>" + LangStrings.Date + Model.GetSortArrow(4) + "</a>" : LangStrings.Date));

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t\t");
            WriteLiteral("<th data-serverindex=\"14\" ");
#nullable restore
#line 16 "/Views/Tickets/_TicketGrid.cshtml"
                                  Write(Model.HiddenColumns.Contains("14") ? "style=display:none" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral(">");
#nullable restore
#line 16 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                                   Write(Html.Raw(Model.AllowSorting ? "<a href='javascript:;' onclick='SortByColNum(14)'>" + LangStrings.Due + Model.GetSortArrow(14) + "</a>" : LangStrings.Due));

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t\t");
            WriteLiteral("<th data-serverindex=\"11\" ");
#nullable restore
#line 17 "/Views/Tickets/_TicketGrid.cshtml"
                                  Write(Model.HiddenColumns.Contains("11") ? "style=display:none" : "style='white-space:nowrap'");

#line default
#line hidden
#nullable disable
            WriteLiteral(" >");
#nullable restore
#line 17 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                                             Write(Html.Raw(Model.AllowSorting ? "<a href='javascript:;' onclick='SortByColNum(11)'>" + LangStrings.Tech + Model.GetSortArrow(11) + "</a>" : LangStrings.Tech));

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t\t");
            WriteLiteral("<th data-serverindex=\"17\" ");
#nullable restore
#line 18 "/Views/Tickets/_TicketGrid.cshtml"
                                  Write(Model.HiddenColumns.Contains("17") ? "style=display:none" : "style='white-space:nowrap'");

#line default
#line hidden
#nullable disable
            WriteLiteral(" >");
#nullable restore
#line 18 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                                             Write(Html.Raw(Model.AllowSorting ? "<a href='javascript:;' onclick='SortByColNum(17)'>" + LangStrings.Updated + Model.GetSortArrow(17) + "</a>" : LangStrings.Updated));

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\r\n");
#nullable restore
#line 20 "/Views/Tickets/_TicketGrid.cshtml"
 int custColCount = 31;
 foreach (var customField in Model.CustomFields.Where(c=>c.ShowInGrid))
 {
	custColCount++;

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t");
            WriteLiteral("<th data-serverindex=\"");
#nullable restore
#line 24 "/Views/Tickets/_TicketGrid.cshtml"
                              Write(custColCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" ");
#nullable restore
#line 24 "/Views/Tickets/_TicketGrid.cshtml"
                                                               Write(Model.HiddenColumns.Contains(custColCount.ToString()) ? "style=display:none" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral(" style=\"white-space:nowrap\">\r\n\t\t\t\t\t\t");
#nullable restore
#line 25 "/Views/Tickets/_TicketGrid.cshtml"
                   Write(Html.Raw(Model.AllowSorting ? "<a href='javascript:;' onclick='SortByColNum(" + custColCount + ")'>" + customField.FieldName + Model.GetSortArrow(custColCount) + "</a>" : customField.FieldName));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t\t");
            WriteLiteral("</th>\r\n");
#nullable restore
#line 27 "/Views/Tickets/_TicketGrid.cshtml"
 }

#line default
#line hidden
            WriteLiteral("\t\t\t");
            WriteLiteral("\r\n");
#nullable restore
#line 29 "/Views/Tickets/_TicketGrid.cshtml"
 if (Model.ShowLastComments)
 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t");
            WriteLiteral("<th></th>\r\n");
#nullable restore
#line 31 "/Views/Tickets/_TicketGrid.cshtml"
 }

#line default
#line hidden
            WriteLiteral("\r\n\t\t\t\t");
            WriteLiteral("<th class=\"zeroverticalpadding sorttable_nosort\"><input type=\"checkbox\" class=\"cbAll\" name=\"cbDelAll\" id=\"cbDelAll\" title=\"Check all\" /></th>\r\n\t\t\t");
            WriteLiteral("</tr>\r\n\t\t\t");
            WriteLiteral("</thead>\r\n");
#nullable restore
#line 34 "/Views/Tickets/_TicketGrid.cshtml"
 }

#line default
#line hidden
            WriteLiteral("\t\t");
            WriteLiteral("<tbody>\r\n\r\n");

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t");
#nullable restore
#line 40 "/Views/Tickets/_TicketGrid.cshtml"
  Write(await Html.PartialAsync("~/Views/Tickets/_TicketRow.cshtml", Model));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n");

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t");
            WriteLiteral("</tbody></table>\r\n\t");
            WriteLiteral("</div>\r\n\t\r\n");
            WriteLiteral("\t");
            WriteLiteral("<input type=\"hidden\" name=\"actionName\" id=\"actionName\" />\r\n\t\r\n");
            WriteLiteral("\t");
            WriteLiteral("<div id=\"bulk-actions-popup\" class=\"outerroundedbox grey arrow_box\">\r\n\t\t");
            WriteLiteral("<ul>\r\n");
#nullable restore
#line 73 "/Views/Tickets/_TicketGrid.cshtml"
 if ((HdSettings.RestrictIssueDeletion && UserUtils.IsCurrentUserAdmin()) || (UserUtils.IsCurrentUserTech() && !HdSettings.RestrictIssueDeletion))
 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t");
            WriteLiteral("<li><a href=\"javascript:;\" onclick=\"DeleteSeletedTickets();\"");
            BeginWriteAttribute("title", " title=\"", 3899, "\"", 3941, 1);
#nullable restore
#line 75 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 3907, LangStrings.DeleteSelectedTickets, 3907, 34, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 75 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                       Write(LangStrings.Delete);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n");
#nullable restore
#line 76 "/Views/Tickets/_TicketGrid.cshtml"
 if (ViewContext.RouteData.Values["action"].ToString() == "Search")
 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t");
            WriteLiteral("<li><a href=\"javascript:;\" onclick=\"UndeleteSeletedTickets();\" title=\"Restore selected ticket (if deleted)\">Undelete</a></li>\r\n");
#nullable restore
#line 78 "/Views/Tickets/_TicketGrid.cshtml"
 }

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t");
            WriteLiteral("<li><a href=\"javascript:;\" onclick=\"SpamSeletedTickets();\"");
            BeginWriteAttribute("title", " title=\"", 4287, "\"", 4353, 1);
#nullable restore
#line 79 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 4295, LangStrings.Deletes_the_ticket_and_disables_the_submitter, 4295, 58, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 79 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                                           Write(LangStrings.Spam);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n");
#nullable restore
#line 80 "/Views/Tickets/_TicketGrid.cshtml"
 }

#line default
#line hidden
#nullable disable
#nullable restore
#line 81 "/Views/Tickets/_TicketGrid.cshtml"
 if (UserUtils.IsCurrentUserTech())
 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t");
            WriteLiteral("<li id=\"bulkCloseLink\"><a href=\"javascript:;\" data-dialogId=\"divClose\"");
            BeginWriteAttribute("title", " title=\"", 4508, "\"", 4549, 1);
#nullable restore
#line 82 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 4516, LangStrings.CloseSelectedTickets, 4516, 33, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 82 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                         Write(LangStrings.Close);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n");
#nullable restore
#line 83 "/Views/Tickets/_TicketGrid.cshtml"
 }

#line default
#line hidden
#nullable disable
#nullable restore
#line 84 "/Views/Tickets/_TicketGrid.cshtml"
 if (UserUtils.IsCurrentUserAdmin())
 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t");
            WriteLiteral("<li><a href=\"javascript:;\" data-dialogId=\"divAssignTo\" onclick=\"LoadTechs();\"");
            BeginWriteAttribute("title", " title=\"", 4713, "\"", 4755, 1);
#nullable restore
#line 85 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 4721, LangStrings.AssignSelectedTickets, 4721, 34, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 85 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                                       Write(LangStrings.Assign);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n");
#nullable restore
#line 86 "/Views/Tickets/_TicketGrid.cshtml"
 }

#line default
#line hidden
#nullable disable
#nullable restore
#line 87 "/Views/Tickets/_TicketGrid.cshtml"
 if (User.IsTech())
 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t");
            WriteLiteral("<li><a href=\"javascript:;\" onclick=\"TakeoverSelected()\"");
            BeginWriteAttribute("title", " title=\"", 4882, "\"", 4911, 1);
#nullable restore
#line 88 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 4890, LangStrings.Takeover, 4890, 21, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 88 "/Views/Tickets/_TicketGrid.cshtml"
                                                                         Write(LangStrings.Takeover);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n");
#nullable restore
#line 89 "/Views/Tickets/_TicketGrid.cshtml"
 }

#line default
#line hidden
#nullable disable
#nullable restore
#line 90 "/Views/Tickets/_TicketGrid.cshtml"
 if (!HdSettings.RestrictPriority)
 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t");
            WriteLiteral("<li><a href=\"javascript:;\" data-dialogId=\"divPriority\"");
            BeginWriteAttribute("title", " title=\"", 5054, "\"", 5107, 1);
#nullable restore
#line 91 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 5062, LangStrings.ChangePriorityForSelectedTickets, 5062, 45, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 91 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                                                        Write(LangStrings.ChangePriority);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n");
#nullable restore
#line 92 "/Views/Tickets/_TicketGrid.cshtml"
 }

#line default
#line hidden
#nullable disable
#nullable restore
#line 93 "/Views/Tickets/_TicketGrid.cshtml"
 if (UserUtils.IsCurrentUserTech() || UserUtils.CurrentUserInfo.IsManager)
 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t");
            WriteLiteral("<li><a href=\"javascript:;\" data-dialogId=\"divCategory\" onclick=\"LoadCategories();\"");
            BeginWriteAttribute("title", " title=\"", 5324, "\"", 5377, 1);
#nullable restore
#line 94 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 5332, LangStrings.ChangeCategoryForSelectedTickets, 5332, 45, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 94 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                                                         Write(LangStrings.ChangeCategory);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n");
#nullable restore
#line 95 "/Views/Tickets/_TicketGrid.cshtml"
 }

#line default
#line hidden
#nullable disable
#nullable restore
#line 96 "/Views/Tickets/_TicketGrid.cshtml"
 if (UserUtils.IsCurrentUserTech())
 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t");
            WriteLiteral("<li><a href=\"javascript:;\" data-dialogId=\"divDueDate\" title=\"Change due date\">");
#nullable restore
#line 97 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                         Write(LangStrings.Due);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n\t\t\t\t");
            WriteLiteral("<li><a href=\"javascript:;\" data-dialogId=\"divTags\" title=\"Tag ticket(s)\">");
#nullable restore
#line 98 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                   Write(LangStrings.Tag);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n\t\t\t\t");
            WriteLiteral("<li style=\"display:none\" id=\"liCustomStatusMenuItem\"><a href=\"javascript:;\" data-dialogId=\"divCustomStatus\" title=\"Set custom status\">");
#nullable restore
#line 99 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                                                                          Write(LangStrings.CustomStatuses);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n\t\t\t\t");
            WriteLiteral("<li class=\"multiple\"><a href=\"javascript:;\" onclick=\"MergeSelected();\"");
            BeginWriteAttribute("title", " title=\"", 5931, "\"", 5972, 1);
#nullable restore
#line 100 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 5939, LangStrings.MergeSelectedTickets, 5939, 33, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 100 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                                          Write(LangStrings.Merge);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n\t\t\t\t");
            WriteLiteral("<li class=\"multiple\"><a href=\"javascript:;\" onclick=\"LinkSelected();\"");
            BeginWriteAttribute("title", " title=\"", 6076, "\"", 6116, 1);
#nullable restore
#line 101 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 6084, LangStrings.LinkSelectedTickets, 6084, 32, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 101 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                                        Write(LangStrings.Link);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n\t\t\t\t");
            WriteLiteral("<li class=\"multiple\"><a href=\"javascript:;\" data-dialogId=\"divReply\" title=\"Bulk-reply to tickets\">");
#nullable restore
#line 102 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                          Write(LangStrings.Reply);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n");
#nullable restore
#line 103 "/Views/Tickets/_TicketGrid.cshtml"
 }

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t");
            WriteLiteral("<li><a href=\"javascript:;\" onclick=\"PrintSeletedTickets();\"");
            BeginWriteAttribute("title", " title=\"", 6346, "\"", 6389, 1);
#nullable restore
#line 104 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 6354, LangStrings.Print_selected_tickets, 6354, 35, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 104 "/Views/Tickets/_TicketGrid.cshtml"
                                                                                    Write(LangStrings.Print);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></li>\r\n\t\t");
            WriteLiteral("</ul>\r\n\t\t");
            WriteLiteral("<div id=\"divAssignTo\">\r\n\t\t\t");
            WriteLiteral("<select id=\"selTechId\" name=\"selTechId\"></select>\r\n\t\t\t");
            WriteLiteral("<input type=\"submit\" onclick=\"OnChangeTech()\"");
            BeginWriteAttribute("value", " value=\"", 6557, "\"", 6584, 1);
#nullable restore
#line 109 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 6565, LangStrings.Assign, 6565, 19, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n\t\t\t");
            WriteLiteral("<button type=\"button\" class=\"graybutton\" onclick=\"HideAllBlocks()\">");
#nullable restore
#line 110 "/Views/Tickets/_TicketGrid.cshtml"
                                                             Write(HdService.LangCache.Cancel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button>\r\n\t\t");
            WriteLiteral("</div>\r\n\t\t");
            WriteLiteral("<div id=\"divDueDate\">\r\n\t\t\t");
            WriteLiteral("<input type=\"datetime-local\"");
            BeginWriteAttribute("title", " title=\"", 6764, "\"", 6788, 1);
#nullable restore
#line 113 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 6772, LangStrings.Due, 6772, 16, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" id=\"dueDate\" name=\"dueDate\"");
            BeginWriteAttribute("value", " value=\"", 6817, "\"", 6873, 1);
#nullable restore
#line 113 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 6825, HdService.CurrTime.ToString("yyyy-MM-dd HH:mm"), 6825, 48, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n\t\t\t");
            WriteLiteral("<input type=\"submit\" onclick=\"OnChangeDue()\"");
            BeginWriteAttribute("value", " value=\"", 6926, "\"", 6951, 1);
#nullable restore
#line 114 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 6934, LangStrings.Save, 6934, 17, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n\t\t\t");
            WriteLiteral("<button type=\"button\" class=\"graybutton\" onclick=\"HideAllBlocks()\">");
#nullable restore
#line 115 "/Views/Tickets/_TicketGrid.cshtml"
                                                             Write(HdService.LangCache.Cancel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button>\r\n\t\t");
            WriteLiteral("</div>\r\n\t\t");
            WriteLiteral("<div id=\"divTags\">\r\n\t\t\t");
#nullable restore
#line 117 "/Views/Tickets/_TicketGrid.cshtml"
       Write(HtmlHelpers.TagBox(Html, "Tags", "", "", "", null, null, LangStrings.TypeTag, Url.Content("~/File/TagSearch"), false, "", ""));

#line default
#line hidden
#nullable disable
            WriteLiteral("<br />\r\n\t\t\t");
            WriteLiteral("<input type=\"submit\" onclick=\"OnChangeTag(\'add\')\"");
            BeginWriteAttribute("value", " value=\"", 7258, "\"", 7303, 1);
#nullable restore
#line 118 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 7266, Jitbit.Utils.StringUtils.FirstLetterToUpper(LangStrings.Add), 7266, 37, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" title=\"Add these tag(s) to selected tickets\" />\r\n\t\t\t");
            WriteLiteral("<input type=\"submit\" onclick=\"OnChangeTag(\'remove\')\"");
            BeginWriteAttribute("value", " value=\"", 7409, "\"", 7436, 1);
#nullable restore
#line 119 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 7417, LangStrings.Delete, 7417, 19, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" title=\"Remove these tag(s) from selected tickets\" />\r\n\t\t\t");
            WriteLiteral("<button type=\"button\" class=\"graybutton\" onclick=\"HideAllBlocks()\">");
#nullable restore
#line 120 "/Views/Tickets/_TicketGrid.cshtml"
                                                             Write(HdService.LangCache.Cancel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button>\r\n\t\t");
            WriteLiteral("</div>\r\n\t\t");
            WriteLiteral("<div id=\"divClose\">\r\n\t\t\t");
            WriteLiteral("<input type=\"text\" id=\"comment\" name=\"comment\"");
            BeginWriteAttribute("placeholder", " placeholder=\"", 7682, "\"", 7738, 4);
#nullable restore
#line 123 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 7696, LangStrings.Reply, 7696, 18, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 7714, "(", 7715, 2, true);
#nullable restore
#line 123 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 7716, LangStrings.Optional, 7716, 21, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 7737, ")", 7737, 1, true);
            EndWriteAttribute();
            WriteLiteral(" title=\"Optionally post a reply to the tickets\" />\r\n\t\t\t");
            WriteLiteral("<input type=\"submit\" onclick=\"OnClose()\"");
            BeginWriteAttribute("value", " value=\"", 7834, "\"", 7860, 1);
#nullable restore
#line 124 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 7842, LangStrings.Close, 7842, 18, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n\t\t\t");
            WriteLiteral("<button type=\"button\" class=\"graybutton\" onclick=\"HideAllBlocks()\">");
#nullable restore
#line 125 "/Views/Tickets/_TicketGrid.cshtml"
                                                             Write(HdService.LangCache.Cancel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button>\r\n");
#nullable restore
#line 126 "/Views/Tickets/_TicketGrid.cshtml"
 if (User.IsTech() && !HdSettings.DisableCloseNotification)
 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t");
            WriteLiteral("<div style=\"margin-top:5px\"><label><input type=\"checkbox\" name=\"closeSilently\" value=\"1\" /> Close silently (no email notification)</label></div>\r\n");
#nullable restore
#line 128 "/Views/Tickets/_TicketGrid.cshtml"
 }

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t");
            WriteLiteral("</div>\r\n\t\t");
            WriteLiteral("<div id=\"divReply\">\r\n\t\t\t");
            WriteLiteral("<input type=\"text\" id=\"reply\" name=\"reply\"");
            BeginWriteAttribute("placeholder", " placeholder=\"", 8278, "\"", 8310, 1);
#nullable restore
#line 131 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 8292, LangStrings.Reply, 8292, 18, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" title=\"Post a reply to the tickets\" />\r\n\t\t\t");
            WriteLiteral("<input type=\"submit\" onclick=\"OnReply()\"");
            BeginWriteAttribute("value", " value=\"", 8395, "\"", 8421, 1);
#nullable restore
#line 132 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 8403, LangStrings.Reply, 8403, 18, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n\t\t\t");
            WriteLiteral("<button type=\"button\" class=\"graybutton\" onclick=\"HideAllBlocks()\">");
#nullable restore
#line 133 "/Views/Tickets/_TicketGrid.cshtml"
                                                             Write(HdService.LangCache.Cancel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button>\r\n\t\t");
            WriteLiteral("</div>\r\n\t\t");
            WriteLiteral("<div id=\"divPriority\">\r\n\t\t\t");
            WriteLiteral("<select id=\"ddlPriority\" name=\"ddlPriority\">\r\n");
#nullable restore
#line 136 "/Views/Tickets/_TicketGrid.cshtml"
 foreach (var item in TicketPriority.GetPriorities(CurrentInstanceID, false))
 {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t");
            WriteLiteral("<option");
            BeginWriteAttribute("value", " value=\"", 8712, "\"", 8733, 1);
#nullable restore
#line 138 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 8720, item.PriorityID, 8720, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" ");
#nullable restore
#line 138 "/Views/Tickets/_TicketGrid.cshtml"
                       Write(item.PriorityID == 0 ? "selected=selected" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral(">");
#nullable restore
#line 138 "/Views/Tickets/_TicketGrid.cshtml"
                                                                            Write(item.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</option>\r\n");
#nullable restore
#line 139 "/Views/Tickets/_TicketGrid.cshtml"
 }

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t");
            WriteLiteral("</select>\r\n\t\t\t");
            WriteLiteral("<input type=\"submit\" onclick=\"OnChangePriority()\"");
            BeginWriteAttribute("value", " value=\"", 8874, "\"", 8909, 1);
#nullable restore
#line 140 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 8882, LangStrings.ChangePriority, 8882, 27, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n\t\t\t");
            WriteLiteral("<button type=\"button\" class=\"graybutton\" onclick=\"HideAllBlocks()\">");
#nullable restore
#line 141 "/Views/Tickets/_TicketGrid.cshtml"
                                                             Write(HdService.LangCache.Cancel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button>\r\n\t\t");
            WriteLiteral("</div>\r\n\t\t");
            WriteLiteral("<div id=\"divCategory\">\r\n\t\t\t");
            WriteLiteral("<select id=\"selCategory\" name=\"selCategory\"></select>\r\n\t\t\t");
            WriteLiteral("<input type=\"submit\" onclick=\"OnChangeCategory()\"");
            BeginWriteAttribute("value", " value=\"", 9169, "\"", 9204, 1);
#nullable restore
#line 144 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 9177, LangStrings.ChangeCategory, 9177, 27, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n\t\t\t");
            WriteLiteral("<button type=\"button\" class=\"graybutton\" onclick=\"HideAllBlocks()\">");
#nullable restore
#line 145 "/Views/Tickets/_TicketGrid.cshtml"
                                                             Write(HdService.LangCache.Cancel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button>\r\n\t\t");
            WriteLiteral("</div>\r\n\t\t");
            WriteLiteral("<div id=\"divCustomStatus\">\r\n\t\t\t");
            WriteLiteral("<select id=\"selCustomStatusId\" name=\"selCustomStatusId\"></select> ");
            WriteLiteral("\r\n\t\t\t");
            WriteLiteral("<input type=\"submit\" onclick=\"OnChangeCustomStatus()\"");
            BeginWriteAttribute("value", " value=\"", 9503, "\"", 9528, 1);
#nullable restore
#line 148 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 9511, LangStrings.Save, 9511, 17, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n\t\t\t");
            WriteLiteral("<button type=\"button\" class=\"graybutton\" onclick=\"HideAllBlocks()\">");
#nullable restore
#line 149 "/Views/Tickets/_TicketGrid.cshtml"
                                                             Write(HdService.LangCache.Cancel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button>\r\n\t\t");
            WriteLiteral("</div>\r\n\t");
            WriteLiteral("</div>\r\n\t");
            WriteLiteral("</form>\r\n");
#nullable restore
#line 151 "/Views/Tickets/_TicketGrid.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\r\n\t");
            WriteLiteral("<script>\r\n\tvar GridApp = {\r\n\t\tmultiInstanceApp: ");
#nullable restore
#line 154 "/Views/Tickets/_TicketGrid.cshtml"
                   Write(StringUtils.ToStrLower(Instance.IsMultiInstanceApp));

#line default
#line hidden
#nullable disable
            WriteLiteral(",\r\n\t\tisAdmin: ");
#nullable restore
#line 155 "/Views/Tickets/_TicketGrid.cshtml"
            Write(StringUtils.ToStrLower(User.IsAdmin()));

#line default
#line hidden
#nullable disable
            WriteLiteral(",\r\n\t\tisTech: ");
#nullable restore
#line 156 "/Views/Tickets/_TicketGrid.cshtml"
           Write(StringUtils.ToStrLower(User.IsTech()));

#line default
#line hidden
#nullable disable
            WriteLiteral(",\r\n\t\trestrictClosing: ");
#nullable restore
#line 157 "/Views/Tickets/_TicketGrid.cshtml"
                    Write(StringUtils.ToStrLower(HdSettings.RestrictIssueClosing));

#line default
#line hidden
#nullable disable
            WriteLiteral(",\r\n\t\tallowedCategories: [");
#nullable restore
#line 158 "/Views/Tickets/_TicketGrid.cshtml"
                      Write(User.IsAdmin() ? "" : TicketCategories.GetAllowedCategoriesStringForCurrentTech());

#line default
#line hidden
#nullable disable
            WriteLiteral("], ");
            WriteLiteral("\r\n\t\tcurrentUsername: \"");
#nullable restore
#line 161 "/Views/Tickets/_TicketGrid.cshtml"
                     Write(UserUtils.CurrentUserName);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n\t}\r\n\t");
            WriteLiteral("</script>\r\n\r\n<script");
            BeginWriteAttribute("src", " src=\"", 10229, "\"", 10284, 1);
#nullable restore
#line 164 "/Views/Tickets/_TicketGrid.cshtml"
WriteAttributeValue("", 10235, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/Views/Tickets/_TicketGrid.js", true), 10235, 49, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" defer></script>\r\n");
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<HelpDesk.Models.TicketGridModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
