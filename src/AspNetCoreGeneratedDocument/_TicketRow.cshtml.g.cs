#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Tickets__TicketRow), @"mvc.1.0.view", @"/Views/Tickets/_TicketRow.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    using System;
    using HelpDesk.BusinessLayer;
    using Jitbit.Utils;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Tickets/_TicketRow.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Tickets__TicketRow : HelpDesk.BusinessLayer.BaseViewPage<HelpDesk.Models.TicketGridModel>
    {
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
WriteLiteral("\r\n");
#nullable restore
#line (3,21)-(3,41) 1 "Views/Tickets/_TicketRow.cshtml"
                 var currTime = HdService.CurrTime;

#line default
#line hidden
#nullable disable
#nullable restore
#line (4,23)-(4,56) 1 "Views/Tickets/_TicketRow.cshtml"
                 var isTech = UserUtils.IsCurrentUserTech();

#line default
#line hidden
#nullable disable
#nullable restore
#line (5,19)-(5,48) 1 "Views/Tickets/_TicketRow.cshtml"
                 var timezoneId = HdSettings.TimezoneID;

#line default
#line hidden
#nullable disable
#nullable restore
#line (6,19)-(6,43) 1 "Views/Tickets/_TicketRow.cshtml"
                 var instanceId = CurrentInstanceID;

#line default
#line hidden
#nullable disable
#nullable restore
#line (7,20)-(7,58) 1 "Views/Tickets/_TicketRow.cshtml"
                 var isDarkTheme = User.GetUserInfo().DarkMode;

#line default
#line hidden
#nullable disable
#nullable restore
#line (8,22)-(8,59) 1 "Views/Tickets/_TicketRow.cshtml"
                 var isSmartphone = Context.Request.IsSmartphone();

#line default
#line hidden
#nullable disable

#nullable restore
#line (10,3)-(107,5) 1 "Views/Tickets/_TicketRow.cshtml"
     foreach (dynamic ticket in Model.Tickets)
    {
        int statusId = ticket.StatusID;
        DateTime? dueDate = ticket.DueDate;
        DateTime issueDate = ticket.IssueDate;
        bool isLive = HelpdeskSignalrHub.IsCurrentlyInChat(ticket.IssueID);
        var isOverdue = dueDate < currTime && statusId != 3;

#line default
#line hidden
#nullable disable
WriteLiteral("\t<tr");
BeginWriteAttribute("class", " class=\"", 747, "\"", 936, 3);
WriteAttributeValue("", 755, "ticketRow", 755, 9, true);
WriteAttributeValue(" ", 764, 
#nullable restore
#line (14,85)-(14,162) 1 "Views/Tickets/_TicketRow.cshtml"
ticket.IsSubTicket == true ? "subticket" : ""

#line default
#line hidden
#nullable disable
, 765, 43, false);
WriteAttributeValue(" ", 808, 
#nullable restore
#line (14,163)-(14,291) 1 "Views/Tickets/_TicketRow.cshtml"
                     isOverdue ? "overdue" : (dueDate < currTime.AddHours(2) && statusId != 3 ? "almostoverdue" : "")

#line default
#line hidden
#nullable disable
, 809, 127, false);
EndWriteAttribute();
BeginWriteAttribute("id", " id=\"", 937, "\"", 963, 2);
WriteAttributeValue("", 942, "ticketRow", 942, 9, true);
#nullable restore
#line (14,293)-(14,304) 1 "Views/Tickets/_TicketRow.cshtml"
WriteAttributeValue("", 951, ticket.IssueID, 951, 12, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(" data-categoryId=\"");
#nullable restore
#line (14,319)-(14,343) 1 "Views/Tickets/_TicketRow.cshtml"
            Write(ticket.CategoryID);

#line default
#line hidden
#nullable disable
WriteLiteral("\" data-islivechat=\"");
#nullable restore
#line (14,358)-(14,364) 1 "Views/Tickets/_TicketRow.cshtml"
                Write(isLive);

#line default
#line hidden
#nullable disable
WriteLiteral("\" data-ticketid=\"");
#nullable restore
#line (14,373)-(14,389) 1 "Views/Tickets/_TicketRow.cshtml"
            Write(ticket.IssueID);

#line default
#line hidden
#nullable disable
WriteLiteral("\">\r\n\t\t<td");
BeginWriteAttribute("sorttable_customkey", " sorttable_customkey=\"", 1063, "\"", 1095, 1);
#nullable restore
#line (15,20)-(15,32) 1 "Views/Tickets/_TicketRow.cshtml"
WriteAttributeValue("", 1085, ticket.Subject, 1085, 10, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(">\r\n\t\t\t<div class=\"ticketrowMeta\">\r\n");
#nullable restore
#line (17,6)-(21,7) 1 "Views/Tickets/_TicketRow.cshtml"
				if (isTech)
				{
					WriteLiteral("\t\t\t\t\t<span class=\"techsViewing fa fa-eye\" style=\"display:none;\"></span> ");
					WriteLiteral("\t\t\t\t\t<span class=\"badge live-badge\" ");
					Write(Html.Raw(isLive ? "" : "style='display:none'"));
					WriteLiteral("><i class=\"fa fa-circle\"></i> live</span>\r\n");
				}

#line default
#line hidden
#nullable disable

WriteLiteral("\r\n\t\t\t\t<span class=\"badge new-badge\"\t\t");
#nullable restore
#line (24,38)-(24,54) 1 "Views/Tickets/_TicketRow.cshtml"
Write(Html.Raw(statusId != 1 ? "style='display:none'" : ""));

#line default
#line hidden
#nullable disable
WriteLiteral(">");
#nullable restore
#line (24,79)-(24,89) 1 "Views/Tickets/_TicketRow.cshtml"
   Write(HdService.LangCache.New);

#line default
#line hidden
#nullable disable
WriteLiteral("</span>\t\t\t\t\t\r\n\t\t\t\t<span class=\"badge cust-badge\"\t\t");
#nullable restore
#line (25,40)-(26,72) 1 "Views/Tickets/_TicketRow.cshtml"
Write(Html.Raw(statusId != 3 && ticket.UpdatedByUser ? "" : "style='display:none'"));

#line default
#line hidden
#nullable disable
WriteLiteral(">");
#nullable restore
#line (26,79)-(26,103) 1 "Views/Tickets/_TicketRow.cshtml"
Write(HdService.LangCache.UpdByCust);

#line default
#line hidden
#nullable disable
WriteLiteral(" ");
#nullable restore
#line (26,105)-(26,118) 1 "Views/Tickets/_TicketRow.cshtml"
Write(Html.Raw(isTech ? "<a href='#/'>x</a>" : ""));

#line default
#line hidden
#nullable disable
WriteLiteral("</span>\r\n\t\t\t\t<span class=\"badge tech-badge\"\t\t");
#nullable restore
#line (27,39)-(28,69) 1 "Views/Tickets/_TicketRow.cshtml"
Write(Html.Raw(statusId != 3 && ticket.UpdatedByPerformer ? "" : "style='display:none'"));

#line default
#line hidden
#nullable disable
WriteLiteral(">");
#nullable restore
#line (28,76)-(28,99) 1 "Views/Tickets/_TicketRow.cshtml"
Write(HdService.LangCache.UpdByTech);

#line default
#line hidden
#nullable disable
WriteLiteral("</span>\r\n\t\t\t\t<span class=\"badge fortech-badge\"\t");
#nullable restore
#line (29,40)-(30,70) 1 "Views/Tickets/_TicketRow.cshtml"
Write(Html.Raw(statusId != 3 && ticket.UpdatedForTechView && User.IsTech() ? "" : "style='display:none'"));

#line default
#line hidden
#nullable disable
WriteLiteral(">");
#nullable restore
#line (30,77)-(30,101) 1 "Views/Tickets/_TicketRow.cshtml"
Write(HdService.LangCache.UpdForTech);

#line default
#line hidden
#nullable disable
WriteLiteral(" ");
#nullable restore
#line (30,103)-(30,116) 1 "Views/Tickets/_TicketRow.cshtml"
Write(Html.Raw(isTech ? "<a href='#/'>x</a>" : ""));

#line default
#line hidden
#nullable disable
WriteLiteral("</span>\r\n\t\t\t\t<span class=\"badge closed-badge\"\t");
#nullable restore
#line (31,38)-(31,82) 1 "Views/Tickets/_TicketRow.cshtml"
Write(Html.Raw(statusId != 3 ? "style='display:none'" : ""));

#line default
#line hidden
#nullable disable
WriteLiteral(">");
#nullable restore
#line (31,87)-(31,111) 1 "Views/Tickets/_TicketRow.cshtml"
Write(HdService.LangCache.StatusClosed);

#line default
#line hidden
#nullable disable
WriteLiteral("</span>\r\n\r\n\t\t\t\t<div class=\"grey2\">#");
#nullable restore
#line (33,26)-(33,42) 1 "Views/Tickets/_TicketRow.cshtml"
                          Write(ticket.IssueID);

#line default
#line hidden
#nullable disable
WriteLiteral("</div>\r\n\t\t\t</div> \r\n");
#nullable restore
#line (35,5)-(38,59) 1 "Views/Tickets/_TicketRow.cshtml"
			if (ticket.HasChildren == true)
			{
				WriteLiteral("\t\t\t\t<a class=\"grey fa fa-plus-square-o\" style=\"text-decoration:none\" href=\"#/\"");
				BeginWriteAttribute("onclick", " onclick=\"", 2414, "\"", 2456, 3);
				WriteAttributeValue("", 2424, "ShowSubtickets(this,", 2424, 20, true);
				WriteAttributeValue(" ", 2444, ticket.IssueID, 2445, 10, false);
				WriteAttributeValue("", 2455, ")", 2455, 1, true);
				EndWriteAttribute();
				WriteLiteral(" title=\"Has subtickets\"></a>\r\n");
			}

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t\t<a class=\"ticketLink\"");
BeginWriteAttribute("href", " href=\"", 2517, "\"", 2561, 1);
#nullable restore
#line (39,36)-(39,104) 1 "Views/Tickets/_TicketRow.cshtml"
WriteAttributeValue("", 2524, Url.Content("~/Ticket/" + ticket.IssueID), 2524, 37, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(">");
#nullable restore
#line (39,112)-(39,126) 1 "Views/Tickets/_TicketRow.cshtml"
  Write(ticket.Subject);

#line default
#line hidden
#nullable disable
WriteLiteral("</a>\r\n\t\t\t<div class=\"grey2\">\r\n\t\t\t\t<a class=\"grey2 uPopup\" data-userid=\"");
#nullable restore
#line (41,63)-(41,79) 1 "Views/Tickets/_TicketRow.cshtml"
                                                  Write(ticket.UserID);

#line default
#line hidden
#nullable disable
WriteLiteral("\" data-username=\"");
#nullable restore
#line (41,95)-(41,113) 1 "Views/Tickets/_TicketRow.cshtml"
                                                                 Write(ticket.UserName);

#line default
#line hidden
#nullable disable
WriteLiteral("\"");
BeginWriteAttribute("href", " href=\"", 2682, "\"", 2728, 1);
#nullable restore
#line (41,134)-(41,194) 1 "Views/Tickets/_TicketRow.cshtml"
WriteAttributeValue("", 2689, Url.Content("~/User/View/" + ticket.UserID), 2689, 39, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral("><i class=\"fa fa-user\"></i> ");
#nullable restore
#line (41,216)-(41,271) 1 "Views/Tickets/_TicketRow.cshtml"
                                 Write(UserUtils.GetUserFullName(ticket.UserName, ticket.FirstName, ticket.LastName));

#line default
#line hidden
#nullable disable
WriteLiteral("</a>\r\n");
#nullable restore
#line (42,5)-(45,36) 1 "Views/Tickets/_TicketRow.cshtml"
				if (ticket.CompanyID != null && isTech)
				{
					WriteLiteral("\t\t\t\t\t<a class='grey2 cPopup' data-userid=\"");
					Write(ticket.CompanyID);
					WriteLiteral("\" data-username=\"");
					Write(ticket.CompanyName);
					WriteLiteral("\"");
					BeginWriteAttribute("href", " href=\"", 2960, "\"", 3012, 1);
					WriteAttributeValue("", 2967, Url.Content("~/User/Company/" + ticket.CompanyID), 2967, 45, false);
					EndWriteAttribute();
					WriteLiteral(">");
					Write(ticket.CompanyName);
					WriteLiteral("</a>\r\n");
				}
#line default
#line hidden
#nullable disable

WriteLiteral("\t\t\t\t\t&nbsp; <i class=\"fa fa-folder-open\"></i> <span class=\"categoryName\">");
#nullable restore
#line (46,84)-(46,103) 1 "Views/Tickets/_TicketRow.cshtml"
                                                             Write(ticket.Category);

#line default
#line hidden
#nullable disable
WriteLiteral("</span>\r\n\t\t\t</div>\r\n\t\t</td>\r\n");
#nullable restore
#line (49,3)-(51,8) 1 "Views/Tickets/_TicketRow.cshtml"
		if (!isSmartphone)
		{
		WriteLiteral("\t\t<td ");
		Write(Model.HiddenColumns.Contains("2") ? "style=display:none" : "");
		WriteLiteral(" class=\"grey priorityTd\"><span");
		BeginWriteAttribute("class", " class=\"", 3278, "\"", 3307, 2);
		WriteAttributeValue("", 3286, "priority", 3286, 8, true);
		WriteAttributeValue("", 3294, ticket.Priority, 3294, 13, false);
		EndWriteAttribute();
		WriteLiteral(">");
		Write(HdService.GetPriorityDescription((int)ticket.Priority));
		WriteLiteral("</span></td>\r\n\t\t<td ");
		Write(Model.HiddenColumns.Contains("6") ? "style=display:none" : "");
		WriteLiteral(" class=\"grey statusName\"><span ");
		Write(VariousUtils.GetCssStyleByStatus(statusId, ticket.StatusColor));
		WriteLiteral(">");
		Write(ticket.Status);
		WriteLiteral("</span></td>\r\n\t\t<td ");
		Write(Model.HiddenColumns.Contains("4") ? "style=display:none" : "");
		WriteLiteral(" class=\"grey date\" sorttable_customkey=\"");
		Write(issueDate.ToString("yyyyMMddHHmmss"));
		WriteLiteral("\" title=\"");
		Write(issueDate.ToU(timezoneId).ToString("d"));
		WriteLiteral(" ");
		Write(issueDate.ToU(timezoneId).ToString("t"));
		WriteLiteral("\" data-ago-date=\"");
		Write(issueDate.ToUtc(timezoneId).ToString("s"));
		WriteLiteral("\">");
		Write(HdService.ToAgoString(issueDate, "g", 30, false, true));
		WriteLiteral("</td>\r\n\t\t<td ");
		Write(Model.HiddenColumns.Contains("14") ? "style=display:none" : "");
		WriteLiteral(" class=\"grey duedate\" style=\"white-space:nowrap\" ");
		Write(Html.Raw(isOverdue ? "title='overdue'" : (dueDate < currTime.AddHours(2) && statusId != 3 ? "title='about to overdue'" : "")));
		WriteLiteral(" sorttable_customkey=\"");
		Write(dueDate.HasValue ? dueDate.Value.ToU(timezoneId).ToString("yyyyMMddHHmmss") : "");
		WriteLiteral("\">");
		Write(Html.Raw(dueDate.HasValue ? dueDate.Value.ToU(timezoneId).ToString("d") + "<br>" + dueDate.Value.ToU(timezoneId).ToString("t") : ""));
		WriteLiteral("</td>\r\n\t\t<td ");
		Write(Model.HiddenColumns.Contains("11") ? "style=display:none" : "");
		WriteLiteral(" class=\"grey techTd\">\r\n\t\t\t<a class=\"uPopup\" data-userid=\"");
		Write(ticket.AssignedToUserID);
		WriteLiteral("\" data-username=\"");
		Write(ticket.Technician);
		WriteLiteral("\"");
		BeginWriteAttribute("href", " href=\"", 4594, "\"", 4650, 1);
		WriteAttributeValue("", 4601, Url.Content("~/User/View/" + ticket.AssignedToUserID), 4601, 49, false);
		EndWriteAttribute();
		WriteLiteral(">\r\n\t\t\t\t");
		Write(UserUtils.GetUserFullName(ticket.Technician, ticket.TechFirstName, ticket.TechLastName));
		WriteLiteral("\r\n\t\t\t</a>\r\n\t\t</td>\r\n\t\t<td ");
		Write(Model.HiddenColumns.Contains("17") ? "style=display:none" : "");
		WriteLiteral(" class=\"grey lastUpdatedTd\" title=\"");
		Write(((DateTime)ticket.LastUpdated).ToU(timezoneId));
		WriteLiteral(" ");
		Write(ticket.LastUpdatedUsername);
		WriteLiteral("\" sorttable_customkey=\"");
		Write(((DateTime)ticket.LastUpdated).ToString("yyyyMMddHHmmss"));
		WriteLiteral("\">\r\n\t\t\t<span data-ago-date=\"");
		Write(((DateTime)ticket.LastUpdated).ToUtc(timezoneId).ToString("s"));
		WriteLiteral("\">");
		Write(HdService.ToAgoString((DateTime)ticket.LastUpdated, "g", 30, false, true));
		WriteLiteral("</span>\r\n");
#line default
#line hidden
#nullable disable
#nullable restore
#line (67,5)-(70,91) 1 "Views/Tickets/_TicketRow.cshtml"
			if (ticket.LastUpdatedUsername != null)
			{
				WriteLiteral("\t\t\t\t<div class=\"grey2\" title=\"latest reply was by\">(");
				Write(UserUtils.RemoveDomainFromUsername(ticket.LastUpdatedUsername));
				WriteLiteral(")</div>\r\n");
			}

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t</td>\r\n");
#nullable restore
#line (72,3)-(77,6) 1 "Views/Tickets/_TicketRow.cshtml"
		int i = 31; //31 static columns, so values of this columns should be 32..inf
		foreach (var cf in Model.CustomFields)
		{
			if (cf.ShowInGrid)
			{
				i++;
				HelpDesk.BusinessLayer.TicketCustomField value = HelpDesk.Models.TicketGridModel.GetTicketCustomField(ticket, cf);
				WriteLiteral("\t\t\t\t<td");
				BeginWriteAttribute("style", " style=\"", 5589, "\"", 5719, 2);
				WriteAttributeValue("", 5597, Model.HiddenColumns.Contains(i.ToString()) ? "display:none;" : "", 5597, 73, false);
				WriteAttributeValue(" ", 5670, Model.GetCssForCustomFieldValue(ticket, cf, isDarkTheme), 5671, 48, false);
				EndWriteAttribute();
				BeginWriteAttribute("title", " title=\"", 5720, "\"", 5737, 1);
				WriteAttributeValue("", 5728, value.Value, 5728, 9, false);
				EndWriteAttribute();
				WriteLiteral(" class=\"grey cf\">");
				Write(value.GetHtmlValue(22));
				WriteLiteral("</td>\r\n");
			}
		}

#line default
#line hidden
#nullable disable

#nullable restore
#line (81,4)-(83,5) 1 "Views/Tickets/_TicketRow.cshtml"
		if (Model.ShowLastComments)
		{
			WriteLiteral("\t\t\t<td class=\"grey\" style=\"white-space:nowrap\">");
			Write(Html.Raw(ticket.LastComments));
			WriteLiteral("</td>\r\n");
		}

#line default
#line hidden
#nullable disable
WriteLiteral("\t\t<td class=\"cbcell\"><label style=\"padding:20px 0;cursor:pointer;\"><input type=\"checkbox\" class=\"cb\" data-ticketid=\"");
#nullable restore
#line (85,110)-(85,125) 1 "Views/Tickets/_TicketRow.cshtml"
            Write(ticket.IssueID);

#line default
#line hidden
#nullable disable
WriteLiteral("\"");
BeginWriteAttribute("name", " name=\"", 6056, "\"", 6080, 2);
WriteAttributeValue("", 6063, "cbDel", 6063, 5, true);
#nullable restore
#line (85,131)-(85,146) 1 "Views/Tickets/_TicketRow.cshtml"
WriteAttributeValue("", 6068, ticket.IssueID, 6068, 12, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(" value=\"1\" title=\"Hint: try \'Shift+Click\' to select ranges!\" /></label></td>\r\n");
#nullable restore
#line (86,5)-(86,7) 1 "Views/Tickets/_TicketRow.cshtml"
		}

#line default
#line hidden
#nullable disable
WriteLiteral("\t</tr>\r\n");
#nullable restore
#line (88,6)-(107,5) 1 "Views/Tickets/_TicketRow.cshtml"
}

#line default
#line hidden
#nullable disable

        }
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
