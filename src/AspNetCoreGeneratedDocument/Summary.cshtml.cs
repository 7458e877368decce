/*
 * Renders the summary report page for SummaryReportModel. It shows a filter form that submits by
 * GET back to the Summary action of Reporting. Once a search has run and the model state is valid,
 * it adds totals, a tag list, a sortable ticket table and pie charts. Output is written top to
 * bottom, so the ids emitted in the form (catSelect, statusId, priorityId, origin, tagString,
 * selTechId, btnSearch) are what the later client scripts look up: chart and tag clicks write a
 * value into one of these fields and click btnSearch to rerun the report. The technician list is
 * not rendered on the server but loaded by FillTechUsers through AJAX the first time it is needed.
 */
#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Reporting_Summary), @"mvc.1.0.view", @"/Views/Reporting/Summary.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using System.Text.Encodings.Web;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using HelpDesk;
    using HelpDesk.BusinessLayer;
    using HelpDesk.Models;
    using Jitbit.Utils;

    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Reporting/Summary.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Reporting_Summary : HelpDesk.BusinessLayer.BaseViewPage<HelpDesk.Models.SummaryReportModel>
    {
        #line hidden
        /// <summary>
        /// Writes the page in source order: ViewBag settings, then the Head and TabMenu2 sections,
        /// then the filter form, then the results and scripts. Sections are only registered here
        /// through DefineSection and run when the layout renders them, while everything else goes
        /// straight to the output in the order shown.
        /// </summary>
        public override async System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 2 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
  
	// These ViewBag values are set before any output. The body runs before its layout, so a layout
	// reading ViewBag for the title, the active menu entry or the help-file key already sees them.
	ViewBag.Title = "Summary report";
	ViewBag.ActiveMenu = MenuElements.Reports;
	ViewBag.HelpFile = "reportsummary";

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 10 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
 
	// The sortAsc and sortDesc rules add an icon after a sorted column header. Those class names
	// are the ones passed to tablesorter as cssAsc and cssDesc near the end, so renaming either
	// side removes the indicator. Chart boxes are fixed at 450 by 280 pixels and floated left so
	// the six charts and the summary boxes tile in rows; box-sizing keeps the padding inside that
	// size.
	DefineSection("Head", async () =>
	{

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n\t<style>\r\n\t\t.sortAsc::after { content: \" \\f107\"; font-family: FontAwesome;}\r\n\t\t.sortDesc::after { content: \" \\f106\"; font-family: FontAwesome;}\r\n\t\tdiv.outerroundedbox.chart{width:450px;height:280px;float:left;margin-right:20px;margin-bottom:20px;padding:10px;box-sizing:border-box;}\r\n\t\t.report-input button.ui-multiselect {width:100% !important}\r\n\t</style>\r\n");
#nullable restore
#line 18 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
		return;
	});

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 20 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
 
	// Breadcrumb for the TabMenu2 section: a link back to Reporting/Index, then the localized
	// Summary label as plain text.
	DefineSection("TabMenu2", async () =>
	{

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n<a");
            BeginWriteAttribute("href", " href=\"", 707, "\"", 747, 1);
#nullable restore
#line 22 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 714, Url.Action("Index", "Reporting"), 714, 33, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 22 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
Write(HelpDesk.Resources.LangStrings.Reports);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\r\n\t&raquo;\r\n\t<span>");
#nullable restore
#line 24 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
Write(HelpDesk.Resources.LangStrings.Summary);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n");
#nullable restore
#line 25 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
		return;
	});

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\r\n");
#nullable restore
#line 26 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
  
// The form uses GET so the filters, and the name of the submit button that was clicked, land in
// the query string; the result block further down tests for btnSearch there. The id searchForm is
// what the submit handler in the later script binds to. The using block closes the form tag after
// the validation summary and the SwitchNumberField script.
using (Html.BeginForm("Summary", "Reporting", FormMethod.Get, new { id = "searchForm" }))
{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t<div class=\"outerroundedbox grey\">\r\n\t<div class=\"report-settings onoffcontainer\">\r\n\t\t<div>\r\n\t\t\t<span style=\"margin-right:5px;\">");
#nullable restore
#line 30 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                     // Category picker with id catSelect, which the category chart
                                     // click handler fills before resubmitting. Model.Categories
                                     // is passed as an array. Techs pass null as the last
                                     // argument; other users pass the categories that
                                     // TicketCategories.GetCategories returns for this instance
                                     // with submit permission for them.
                                     Write(Html.CategorySelect("catSelect", Model.Categories.ToArray(), 10, true, null, new Jitbit.Utils.Params() { { "style", "max-width:200px;" } }, User.IsTech() ? null : TicketCategories.GetCategories(CurrentInstanceID, CategoriesListType.WithSubmitPermissions, User, false)));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n\t\t\t\r\n\t\t\t");
#nullable restore
#line 32 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
       // The _PeriodSelector partial is rendered inside the form with the whole model, so any
       // fields it outputs are submitted with the rest and go through the same submit handler.
       Write(Html.Partial("_PeriodSelector", Model));

#line default
#line hidden
#nullable disable
            // This submit button has a name, so clicking it adds btnSearch to the GET query, which
            // is how the page knows to build results. jQuery's serialize leaves submit buttons
            // out, so it does not count toward the 400-character check in the submit handler.
            // Chart slices and tag links click it from script.
            WriteLiteral("\r\n\t\t\r\n\t\t\t<input type=\"submit\" id=\"btnSearch\" name=\"btnSearch\"");
            BeginWriteAttribute("value", " value=\"", 1436, "\"", 1462, 1);
#nullable restore
#line 34 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 1444, HelpDesk.Resources.LangStrings.Build, 1444, 18, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // btnExcel is a second named submit button. A submission through it sends btnExcel
            // instead of btnSearch, so on a GET the result block below is not rendered by this
            // view. The more-options button is type=button and never submits; it toggles
            // #moreFilters and calls FillTechUsers, which loads the technician list only once.
            WriteLiteral(" />\r\n\t\t\t<input type=\"submit\" class=\"graybutton\" id=\"btnExcel\" name=\"btnExcel\" value=\"CSV\" />\r\n\r\n\t\t\t<button class=\"graybutton\" style=\"float:right\" type=\"button\" onclick=\"$(\'#moreFilters\').slideToggle(\'fast\'); FillTechUsers();\">");
#nullable restore
#line 37 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                                                                                                Write(HelpDesk.Resources.LangStrings.more_options);

#line default
#line hidden
#nullable disable
            // The extra filters start hidden with display:none. Hidden inputs still belong to the
            // form and are submitted, unlike disabled ones.
            WriteLiteral(" ...</button>\r\n\t\t</div>\r\n\t\t<div style=\"display:none; float:none; clear:both\" class=\"report-settings\" id=\"moreFilters\">\r\n\t\t<div style=\"clear:both\"></div>\r\n\t\t<div class=\"section\">\r\n\t\t\t<div class=\"subheader\">");
#nullable restore
#line 41 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                            Write(HelpDesk.Resources.LangStrings.Ticket_details);

#line default
#line hidden
#nullable disable
            WriteLiteral("<hr /></div>\r\n\t\t\t<div class=\"report-input\">\r\n\t\t\t\t<label>\r\n\t\t\t\t\t");
#nullable restore
#line 43 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Status);

#line default
#line hidden
#nullable disable
            WriteLiteral(":\r\n\t\t\t\t\t");
#nullable restore
#line 44 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               // The rendered select
               // gets the id "statusId", which the multiselect setup and the status chart click
               // handler both look up.
               Write(Html.StatusSelect(Model.Statuses, new Jitbit.Utils.Params() { { "style", "width:100%" } }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t</label>\r\n\t\t\t</div>\r\n\t\t\t<div class=\"report-input\">\r\n\t\t\t\t<label>\r\n\t\t\t\t\t");
#nullable restore
#line 48 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Priority);

#line default
#line hidden
#nullable disable
            WriteLiteral(":\r\n\t\t\t\t\t");
#nullable restore
#line 49 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               // Priority picker. The multiselect setup and the priority chart click handler in
               // the later scripts both look up #priorityId.
               Write(Html.PrioritySelect(Model.Priorities, new Jitbit.Utils.Params() { { "style", "width:100%" } })); 

#line default
#line hidden
#nullable disable
            // The placeholder option has an empty value and is marked selected. The submit handler
            // strips empty values, so leaving it chosen sends no origin filter at all.
            WriteLiteral("\r\n\t\t\t\t</label>\r\n\t\t\t</div>\r\n\t\t\t<div class=\"report-input\">\r\n\t\t\t\t<label>\r\n\t\t\t\t\tVia:\r\n\t\t\t\t\t<select id=\"origin\" name=\"origin\" class=\"mimicplaceholder\">\r\n\t\t\t\t\t\t<option");
            BeginWriteAttribute("value", " value=\"", 2455, "\"", 2463, 0);
            EndWriteAttribute();
            WriteLiteral(" selected>Via...</option>\r\n");
#nullable restore
#line 55 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
 // Lists every TicketOrigin value except API, Scheduler and MobileApp, in enum order. The numeric
 // value becomes the option value, which is the same number the origin chart uses as its slice id.
 foreach (var origin in Enum.GetValues(typeof(TicketOrigin)).Cast<TicketOrigin>().Except(new [] {TicketOrigin.API, TicketOrigin.Scheduler, TicketOrigin.MobileApp}))
						{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t\t\t<option");
            BeginWriteAttribute("value", " value=\"", 2691, "\"", 2708, 1);
#nullable restore
#line 57 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 2699, (int)origin, 2699, 9, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" ");
#nullable restore
#line 57 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
// A matching option also gets a bare selected attribute. In a single select the HTML parser keeps
// only the last selected option, so the match overrides the placeholder above.
Write(origin == Model.Origin ? "selected" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral(">");
#nullable restore
#line 57 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                       // Option text is the enum's description rather than
                                                       // its name.
                                                       Write(origin.GetEnumDescription());

#line default
#line hidden
#nullable disable
            WriteLiteral("</option>\r\n");
#nullable restore
#line 58 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
						}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t</select>\r\n\t\t\t\t</label>\r\n\t\t\t</div>\r\n\t\t\t<div class=\"report-input\">\r\n");
#nullable restore
#line 62 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
  
					// Builds the prefill for the company tag box as name|id pairs joined by
					// commas, looking up each name for this instance. Ids 3 and 7 yield
					// "NameOf3|3,NameOf7|7". With no companies the string is empty and the box
					// starts empty.
					var companiesTagString = Model.Companies.Any() ? Model.Companies.Select(x => UserUtils.GetCompanyNameById(x, CurrentInstanceID) + "|" + x).StringJoin(',') : "";

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t<label for=\"tbCompanies_tag\">\r\n\t\t\t\t\t");
#nullable restore
#line 65 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Company);

#line default
#line hidden
#nullable disable
            WriteLiteral(":\r\n\t\t\t\t\t");
#nullable restore
#line 66 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               // Company tag box named tbCompanies, prefilled with the string above and offering
               // suggestions from User/CompanyAutoComplete. The label's for attribute targets
               // tbCompanies_tag.
               Write(Html.TagBox("tbCompanies", companiesTagString, null, null, null, null, HelpDesk.Resources.LangStrings.Company, Url.Content("~/User/CompanyAutoComplete"), true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t</label>\r\n\t\t\t</div>\r\n\t\t\t<div class=\"report-input\">\r\n");
#nullable restore
#line 69 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
  // Departments are fetched for the current instance on every render of the form, not only when a
  // search runs.
  var departments = UserUtils.GetAllDepartments(CurrentInstanceID);

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t<label>\r\n\t\t\t\t\t");
#nullable restore
#line 71 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Department);

#line default
#line hidden
#nullable disable
            // The department select starts with an empty-valued placeholder labelled with the
            // localized Department text. Like the origin placeholder, it is stripped on submit.
            WriteLiteral(":\r\n\t\t\t\t\t<select name=\"departmentId\" id=\"departmentId\" class=\"mimicplaceholder\">\r\n\t\t\t\t\t\t<option");
            BeginWriteAttribute("value", " value=\"", 3516, "\"", 3524, 0);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 73 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                             Write(HelpDesk.Resources.LangStrings.Department);

#line default
#line hidden
#nullable disable
            WriteLiteral("</option>\r\n");
#nullable restore
#line 74 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
						 foreach (var dep in departments)
						{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t\t\t<option");
            BeginWriteAttribute("value", " value=\"", 3622, "\"", 3645, 1);
#nullable restore
#line 76 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 3630, dep.DepartmentID, 3630, 15, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" ");
#nullable restore
#line 76 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
// Marks the option whose DepartmentID equals Model.DepartmentId. When nothing matches, a single
// select shows its first option, which is the empty placeholder.
Write(Model.DepartmentId==dep.DepartmentID ? "selected='selected'" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral(">");
#nullable restore
#line 76 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                                                 Write(dep.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</option>\r\n");
#nullable restore
#line 77 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
						}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t</select>\r\n\t\t\t\t</label>\r\n\t\t\t</div>\r\n\t\t\t<div class=\"report-input\">\r\n\t\t\t\t<label for=\"tagString_tag\">\r\n\t\t\t\t\t");
#nullable restore
#line 81 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Tags);

#line default
#line hidden
#nullable disable
            WriteLiteral(":\r\n\t\t\t\t\t");
#nullable restore
#line 82 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               // Tags box named tagString, prefilled from Model.Tags, with suggestions from
               // File/TagSearch. The tag list in the results writes name|id into #tagString, so
               // that is the format this field carries.
               Write(Html.TagBox("tagString", Model.Tags, null, null, null, null, promptText: HelpDesk.Resources.LangStrings.TypeTag, autoCompleteUrl: Url.Content("~/File/TagSearch")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t</label>\r\n\t\t\t</div>\r\n\t\t\t<div class=\"report-input\">\r\n\t\t\t\t<label for=\"tagString_tag\">\r\n\t\t\t\t\t");
#nullable restore
#line 86 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.AssignedTo);

#line default
#line hidden
#nullable disable
            // Assigned-to starts as an empty multiple select. Until FillTechUsers fills it, it has
            // no options and therefore submits nothing.
            WriteLiteral(":\r\n\t\t\t\t\t<select id=\"selTechId\" name=\"selTechId\" multiple></select>\r\n\t\t\t\t</label>\r\n\t\t\t</div>\r\n\t\t</div>\r\n\t\t<div class=\"section\">\r\n\t\t\t<div class=\"subheader\">");
#nullable restore
#line 91 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                            Write(HelpDesk.Resources.LangStrings.CloseDate);

#line default
#line hidden
#nullable disable
            WriteLiteral("<hr /></div>\r\n\t\t\t<div class=\"report-input\">\r\n\t\t\t\t<label>\r\n\t\t\t\t\t");
#nullable restore
#line 93 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.CloseDate);

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
#nullable restore
#line 93 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                 Write(HelpDesk.Resources.LangStrings.From);

#line default
#line hidden
#nullable disable
            WriteLiteral(":\r\n\t\t\t\t\t<input type=\"date\" id=\"closeDateFrom\"");
            BeginWriteAttribute("placeholder", " placeholder=\"", 4430, "\"", 4461, 1);
#nullable restore
#line 94 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 4444, HelpDesk.Resources.LangStrings.From, 4444, 17, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" name=\"closeDateFrom\"");
            BeginWriteAttribute("value", " value=\"", 4483, "\"", 4577, 1);
#nullable restore
#line 94 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
// Date inputs need yyyy-MM-dd in their value attribute. A missing date writes an empty value,
// which the submit handler then strips.
WriteAttributeValue("", 4491, Model.CloseDateFrom.HasValue ? Model.CloseDateFrom.Value.ToString("yyyy-MM-dd") : "", 4491, 86, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n\t\t\t\t</label>\r\n\t\t\t</div>\r\n\t\t\t<div class=\"report-input\">\r\n\t\t\t\t<label>\r\n\t\t\t\t\t");
#nullable restore
#line 98 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.CloseDate);

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
#nullable restore
#line 98 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                 Write(HelpDesk.Resources.LangStrings.To);

#line default
#line hidden
#nullable disable
            WriteLiteral(":\r\n\t\t\t\t\t<input type=\"date\" id=\"closeDateTo\" name=\"closeDateTo\"");
            BeginWriteAttribute("placeholder", " placeholder=\"", 4757, "\"", 4786, 1);
#nullable restore
#line 99 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 4771, HelpDesk.Resources.LangStrings.To, 4771, 15, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("value", " value=\"", 4787, "\"", 4877, 1);
#nullable restore
#line 99 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
// Same yyyy-MM-dd rule for the closing end of the close-date range.
WriteAttributeValue("", 4795, Model.CloseDateTo.HasValue ? Model.CloseDateTo.Value.ToString("yyyy-MM-dd") : "", 4795, 82, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n\t\t\t\t</label>\r\n\t\t\t</div>\r\n\t\t</div>\r\n\t\t<div class=\"section\">\r\n\t\t\t<div class=\"subheader\">");
#nullable restore
#line 103 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                            Write(HelpDesk.Resources.LangStrings.Due);

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
#nullable restore
#line 103 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                        Write(HelpDesk.Resources.LangStrings.Date);

#line default
#line hidden
#nullable disable
            WriteLiteral("<hr /></div>\r\n\t\t\t<div class=\"report-input\">\r\n\t\t\t\t<label>\r\n\t\t\t\t\t");
#nullable restore
#line 105 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Due);

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
#nullable restore
#line 105 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                   Write(HelpDesk.Resources.LangStrings.From);

#line default
#line hidden
#nullable disable
            WriteLiteral(":\r\n\t\t\t\t\t<input type=\"date\" id=\"dueDateFrom\"");
            BeginWriteAttribute("placeholder", " placeholder=\"", 5143, "\"", 5174, 1);
#nullable restore
#line 106 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 5157, HelpDesk.Resources.LangStrings.From, 5157, 17, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" name=\"dueDateFrom\"");
            BeginWriteAttribute("value", " value=\"", 5194, "\"", 5284, 1);
#nullable restore
#line 106 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
// Due-date range uses the same formatting, and an empty value when no date is set.
WriteAttributeValue("", 5202, Model.DueDateFrom.HasValue ? Model.DueDateFrom.Value.ToString("yyyy-MM-dd") : "", 5202, 82, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n\t\t\t\t</label>\r\n\t\t\t</div>\r\n\t\t\t<div class=\"report-input\">\r\n\t\t\t\t<label>\r\n\t\t\t\t\t");
#nullable restore
#line 110 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Due);

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
#nullable restore
#line 110 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                   Write(HelpDesk.Resources.LangStrings.To);

#line default
#line hidden
#nullable disable
            WriteLiteral(":\r\n\t\t\t\t\t<input type=\"date\" id=\"dueDateTo\" name=\"dueDateTo\"");
            BeginWriteAttribute("placeholder", " placeholder=\"", 5454, "\"", 5483, 1);
#nullable restore
#line 111 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 5468, HelpDesk.Resources.LangStrings.To, 5468, 15, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("value", " value=\"", 5484, "\"", 5570, 1);
#nullable restore
#line 111 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 5492, Model.DueDateTo.HasValue ? Model.DueDateTo.Value.ToString("yyyy-MM-dd") : "", 5492, 78, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n\t\t\t\t</label>\r\n\t\t\t</div>\r\n\t\t</div>\r\n");
#nullable restore
#line 114 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
		// The custom-field section is emitted only when the model has custom fields. The same list
		// also drives extra table columns in the results, where the header loop and the row loop
		// must stay in the same order.
		if (Model.CustomFields.Any())
		{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t<div style=\"clear:both\"></div>\r\n\t\t\t<div class=\"section\">\r\n\t\t\t\t<div class=\"subheader\">");
#nullable restore
#line 117 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                Write(HelpDesk.Resources.LangStrings.CustomFields);

#line default
#line hidden
#nullable disable
            WriteLiteral("<hr /></div>\r\n");
#nullable restore
#line 118 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
				foreach (var customField in Model.CustomFields)
				{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t<div class=\"report-input\">\r\n\t\t\t\t\t<label>\r\n\t\t\t\t\t\t");
#nullable restore
#line 121 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                   Write(customField.FieldName);

#line default
#line hidden
#nullable disable
            WriteLiteral(":<br />\r\n\t\t\t\t\t\t");
#nullable restore
#line 122 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                   // The custom field input markup comes back as a string and is written unencoded
                   // through Html.Raw. Each field is rendered for its Type and identified by its
                   // FieldID.
                   Write(Html.Raw(CustomFields.RenderCustomFieldInput(customField.Type, customField.FieldID, 
								null, true, true, null, true, false, "", null)));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t\t</label>\r\n\t\t\t\t</div>\r\n");
#nullable restore
#line 125 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
				}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t</div>\r\n");
#nullable restore
#line 127 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
		}

#line default
#line hidden
#nullable disable
            // showLastComments sends "true" when checked. An unchecked checkbox sends nothing, and
            // the submit handler also removes any field whose value is "false". Clicking it calls
            // SwitchNumberField to enable or disable the count box.
            WriteLiteral("\r\n\t\t<div style=\"clear:both\"></div>\r\n\t\t<br /><br />\r\n\t\t<div>\r\n\t\t\t<input type=\"checkbox\" name=\"showLastComments\" id=\"showLastComments\" onclick=\"SwitchNumberField();\" value=\"true\" ");
#nullable restore
#line 131 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                                                                                                         // Restores the checked state from
                                                                                                                                                         // Model.ShowLastComments after a search.
                                                                                                                                                         Write(Model.ShowLastComments ? "checked='checked'" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral(" />\r\n\t\t\t<label for=\"showLastComments\" class=\"grey\">");
#nullable restore
#line 132 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                               Write(HelpDesk.Resources.LangStrings.ShowLastComments);

#line default
#line hidden
#nullable disable
            // numberOfEntries has min 0 and is disabled while showLastComments is unchecked.
            // Disabled inputs are left out of a submission, so a count is only sent together with
            // the checkbox.
            WriteLiteral("</label>\r\n\t\t\t<input type=\"number\" min=\"0\" id=\"numberOfEntries\" name=\"numberOfEntries\"");
            BeginWriteAttribute("value", " value=\"", 6461, "\"", 6498, 1);
#nullable restore
#line 133 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 6469, Model.NumberOfCommentsToShow, 6469, 29, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" style=\"width:40px\"/>\r\n\t\t</div>\r\n");
#nullable restore
#line 135 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
		// The schedule option is shown only to admins. Its inline click handler refuses to check
		// the box while #periodType has the value '0': it alerts and unchecks, because a custom
		// date range can't be scheduled.
		if (UserUtils.IsCurrentUserAdmin())
		{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div style=\"line-height:26px;\">\r\n\t\t\t<input type=\"checkbox\" name=\"schedule\" id=\"schedule\" onclick=\"if (this.checked && $(\'#periodType\').val() == \'0\') { alert(\'You cannot schedule a report with custom date range\'); this.checked = \'\'; }\" value=\"true\" />\r\n\t\t\t<label for=\"schedule\" class=\"grey\">");
#nullable restore
#line 138 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                          Write(HelpDesk.Resources.LangStrings.Send_this_report_to_admins_every_month__overrides_previously_saved_report_);

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n");
#nullable restore
#line 139 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
			// The Unschedule link appears only when ReportScheduler reports a scheduled report for
			// this instance. Url.Action with only an action name targets the UnscheduleReport
			// action on the current controller.
			if (ReportScheduler.IsReportScheduled(CurrentInstanceID))
			{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t<a");
            BeginWriteAttribute("href", " href=\"", 7037, "\"", 7075, 1);
#nullable restore
#line 141 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 7044, Url.Action("UnscheduleReport"), 7044, 31, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">Unschedule</a>\r\n");
#nullable restore
#line 142 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
			}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t</div>\r\n");
#nullable restore
#line 144 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
		}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\r\n\t\t<div style=\"color:red\">");
#nullable restore
#line 147 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                           // Validation errors from the model state are listed here, inside the
                           // form. When the state is invalid the results block renders nothing, so
                           // this list is the only feedback.
                           Write(Html.ValidationSummary());

#line default
#line hidden
#nullable disable
            // SwitchNumberField is called once right after it is defined, so the count box starts
            // enabled or disabled to match the restored checkbox.
            WriteLiteral("</div>\r\n\t</div>\r\n\t</div>\r\n\t<script type=\"text/javascript\">\r\n\t\tfunction SwitchNumberField() {\r\n\t\t\tdocument.getElementById(\"numberOfEntries\").disabled = !document.getElementById(\'showLastComments\').checked;\r\n\t\t}\r\n\t\tSwitchNumberField();\r\n\t</script>\r\n");
#nullable restore
#line 154 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\r\n");
            // On DOM ready, this script turns the status and priority selects into multiselect
            // widgets and binds the submit handler. The handler blanks the name of every named
            // input or select whose value is empty or "false" and disables it, so neither appears
            // in the submitted or serialized data. It then serializes what is left; if that is
            // over 400 characters, this submission's method becomes POST, so a 450-character query
            // goes out as a POST body.
            WriteLiteral("<script type=\"text/javascript\">\r\n\t$(function () {\r\n\t\t$(\"#statusId\").multiselect({ noneSelectedText: _langStrings.Status, selectedText: \"# of # statuses selected\" });\r\n\t\t$(\"#priorityId\").multiselect({ noneSelectedText: DecodeHtml(_langStrings.Priority), selectedText: \"# of # priorities selected\" });\r\n\r\n        //clear emtpy field values from query string so we don\'t face \"too log url\" issue\r\n        $(\"#searchForm\").submit(function () {\r\n            $(\"#searchForm\").find(\"input[name],select[name]\")\r\n                .filter(function (index, input) {\r\n                    return !input.value || input.value.toLowerCase() == \"false\"; //remove empty AND \"false\" cause false is default in search\r\n                })\r\n                .prop(\"name\", \"\").prop(\"disabled\", true); //\"disabled\" need for IE to prevent sending \"&=&=&=&\"\r\n\r\n            var queryString = $(this).serialize(); //if URL is too long change method to POST\r\n            if (queryString.length > 400) $(this).attr(\"method\", \"POST\");\r\n        });\r\n\t});\r\n</script>\r\n\t\r\n<br />\r\n\r\n\r\n");
#nullable restore
#line 175 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
// Results are built only when the query contains btnSearch or the request is a POST, which covers
// the long-query case from the submit handler. A first visit with no query shows just the form and
// the FillTechUsers script.
if (Context.Request.Query.ContainsKey("btnSearch") || Context.Request.Method == "POST")
{
	// An invalid model state skips every result and every chart script. Only the validation
	// summary inside the form reports the problem.
	if (ViewData.ModelState.IsValid)
	{
		// Three counts over Model.Tickets, each a separate pass: all tickets, those whose StatusID
		// is TicketStatus.Closed, and those reopened at least once. They feed the summary box and
		// the Total chart.
		var numOfTickets = Model.Tickets.Count();
		var closedTickets = Model.Tickets.Where(t => t.StatusID == TicketStatus.Closed).Count();
		var reopened = Model.Tickets.Where(t => t.TimesReopened > 0).Count();

        // Zero point for the table's data-sort-value attributes. Dates are written as minutes
        // since 1 January 2010, so the sorter compares numbers instead of formatted text. A ticket
        // issued on 2 January 2010 at 00:00 gets 1440, and dates before the zero point give
        // negative values.
        var reportDefaultDateTimeMin = new DateTime(2010,1,1); // default date time for report

		// With no tickets only a message is shown and no chart containers are written. That is why
		// the chart script checks for catChartDiv before drawing.
		if (numOfTickets == 0)
		{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"outerroundedbox grey\">");
#nullable restore
#line 184 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                               Write(HelpDesk.Resources.LangStrings.NoTicketsFound);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n");
#nullable restore
#line 185 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
		}
		else
		{

#line default
#line hidden
#nullable disable
            // Six empty chart containers. Their ids are the ones the chart script passes to
            // echarts.init.
            WriteLiteral("\t<div class=\"outerroundedbox chart\" id=\"catChartDiv\"></div>\r\n\t<div class=\"outerroundedbox chart\" id=\"statusChartDiv\"></div>\r\n\t<div class=\"outerroundedbox chart\" id=\"originChartDiv\"></div>\r\n\t<div class=\"outerroundedbox chart\" id=\"priorityChartDiv\"></div>\r\n\t<div class=\"outerroundedbox chart\" id=\"overdueChartDiv\"></div>\r\n\t<div class=\"outerroundedbox chart\" id=\"overallChartDiv\"></div>\r\n");
            WriteLiteral("\t<div class=\"outerroundedbox chart grey\">\r\n\t\tTickets created during period: <b>");
#nullable restore
#line 191 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                  Write(numOfTickets);

#line default
#line hidden
#nullable disable
            WriteLiteral("</b><br />\r\n\t\tOf them closed: <b>");
#nullable restore
#line 192 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                     Write(closedTickets);

#line default
#line hidden
#nullable disable
            WriteLiteral("</b><br />\r\n\t\tStill open: <b>");
#nullable restore
#line 193 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                 // Open count is total minus closed, so every status other than Closed counts as
                 // open. With 10 tickets and 4 closed, this shows 6.
                 Write(numOfTickets - closedTickets);

#line default
#line hidden
#nullable disable
            WriteLiteral("</b><br />\r\n\t\tTickets that were reopened: <b>");
#nullable restore
#line 194 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                 Write(reopened);

#line default
#line hidden
#nullable disable
            WriteLiteral("</b><br />\r\n\t\tAverage time spent: <b>");
#nullable restore
#line 195 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                          // Average time spent divides the total seconds across all tickets in the
                          // result. For example, 7,200 seconds over 4 tickets gives 1,800 seconds,
                          // which TimeSpanToString then formats.
                          Write(StringUtils.TimeSpanToString(numOfTickets > 0 ? TimeSpan.FromSeconds(Model.TotalTimeSpent.TotalSeconds / numOfTickets) : TimeSpan.Zero));

#line default
#line hidden
#nullable disable
            WriteLiteral("</b><br />\r\n\t\tAverage response time: <b>");
#nullable restore
#line 196 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                              // Average response time divides by the tickets that have a
                              // StartDate, not by all tickets, so unstarted tickets don't pull the
                              // average down. For example, 3,600 seconds over 2 started tickets
                              // out of 5 gives 1,800 seconds. A zero total goes straight to
                              // TimeSpan.Zero.
                              Write(StringUtils.TimeSpanToString(numOfTickets > 0 && Model.TotalResponseTime.TotalSeconds > 0 ? TimeSpan.FromSeconds(
								Model.TotalResponseTime.TotalSeconds / 
								Model.Tickets.Where(t => t.StartDate != null).Count()) : TimeSpan.Zero));

#line default
#line hidden
#nullable disable
            WriteLiteral("</b><br />\r\n\t\tAverage duration: <b>");
#nullable restore
#line 198 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                          // Average duration works the same way, dividing by the tickets that have
                          // a ResolvedDate, so unresolved tickets are left out of the divisor.
                          Write(StringUtils.TimeSpanToString(numOfTickets > 0 && Model.TotalDuration.TotalSeconds > 0 ? TimeSpan.FromSeconds(
								Model.TotalDuration.TotalSeconds / 
								Model.Tickets.Where(t => t.ResolvedDate != null).Count()) : TimeSpan.Zero));

#line default
#line hidden
#nullable disable
            WriteLiteral("</b><br /><br />\r\n\t\tHINT: sort by multiple columns using SHIFT+CLICK<br /><br />\r\n\t</div>\r\n");
#nullable restore
#line 201 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
		// The tag list appears only when the result has tags. Each entry shows the tag's ticket
		// count in brackets after the link.
		if(Model.TicketTags.Any())
		{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"outerroundedbox chart grey\" style=\"overflow-y:auto\">\r\n");
#nullable restore
#line 203 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
				foreach (var tag in Model.TicketTags)
				{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t<span class=\"tag\"><a href=\"#\"");
            BeginWriteAttribute("onclick", " onclick=\"", 10594, "\"", 10676, 6);
            WriteAttributeValue("", 10604, "$(\'#tagString\').val(\'", 10604, 21, true);
#nullable restore
#line 205 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
// The link writes "name|id" into #tagString and clicks btnSearch, replacing any tags already
// entered with this single tag; a tag named urgent with TagID 12 sets "urgent|12". The name is
// JavaScript-encoded so a quote in it cannot end the string literal inside the onclick attribute.
WriteAttributeValue("", 10625, JavaScriptEncoder.Default.Encode(tag.Name), 10625, 9, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 10634, "|", 10634, 1, true);
#nullable restore
#line 205 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 10635, tag.TagID, 10635, 10, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 10645, "\');", 10645, 3, true);
            WriteAttributeValue(" ", 10648, "$(\'#btnSearch\')[0].click();", 10649, 28, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 205 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                                                                               // The visible tag text goes through Write, which
                                                                                                                               // HTML-encodes it, unlike the onclick value above,
                                                                                                                               // which is JavaScript-encoded.
                                                                                                                               Write(tag.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a> (");
#nullable restore
#line 205 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                                                                                          Write(tag.TicketCount);

#line default
#line hidden
#nullable disable
            WriteLiteral(")</span>\r\n");
#nullable restore
#line 206 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
				}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t</div>\r\n");
#nullable restore
#line 208 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
		}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t<br style=\"clear:both;page-break-after:always\" />\r\n");
            // The sortable class is the selector that tablesorter is attached to after the table
            // is written.
            WriteLiteral("\t<table cellpadding=\"7\" class=\"grey sortable horizseparated outerroundedbox\" style=\"width:100%\">\r\n\t\t<thead>\r\n\t\t<tr style=\"white-space:nowrap;\">\r\n\t\t\t<th style=\"width:90%\">");
#nullable restore
#line 212 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                            Write(HelpDesk.Resources.LangStrings.Ticket);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th></th>\r\n\t\t\t<th>");
#nullable restore
#line 214 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Category);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th>");
#nullable restore
#line 215 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.From);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th>");
#nullable restore
#line 216 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Company);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th>");
#nullable restore
#line 217 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Department);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th style=\"white-space:nowrap\">");
#nullable restore
#line 218 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                      Write(HelpDesk.Resources.LangStrings.Tech);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th>");
#nullable restore
#line 219 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Date);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th>");
#nullable restore
#line 220 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Updated);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th>");
#nullable restore
#line 221 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.StartDate);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th>");
#nullable restore
#line 222 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.CloseDate);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th>");
#nullable restore
#line 223 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Due);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th>");
#nullable restore
#line 224 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Response_time);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th");
            BeginWriteAttribute("title", " title=\"", 11413, "\"", 11449, 1);
#nullable restore
#line 225 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 11421, HelpDesk.Resources.LangStrings.ResolutionSpeed, 11421, 28, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 225 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
Write(HelpDesk.Resources.LangStrings.Duration);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th style=\"white-space:nowrap\">");
#nullable restore
#line 226 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                      Write(HelpDesk.Resources.LangStrings.TimeSpent);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th>");
#nullable restore
#line 227 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(HelpDesk.Resources.LangStrings.Status);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th><i class=\"fa fa-exclamation-triangle\"");
            BeginWriteAttribute("title", " title=\"", 11619, "\"", 11648, 1);
#nullable restore
#line 228 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 11627, HelpDesk.Resources.LangStrings.Priority, 11627, 21, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("></i></th>\r\n\t\t\t<th title=\"Number of times ticket was reopened\">");
#nullable restore
#line 229 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                  Write(HelpDesk.Resources.LangStrings.Reopen);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n\t\t\t<th>Via</th>\r\n");
#nullable restore
#line 231 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
			// One header per custom field, in Model.CustomFields order. The row loop emits cells
			// in that same order, so the columns line up.
			foreach (var customField in Model.CustomFields)
			{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t<th>");
#nullable restore
#line 233 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(customField.FieldName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n");
#nullable restore
#line 234 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
			}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\r\n");
#nullable restore
#line 236 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
			// Extra header for the last comments, added only when the option is on. Each row adds
			// a matching cell under the same condition.
			if(Model.ShowLastComments)
			{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t<th></th>\r\n");
#nullable restore
#line 238 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
			}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t</tr>\r\n\t\t</thead>\r\n\t\t<tbody>\r\n");
#nullable restore
#line 241 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
			// Tickets are iterated as dynamic, so each member used below is resolved at run time,
			// and a renamed or missing member fails while rendering. The casts to DateTime? and
			// DateTime are needed because dynamic values have no static type for the helpers and
			// arithmetic.
			foreach (dynamic ticket in Model.Tickets)
			{
				// Response time runs from IssueDate to StartDate, and duration from IssueDate to
				// ResolvedDate, both through DateTimeUtils.TimeDiff with the help-desk settings. A
				// null result is passed to TimeSpanToString for display and sorted as zero.
				TimeSpan? responseTime = DateTimeUtils.TimeDiff(HdSettings, ticket.IssueDate as DateTime?, ticket.StartDate as DateTime?);
				TimeSpan? duration = DateTimeUtils.TimeDiff(HdSettings, ticket.IssueDate as DateTime?, ticket.ResolvedDate as DateTime?);
				// DueDate is cast once here so the sort value below can fall back to the zero
				// point with ??.
				DateTime? dueDate = (DateTime?)ticket.DueDate;

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t<tr class=\"ticketRow\"");
            // Clicking anywhere on the row navigates to the ticket page. The link in the first
            // cell points to the same ticket URL.
            BeginWriteAttribute("onclick", " onclick=\"", 12249, "\"", 12307, 3);
            WriteAttributeValue("", 12259, "location=\'", 12259, 10, true);
#nullable restore
#line 242 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 12269, Url.Content("~/Ticket/" + ticket.IssueID), 12269, 37, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 12306, "\'", 12306, 1, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n\t\t\t\t<td>\r\n\t\t\t\t\t<a class=\"ticketLink\"");
            BeginWriteAttribute("href", " href=\'", 12347, "\'", 12391, 1);
#nullable restore
#line 244 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue("", 12354, Url.Content("~/Ticket/" + ticket.IssueID), 12354, 37, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 244 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                                                               // The subject is trimmed by SmartTrim to 50
                                                                                                               // characters with "..." appended, using a space as
                                                                                                               // the break character. ToString and the cast turn
                                                                                                               // the dynamic value into a plain string for the
                                                                                                               // call.
                                                                                                               Write(StringUtils.SmartTrim(((string)(ticket.Subject.ToString())), 50, ' ', "..."));

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\r\n\t\t\t\t</td>\r\n\t\t\t\t<td class=\"grey2\">\r\n");
#nullable restore
#line 247 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
					// New tickets get a "new" badge above the ticket number.
					if (ticket.StatusID == TicketStatus.New)
					{

#line default
#line hidden
#nullable disable
            WriteLiteral("<span class=\"badge new-badge\">new</span>");
#nullable restore
#line 248 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
					}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t<br />#");
#nullable restore
#line 249 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
					   Write(ticket.IssueID);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t</td>\r\n\t\t\t\t<td class=\"grey2\">");
#nullable restore
#line 251 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                               // Category, company, department and performer cells go through
                               // Write, so their text is HTML-encoded.
                               Write(ticket.Category);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td>\r\n\t\t\t\t\t");
#nullable restore
#line 253 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                   // The requester's username is shown with its domain part removed.
                   Write(UserUtils.RemoveDomainFromUsername(ticket.Username));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 254 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
					 // When the ticket was logged on behalf of someone, a second line shows that
					 // user, and a tooltip names both users.
					 if (!string.IsNullOrEmpty(ticket.OnBehalfUsername))
					{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t\t<div class=\"grey2\"");
            BeginWriteAttribute("title", " title=\'", 12793, "\'", 12855, 7);
            WriteAttributeValue("", 12801, "Logged", 12801, 6, true);
            WriteAttributeValue(" ", 12807, "by", 12808, 3, true);
#nullable restore
#line 256 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue(" ", 12810, ticket.OnBehalfUsername, 12811, 19, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 12830, "on", 12831, 3, true);
            WriteAttributeValue(" ", 12833, "behalf", 12834, 7, true);
            WriteAttributeValue(" ", 12840, "of", 12841, 3, true);
#nullable restore
#line 256 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue(" ", 12843, ticket.Username, 12844, 11, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">(");
#nullable restore
#line 256 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                                                                               Write(UserUtils.RemoveDomainFromUsername(ticket.OnBehalfUsername));

#line default
#line hidden
#nullable disable
            WriteLiteral(")</div>\r\n");
#nullable restore
#line 258 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
					}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t</td>\r\n\t\t\t\t<td>");
#nullable restore
#line 260 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(ticket.Company);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td>");
#nullable restore
#line 261 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(ticket.DepartmentName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td>");
#nullable restore
#line 262 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(ticket.Performer);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td data-sort-value=\"");
#nullable restore
#line 263 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                  // Minutes since the 2010 zero point, so this column sorts
                                  // chronologically while the cell shows the date in the "g"
                                  // format.
                                  Write(((DateTime)ticket.IssueDate - reportDefaultDateTimeMin).TotalMinutes);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">");
#nullable restore
#line 263 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                                                                          Write(ticket.IssueDate.ToString("g"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td data-sort-value=\"");
#nullable restore
#line 264 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                 // The cell shows relative "ago" text, which would sort wrongly as
                                 // text, so the sort value carries minutes since the zero point.
                                 Write(((DateTime)ticket.LastUpdated - reportDefaultDateTimeMin).TotalMinutes);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">");
#nullable restore
#line 264 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                                                                                  Write(HdService.ToAgoString(ticket.LastUpdated));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td>");
#nullable restore
#line 265 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               // Empty cell when there is no start date. The resolved date below follows the same
               // rule but uses the default date format.
               Write(ticket.StartDate == null ? "" : ticket.StartDate.ToString("d"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td>");
#nullable restore
#line 266 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(ticket.ResolvedDate == null ? "" : ticket.ResolvedDate.ToString());

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td data-sort-value=\"");
#nullable restore
#line 267 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                  // A missing due date sorts as 0, the same as a due date exactly
                                  // on the zero point, so undated tickets sort among the earliest.
                                  Write(((dueDate ?? reportDefaultDateTimeMin) - reportDefaultDateTimeMin).TotalMinutes);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">");
#nullable restore
#line 267 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                                                                              Write(ticket.DueDate == null ? "" : ticket.DueDate.ToString("d"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td data-sort-value=\"");
#nullable restore
#line 268 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                  // Whole seconds are the sort key here and for duration below;
                                  // tickets with no response time sort as 0.
                                  Write((long)(responseTime ?? TimeSpan.Zero).TotalSeconds);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">");
#nullable restore
#line 268 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                             Write(StringUtils.TimeSpanToString(responseTime));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td data-sort-value=\"");
#nullable restore
#line 269 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                  Write((long)(duration ?? TimeSpan.Zero).TotalSeconds);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">");
#nullable restore
#line 269 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                             Write(StringUtils.TimeSpanToString(duration));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td>");
#nullable restore
#line 270 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               // Time spent is stored in seconds and converted to a TimeSpan for display.
               Write(StringUtils.TimeSpanToString(TimeSpan.FromSeconds(ticket.TimeSpentInSeconds)));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td>");
#nullable restore
#line 271 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(ticket.Status);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td data-sort-value=\"");
#nullable restore
#line 272 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                  // The numeric priority is the sort value, while the cell shows
                                  // the icon from GetPriorityFaIcon and a tooltip holding the
                                  // priority description.
                                  Write(ticket.Priority);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"");
            BeginWriteAttribute("title", " title=\"", 13969, "\"", 14045, 3);
            WriteAttributeValue("", 13977, HelpDesk.Resources.LangStrings.Priority, 13977, 21, false);
            WriteAttributeValue("", 13998, ":", 13998, 1, true);
#nullable restore
#line 272 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
WriteAttributeValue(" ", 13999, HdService.GetPriorityDescription(ticket.Priority), 14000, 45, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 272 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
Write(TicketPriority.GetPriorityFaIcon(ticket.Priority, CurrentInstanceID));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td>");
#nullable restore
#line 273 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               Write(ticket.TimesReopened);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\t\t\t\t<td>");
#nullable restore
#line 274 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
               // Origin is stored as a number and cast to TicketOrigin to show its enum name. The
               // filter dropdown shows the description instead.
               Write(((TicketOrigin)ticket.Origin).ToString());

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n");
#nullable restore
#line 275 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
				foreach (var customField in Model.CustomFields)
				{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t<td>");
#nullable restore
#line 277 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                   // Each custom field value is looked up for this ticket and trimmed to 15
                   // characters for the cell.
                   Write(TicketGridModel.GetTicketCustomField(ticket, customField).GetHtmlValue(trimTo: 15));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n");
#nullable restore
#line 278 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
				}

#line default
#line hidden
#nullable disable
#nullable restore
#line 280 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
					if(Model.ShowLastComments)
					{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t<td style=\"white-space:nowrap\">");
#nullable restore
#line 282 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                              // LastComments is written unencoded through
                                              // Html.Raw, so any markup it holds is rendered as
                                              // HTML.
                                              Write(Html.Raw(ticket.LastComments));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n");
#nullable restore
#line 283 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
					}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t</tr>\r\n");
#nullable restore
#line 285 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
			}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t</tbody>\r\n\t</table>\r\n");
            WriteLiteral("\t<script defer");
            BeginWriteAttribute("src", " src=\"", 14514, "\"", 14565, 1);
#nullable restore
#line 289 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
// The table sorter script is deferred. The module script after it is deferred by the browser too,
// and deferred and module scripts run in document order, so tablesorter is defined before it is
// attached.
WriteAttributeValue("", 14520, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/js/jquery.tablesorter.js", true), 14520, 45, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // cssAsc and cssDesc name the classes styled in the Head section.
            WriteLiteral("></script>\r\n\t<script type=\"module\">\r\n\t\t$(\".sortable\").tablesorter({ cssAsc: \"sortAsc\", cssDesc: \"sortDesc\" });\r\n\t</script>\r\n");
#nullable restore
#line 292 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
		}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t<!--Load the AJAX API-->\r\n\t<script");
            BeginWriteAttribute("src", " src=\"", 14733, "\"", 14789, 1);
#nullable restore
#line 294 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
// echarts loads without defer, so it is ready before the inline chart script that follows. This
// load sits outside the ticket branch, so it also happens when no tickets were found.
WriteAttributeValue("", 14739, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/Scripts/echarts.common.min.js", true), 14739, 50, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // defaultChartOptions is applied to each chart first, then a chart-specific option
            // object is merged over it with a second setOption. The legend formatter cuts names
            // longer than 28 characters to 25 plus "...", so a 30-character name shows as 28
            // characters. The legend text color is copied from the bottom border color of the
            // first div on the page.
            WriteLiteral("></script>\r\n\t<script type=\"text/javascript\">\r\n\t\tvar defaultChartOptions = {\r\n\t\t\ttooltip: { position: \'right\', formatter: \'{b}: (<b>{d}%</b>)\' },\r\n\t\t\ttitle: { textStyle: { fontSize: 16, color: \'#555\' } },\r\n\t\t\tgrid: { top: \'10px\', bottom: \'10px\', left: \'10px\', right: \'10px\', containLabel: true },\r\n\t\t\tseries: {\r\n\t\t\t\ttype: \'pie\', radius: \'70%\', center: [\'75%\', \'50%\'],\r\n\t\t\t\tlabel: {\r\n\t\t\t\t\tformatter: \'{d}%\', position: \'inner\'\r\n\t\t\t\t}\r\n\t\t\t},\r\n\t\t\tlegend: {\r\n\t\t\t\ttype: \'scroll\',\r\n\t\t\t\torient: \'vertical\',\r\n\t\t\t\tleft: 0,\r\n\t\t\t\ttop: 35,\r\n\t\t\t\ttextStyle: { color: window.getComputedStyle(document.querySelector(\'div\')).borderBottomColor },\r\n\t\t\t\tbottom: 20,\r\n\t\t\t\tformatter: function (name) {\r\n\t\t\t\t\tvar maxLength = 28;\r\n\t\t\t\t\treturn name.length > maxLength ?\r\n\t\t\t\t\t\tname.substring(0, maxLength - 3) + \"...\" :\r\n\t\t\t\t\t\tname;\r\n\t\t\t\t}\r\n\t\t\t}\r\n\t\t}\r\n\r\n\t\t$(function () {\r\n");
#nullable restore
#line 322 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
				 // When selTechId is in the query string, the tech list is loaded on page ready so
				 // the earlier selection reappears. A POST submission carries its fields in the
				 // body, so Query lacks selTechId and the list is not preloaded.
				 if (Context.Request.Query["selTechId"].Any())
				{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t");
            WriteLiteral(" FillTechUsers();\r\n");
#nullable restore
#line 325 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
				}

#line default
#line hidden
#nullable disable
            // The category chart is drawn at once, and the others are staggered with setTimeout:
            // status at 200 ms, origin at 400, priority at 600, overdue at 800 and total at 1000.
            // Clicking a category slice puts its id into #catSelect and clicks btnSearch,
            // rerunning the report for that category.
            WriteLiteral("\r\n            if (!document.getElementById(\'catChartDiv\')) return; //exit if no tickets found to prevent js error\r\n\r\n\t\t\tvar catChart = echarts.init(document.getElementById(\'catChartDiv\'));\r\n\t\t\tcatChart.setOption(defaultChartOptions);\r\n\t\t\tvar option = {\r\n\t\t\t\ttitle: {\r\n\t\t\t\t\ttext: \'Categories\'\r\n\t\t\t\t},\r\n\t\t\t\tseries: [\r\n\t\t\t\t\t{\r\n\t\t\t\t\t\tdata: [ ");
#nullable restore
#line 336 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                  // Each pair becomes a JavaScript object literal: the count as value, a name made
                  // of the count and the category name with single quotes removed and then
                  // JavaScript-encoded, and the CategoryID as id. Five tickets in category 3 named
                  // Hardware give { value:5, name: '5 - Hardware', id: 3}. Html.Raw keeps the
                  // braces and quotes intact.
                  Write(Html.Raw(string.Join(",", Model.CategoriesChartData.Select(pair => "{ value:" + pair.Value.ToString() + ", name: '" + pair.Value.ToString() + " - " + JavaScriptEncoder.Default.Encode(pair.Key.NameWithSection.Replace("\'", "")) + "', id: " + pair.Key.CategoryID + "}"))));

#line default
#line hidden
#nullable disable
            WriteLiteral(" ]\r\n\t\t\t\t\t}\r\n\t\t\t\t],\r\n\t\t\t\tlegend: {\r\n\t\t\t\t\ttooltip: { show: true }\r\n\t\t\t\t}\r\n\t\t\t};\r\n\t\t\tcatChart.setOption(option);\r\n\t\t\tcatChart.on(\'click\', function (params) {\r\n\t\t\t\t$(\'#catSelect\').val(params.data.id);\r\n\t\t\t\t$(\'#btnSearch\')[0].click();\r\n\t\t\t});\r\n\r\n\t\t\tsetTimeout(function () {\r\n\t\t\t\tvar statusChart = echarts.init(document.getElementById(\'statusChartDiv\'));\r\n\t\t\t\tstatusChart.setOption(defaultChartOptions);\r\n\t\t\t\tvar option = {\r\n\t\t\t\t\ttitle: {\r\n\t\t\t\t\t\ttext: \'Status\'\r\n\t\t\t\t\t},\r\n\t\t\t\t\tseries: [\r\n\t\t\t\t\t\t{\r\n\t\t\t\t\t\t\tdata: [ ");
#nullable restore
#line 355 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                              // Status pairs are keyed by a tuple. Item1 is the id written into
                              // #statusId on click, and Item2 is the displayed name, cleaned and
                              // encoded like the category names.
                              Write(Html.Raw(string.Join(",", Model.StatusChartData.Select(pair => "{ value:" + pair.Value.ToString() + ", name: '" + pair.Value.ToString() + " - " + JavaScriptEncoder.Default.Encode(pair.Key.Item2.Replace("\'", "")) + "', id: " + pair.Key.Item1 + "}"))));

#line default
#line hidden
#nullable disable
            WriteLiteral(" ]\r\n\t\t\t\t\t\t}\r\n\t\t\t\t\t]\r\n\t\t\t\t};\r\n\t\t\t\tstatusChart.setOption(option);\r\n\t\t\t\tstatusChart.on(\'click\', function (params) {\r\n\t\t\t\t\t$(\'#statusId\').val(params.data.id);\r\n\t\t\t\t\t$(\'#btnSearch\')[0].click();\r\n\t\t\t\t});\r\n\t\t\t}, 200);\r\n\r\n\t\t\tsetTimeout(function () {\r\n\t\t\t\tvar priorityChart = echarts.init(document.getElementById(\'priorityChartDiv\'));\r\n\t\t\t\tpriorityChart.setOption(defaultChartOptions);\r\n\t\t\t\tvar option = {\r\n\t\t\t\t\ttitle: {\r\n\t\t\t\t\t\ttext: \'Priority\'\r\n\t\t\t\t\t},\r\n\t\t\t\t\tseries: [\r\n\t\t\t\t\t\t{\r\n\t\t\t\t\t\t\tdata: [ ");
#nullable restore
#line 374 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                              // Priority keys are the numeric priorities. The label uses
                              // GetPriorityDescription, and a click sets #priorityId to the
                              // number.
                              Write(Html.Raw(string.Join(",", Model.PriorityChartData.Select(pair => "{ value:" + pair.Value.ToString() + ", name: '" + pair.Value.ToString() + " - " + JavaScriptEncoder.Default.Encode(HdService.GetPriorityDescription(pair.Key)) + "', id: " + pair.Key + "}"))));

#line default
#line hidden
#nullable disable
            WriteLiteral(" ]\r\n\t\t\t\t\t\t}\r\n\t\t\t\t\t]\r\n\t\t\t\t};\r\n\t\t\t\tpriorityChart.setOption(option);\r\n\t\t\t\tpriorityChart.on(\'click\', function (params) {\r\n\t\t\t\t\t$(\'#priorityId\').val(params.data.id);\r\n\t\t\t\t\t$(\'#btnSearch\')[0].click();\r\n\t\t\t\t});\r\n\t\t\t}, 600);\r\n\r\n\t\t\tsetTimeout(function () {\r\n\t\t\t\tvar originChart = echarts.init(document.getElementById(\'originChartDiv\'));\r\n\t\t\t\toriginChart.setOption(defaultChartOptions);\r\n\t\t\t\tvar option = {\r\n\t\t\t\t\ttitle: {\r\n\t\t\t\t\t\ttext: \'Origin\'\r\n\t\t\t\t\t},\r\n\t\t\t\t\tseries: [\r\n\t\t\t\t\t\t{\r\n\t\t\t\t\t\t\tdata: [ ");
#nullable restore
#line 393 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                              // Origin labels use the enum name, and the id is the enum's integer,
                              // the same number the origin dropdown uses as its option value.
                              Write(Html.Raw(string.Join(",", Model.OriginChartData.Select(pair => "{ value:" + pair.Value.ToString() + ", name: '" + pair.Value.ToString() + " - " + pair.Key.ToString() + "', id: " + ((int)pair.Key).ToString() + "}"))));

#line default
#line hidden
#nullable disable
            WriteLiteral(" ]\r\n\t\t\t\t\t\t}\r\n\t\t\t\t\t]\r\n\t\t\t\t};\r\n\t\t\t\toriginChart.setOption(option);\r\n\t\t\t\toriginChart.on(\'click\', function (params) {\r\n\t\t\t\t\t$(\'#origin\').val(params.data.id);\r\n\t\t\t\t\t$(\'#btnSearch\')[0].click();\r\n\t\t\t\t});\r\n\t\t\t}, 400);\r\n\r\n\t\t\tsetTimeout(function () {\r\n\t\t\t\tvar chart = echarts.init(document.getElementById(\'overdueChartDiv\'));\r\n\t\t\t\tchart.setOption(defaultChartOptions);\r\n\t\t\t\tvar option = {\r\n\t\t\t\t\ttitle: {\r\n\t\t\t\t\t\ttext: \'Overdue\'\r\n\t\t\t\t\t},\r\n\t\t\t\t\tseries: [\r\n\t\t\t\t\t\t{\r\n\t\t\t\t\t\t\tdata: [");
#nullable restore
#line 414 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                             // Overdue keys serve as both the label and a string id, and this
                             // chart gets no click handler.
                             Write(Html.Raw(string.Join(",", Model.OverdueChartData.Select(pair => "{ value:" + pair.Value.ToString() + ", name: '" + pair.Value.ToString() + " - " + pair.Key + "', id: '" + pair.Key + "'}"))));

#line default
#line hidden
#nullable disable
            WriteLiteral(" ]\r\n\t\t\t\t\t\t}\r\n\t\t\t\t\t]\r\n\t\t\t\t};\r\n\t\t\t\tchart.setOption(option);\r\n\t\t\t}, 800);\r\n\r\n\t\t\tsetTimeout(function () {\r\n\t\t\t\tvar overallChartDiv = echarts.init(document.getElementById(\'overallChartDiv\'));\r\n\t\t\t\toverallChartDiv.setOption(defaultChartOptions);\r\n\t\t\t\tvar option = {\r\n\t\t\t\t\ttitle: {\r\n\t\t\t\t\t\ttext: \'Total\'\r\n\t\t\t\t\t},\r\n\t\t\t\t\tseries: [\r\n\t\t\t\t\t\t{\r\n\t\t\t\t\t\t\tname: \'Total\',\r\n\t\t\t\t\t\t\ttype: \'pie\',\r\n\t\t\t\t\t\t\tradius: [\'55%\', \'70%\'],\r\n\t\t\t\t\t\t\tcenter: [\'75%\', \'50%\'],\r\n\t\t\t\t\t\t\tdata: [{ name: \'");
#nullable restore
#line 431 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                               // The Total chart draws an outer ring holding the ticket count and
                               // an inner pie split into closed and open tickets. With 10 tickets
                               // and 4 closed, the inner slices are 4 and 6, labelled 40% and 60%.
                               Write(numOfTickets);

#line default
#line hidden
#nullable disable
            WriteLiteral(" - Tickets created\', value: ");
#nullable restore
#line 431 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                                                                Write(numOfTickets);

#line default
#line hidden
#nullable disable
            WriteLiteral(" }],\r\n\t\t\t\t\t\t\tlabel: { normal: { show: false } }\r\n\t\t\t\t\t\t},\r\n\t\t\t\t\t\t{\r\n\t\t\t\t\t\t\tname: \'\',\r\n\t\t\t\t\t\t\ttype: \'pie\',\r\n\t\t\t\t\t\t\tradius: \'50%\',\r\n\t\t\t\t\t\t\tcenter: [\'75%\', \'50%\'],\r\n\t\t\t\t\t\t\tlabel: { formatter: \'{d}%\', position: \'inner\' },\r\n\t\t\t\t\t\t\tdata: [{ name: \'");
#nullable restore
#line 438 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                               Write(closedTickets);

#line default
#line hidden
#nullable disable
            WriteLiteral(" - Of them closed\', value: ");
#nullable restore
#line 438 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                                       Write(closedTickets);

#line default
#line hidden
#nullable disable
            WriteLiteral(" }, { name: \'");
#nullable restore
#line 438 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                                                                                 Write(numOfTickets - closedTickets);

#line default
#line hidden
#nullable disable
            WriteLiteral(" - Still open\', value: ");
#nullable restore
#line 438 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
                                                                                                                                                                      Write(numOfTickets - closedTickets);

#line default
#line hidden
#nullable disable
            WriteLiteral(" }]\r\n\t\t\t\t\t\t}\r\n\t\t\t\t\t]\r\n\t\t\t\t};\r\n\t\t\t\toverallChartDiv.setOption(option);\r\n\t\t\t}, 1000);\r\n\r\n\t\t});\r\n\t</script>\r\n");
#nullable restore
#line 447 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
	}
}

#line default
#line hidden
#nullable disable
            // FillTechUsers is emitted on every render, including the bare form, because the
            // more-options button and the page-ready code call it. It does nothing once #selTechId
            // has options, so the AJAX POST to Tickets/GetTechUsers (with disabled users included)
            // runs at most once per page load. Each returned item becomes an option with UserID as
            // its value and FullName set through text(), so names are not read as markup.
            WriteLiteral("<script>\r\n\tfunction FillTechUsers() {\r\n\t\tif (!$(\"#selTechId option\").length) { //not already filled\r\n\t\t\t//fill techs with ajax\r\n\t\t\t$.ajax({\r\n\t\t\t\turl: \'");
#nullable restore
#line 452 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
             Write(Url.Content("~/Tickets/GetTechUsers?includeDisabled=true"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\',\r\n\t\t\t\ttype: \"POST\",\r\n\t\t\t\tsuccess: function (data) {\r\n\t\t\t\t\tvar $selTechId = $(\'#selTechId\');\r\n\t\t\t\t\t$selTechId.empty();\r\n\t\t\t\t\t$.each(data, function (i, item) {\r\n\t\t\t\t\t\t$selTechId.append($(\"<option>\").val(item.UserID).text(item.FullName));\r\n\t\t\t\t\t});\r\n");
#nullable restore
#line 458 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
					 // Previously chosen technicians are restored only when the model holds at
					 // least one.
					 if (Model.AssignedToUserId != null && Model.AssignedToUserId.Any())
					{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t\t");
#nullable restore
#line 460 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
				   // The ids are joined into a JavaScript array literal inside the success
				   // callback, so ids 4 and 9 produce $('#selTechId').val([4,9]). This runs after
				   // the options exist and before the multiselect is set up, so the widget starts
				   // with them ticked.
				   Write(Html.Raw(" $('#selTechId').val(["+string.Join(",", Model.AssignedToUserId)+"]);"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 461 "D:\ProdWork\Helpdesk\Help Desk\hdfull_app\Views\Reporting\Summary.cshtml"
					}

#line default
#line hidden
#nullable disable
            // The multiselect is created only after the options are filled, with its header turned
            // off.
            WriteLiteral("\t\t\t\t\t$(\"#selTechId\").multiselect({ header: false }); //setup multiselect\r\n\t\t\t\t}\r\n\t\t\t});\r\n\t\t}\r\n\t}\r\n</script>");
        }
        /// <summary>
        /// Properties marked RazorInject are set by the framework when the page is activated,
        /// before ExecuteAsync runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Url builds the links and script paths above. Html is the helper typed to
        /// SummaryReportModel, used for the form, the pickers, the partial and the validation
        /// summary.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<HelpDesk.Models.SummaryReportModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
