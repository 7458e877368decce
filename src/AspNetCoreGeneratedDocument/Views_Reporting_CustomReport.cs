/*
 * Renders the custom report page. The page has a GET form where the user picks categories, a
 * period, a ticket creator, the measure to show and the grouping. When the model holds results, a
 * sortable table and a pie chart of those results follow the form. ExecuteAsync writes the HTML
 * strictly in page order, reading the CustomReportModel and, for the grouping list, the custom
 * fields the current user may edit or view. Each select marks the option that matches the model,
 * so a rebuilt report shows the choices that produced it. The table shows SUM and AVG text and
 * uses iSUM and iAVG as sort keys, while the chart plots iSUM.
 */
#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Reporting_CustomReport), @"mvc.1.0.view", @"/Views/Reporting/CustomReport.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Razor;
    using Microsoft.AspNetCore.Mvc.Razor;
    using HelpDesk.BusinessLayer;
    using Resources = HelpDesk.Resources;
#line 1 "D:\Inetpub\helpdeskwebapp\Views\_ViewImports.cshtml"
    using HelpDesk;

#line default
#line hidden
#nullable restore
#line 1 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
    using Microsoft.AspNetCore.Http;

#line default
#line hidden
#nullable restore
#line 2 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"

#line default
#line hidden
#nullable restore
    /// <summary>
    /// View class registered under the path /Views/Reporting/CustomReport.cshtml, with
    /// CustomReportModel as its model type; the view engine finds it by that identifier and sets
    /// the injected helper properties declared at the bottom before calling ExecuteAsync.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Reporting/CustomReport.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Reporting_CustomReport : HelpDesk.BusinessLayer.BaseViewPage<HelpDesk.Models.CustomReportModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page into the response buffer in one pass and never awaits anything.
        /// Every WriteLiteral, Write and attribute call appends in order, so moving a call moves
        /// its markup in the page. Write encodes its value as HTML, while Html.Raw and WriteLiteral
        /// output text unchanged.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#line 3 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
  
	// These ViewBag values are set before any markup is written; nothing in this method reads them
	// again.
	ViewBag.Title = "Custom report";
	ViewBag.HelpFile = "reportcustom";

	ViewBag.ActiveMenu = MenuElements.Reports;

#line default
#line hidden
#nullable restore
            WriteLiteral("\r\n");

            // Registers the TabMenu2 section as a delegate instead of writing it here, so its
            // breadcrumb appears wherever the layout renders that section, not at this point of
            // the body.
            DefineSection("TabMenu2", async() => {
                WriteLiteral("\r\n<a");
                // Breadcrumb link back to the Reporting index page, followed by the current page
                // name as plain text after a raquo separator.
                BeginWriteAttribute("href", " href=\"", 322, "\"", 362, 1);
#nullable restore
#line 19 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
WriteAttributeValue("", 329, ExtensionOverrides.Action(Url, "Index", "Reporting"), 329, 33, false);

#line default
#line hidden
#nullable restore
                EndWriteAttribute();
                WriteLiteral(">");
#nullable restore
#line 19 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                      Write(Resources.LangStrings.Reports);

#line default
#line hidden
#nullable restore
                WriteLiteral("</a>\r\n\t&raquo;\r\n\t<span>");
#nullable restore
#line 21 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
   Write(Resources.LangStrings.CustomReports);

#line default
#line hidden
#nullable restore
                WriteLiteral("</span>\r\n");
            }
            );
            WriteLiteral("\r\n");
#nullable restore
#line 41 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
  
	// Admins get the custom fields they can edit, other users the ones they can view. Because
	// considerGridVisibility is false, hidden fields are also offered as groupings.
	var fields = CustomFields.GetCustomFields(CurrentInstanceID, UserUtils.IsCurrentUserAdmin() ? AccessType.Edit : AccessType.View, considerGridVisibility: false);

#line default
#line hidden
#nullable restore

            // The form is disposed at the end of the using block, which writes its closing tag
            // there, so every input written inside the block is submitted with it. The id
            // searchForm is what the submit script at the end of the page looks up.
            using (Html.BeginForm("CustomReport", "Reporting", FormMethod.Get, new { id = "searchForm" }))
            {
                WriteLiteral(@"<div class=""outerroundedbox grey"">
    <div class=""report-settings"">
        <span style=""margin-right:5px;"">
			");
#nullable restore
#line 48 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
       // Category picker filled from Model.Categories; it posts under the name catSelect.
       Write(Html.CategorySelect("catSelect", Model.Categories.ToArray(), 10, true, null, new Jitbit.Utils.Params { { "style", "max-width:200px" } }));

#line default
#line hidden
#nullable restore
                WriteLiteral("\r\n        </span>\r\n\r\n        ");
#nullable restore
#line 51 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
   // The period selector partial receives the whole model, not just its date fields.
   Write(Html.Partial("_PeriodSelector", Model));

#line default
#line hidden
#nullable restore
                // Both buttons are named submit inputs, and a browser sends only the name of the
                // button that was clicked, so a request carries either btnBuild or btnExcel, never
                // both.
                WriteLiteral("\r\n\r\n        <input type=\"submit\" id=\"btnBuild\" name=\"btnBuild\"");
                BeginWriteAttribute("value", " value=\"", 927, "\"", 953, 1);
#nullable restore
#line 54 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
WriteAttributeValue("", 935, Resources.LangStrings.Build, 935, 18, false);

#line default
#line hidden
#nullable restore
                EndWriteAttribute();
                WriteLiteral(" />\r\n        <input type=\"submit\" class=\"graybutton\" name=\"btnExcel\" id=\"btnExcel\" value=\"CSV\" />\r\n\r\n        <hr style=\"margin:20px 0 0\" />\r\n\r\n        <div class=\"report-input\">\r\n            <label>");
#nullable restore
#line 59 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
              Write(Resources.LangStrings.From);

#line default
#line hidden
#nullable restore
                WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 60 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
       // Creator filter, pre-filled from Model.FromUserId and posted as fromUserId.
       Write(Html.UserBox("fromUserId", Model.FromUserId, null, inputHtmlAttributes: new Jitbit.Utils.Params { { "placeholder", Resources.LangStrings.Email_or_username } }));

#line default
#line hidden
#nullable restore
                WriteLiteral("\r\n        </div>\r\n\r\n\t\t<div class=\"report-input\">\r\n\t\t\t<label for=\"AggregateBy\">");
#nullable restore
#line 63 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                              Write(Resources.LangStrings.Data_to_show_);

#line default
#line hidden
#nullable restore
                // The option values are the numbers of the aggregation choices in the order 3, 0,
                // 1, 2, 4. Only the option whose test below matches Model.AggregateBy gets
                // selected='selected'; the others get an empty string.
                WriteLiteral(@"</label>
			<select id=""AggregateBy"" name=""AggregateBy"">
				<option value=""3"" ");
#nullable restore
#line 65 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                             Write(Model.AggregateBy == HelpDesk.Models.CustomReportModel.AggregateByType.TicketCount ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 65 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                              Write(Resources.LangStrings.Tickets_count);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t<option value=\"0\" ");
#nullable restore
#line 66 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                             // This option is matched by casting AggregateBy to int and comparing
                             // it with 0, not by naming an enum member.
                             Write((int)Model.AggregateBy == 0 ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 66 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                   Write(Resources.LangStrings.TimeSpent);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t<option value=\"1\" ");
#nullable restore
#line 67 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                             Write(Model.AggregateBy == HelpDesk.Models.CustomReportModel.AggregateByType.Duration ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 67 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                          Write(Resources.LangStrings.Duration);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t<option value=\"2\" ");
#nullable restore
#line 68 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                             Write(Model.AggregateBy == HelpDesk.Models.CustomReportModel.AggregateByType.ResponseTime ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 68 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                              Write(Resources.LangStrings.Response_time);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t<option value=\"4\" ");
#nullable restore
#line 69 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                             Write(Model.AggregateBy == HelpDesk.Models.CustomReportModel.AggregateByType.ReplyCount ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                // The last measure option closes the select; its label is literal text rather than
                // a resource string.
                WriteLiteral(">Replies count</option>\r\n\t\t\t</select>\r\n\t\t</div>\r\n\t\t<div class=\"report-input\">\r\n\t\t\t<label for=\"GroupBy\">");
#nullable restore
#line 72 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                           Write(Resources.LangStrings.Group_data_by_);

#line default
#line hidden
#nullable restore
                // The select posts as GroupByValue, and its values are either the number of a
                // built-in grouping or, in the custom field group below, the letters cf followed
                // by a field ID. The built-in options are marked from Model.GroupBy.
                WriteLiteral(@"</label>
			<select id=""GroupBy"" name=""GroupByValue"">
				<option value=""0"" ");
#nullable restore
#line 74 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                             // Category is matched by casting GroupBy to int and comparing it with
                             // 0.
                             Write((int)Model.GroupBy == 0 ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 74 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                Write(Resources.LangStrings.Category);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t<option value=\"11\" ");
#nullable restore
#line 75 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                              Write(Model.GroupBy == HelpDesk.Models.CustomReportModel.GroupByType.Section ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 75 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                            Write(Resources.LangStrings.Section);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t<option value=\"1\" ");
#nullable restore
#line 76 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                             Write(Model.GroupBy == HelpDesk.Models.CustomReportModel.GroupByType.Status ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 76 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                          Write(Resources.LangStrings.Status);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t<option value=\"2\" ");
#nullable restore
#line 77 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                             Write(Model.GroupBy == HelpDesk.Models.CustomReportModel.GroupByType.Assignee ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 77 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                            Write(Resources.LangStrings.Assignee);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t<option value=\"5\" ");
#nullable restore
#line 78 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                             Write(Model.GroupBy == HelpDesk.Models.CustomReportModel.GroupByType.Month ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 78 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                          Write(Resources.LangStrings.Month);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t<option value=\"12\" ");
#nullable restore
#line 79 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                              Write(Model.GroupBy == HelpDesk.Models.CustomReportModel.GroupByType.TimeOfDay ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 79 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                             Write(Resources.LangStrings.Hour);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t<option value=\"7\" ");
#nullable restore
#line 80 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                             Write(Model.GroupBy == HelpDesk.Models.CustomReportModel.GroupByType.Priority ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 80 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                            Write(Resources.LangStrings.Priority);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t<option value=\"8\" ");
#nullable restore
#line 81 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                             Write(Model.GroupBy == HelpDesk.Models.CustomReportModel.GroupByType.Tag ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 81 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                       Write(Resources.LangStrings.Tag);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t<option value=\"13\" ");
#nullable restore
#line 82 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                              Write(Model.GroupBy == HelpDesk.Models.CustomReportModel.GroupByType.Origin ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                // Origin is followed by a labelled group of creator-based groupings: username,
                // company, location and department.
                WriteLiteral(">Origin</option>\r\n\t\t\t\t<optgroup");
                BeginWriteAttribute("label", " label=\"", 3656, "\"", 3684, 1);
#nullable restore
#line 83 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
WriteAttributeValue("", 3664, Resources.LangStrings.Creator, 3664, 20, false);

#line default
#line hidden
#nullable restore
                EndWriteAttribute();
                WriteLiteral(">\r\n\t\t\t\t\t<option value=\"9\" ");
#nullable restore
#line 84 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                 Write(Model.GroupBy == HelpDesk.Models.CustomReportModel.GroupByType.Submitter ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 84 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                             Write(Resources.LangStrings.Username);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t\t<option value=\"3\" ");
#nullable restore
#line 85 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                 Write(Model.GroupBy == HelpDesk.Models.CustomReportModel.GroupByType.Company ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 85 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                              Write(Resources.LangStrings.Company);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t\t<option value=\"10\" ");
#nullable restore
#line 86 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                  Write(Model.GroupBy == HelpDesk.Models.CustomReportModel.GroupByType.Location ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 86 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                               Write(Resources.LangStrings.Location);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t\t<option value=\"4\" ");
#nullable restore
#line 87 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                 Write(Model.GroupBy == HelpDesk.Models.CustomReportModel.GroupByType.Department ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 87 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                                 Write(Resources.LangStrings.Department);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n\t\t\t\t</optgroup>\r\n");
#nullable restore
#line 89 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
				// The custom field group is written only when the user has at least one such
				// field, so no empty optgroup appears.
				if (fields.Any())
				{

#line default
#line hidden
#nullable restore
                WriteLiteral("\t\t\t\t<optgroup");
                BeginWriteAttribute("label", " label=\"", 4481, "\"", 4514, 1);
#nullable restore
#line 91 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
WriteAttributeValue("", 4489, Resources.LangStrings.CustomFields, 4489, 25, false);

#line default
#line hidden
#nullable restore
                EndWriteAttribute();
                WriteLiteral(">\r\n");
#nullable restore
#line 92 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
					// One option is written for each field returned by GetCustomFields, in the
					// order that call returns them.
					foreach (var f in fields)
					{

#line default
#line hidden
#nullable restore
                WriteLiteral("\t\t\t\t\t\t<option");
                // The value is built from two parts, the literal cf and the field ID; field 7, for
                // example, gives value cf7.
                BeginWriteAttribute("value", " value=\"", 4572, "\"", 4594, 2);
                WriteAttributeValue("", 4580, "cf", 4580, 2, true);
#nullable restore
#line 94 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
WriteAttributeValue("", 4582, f.FieldID, 4582, 12, false);

#line default
#line hidden
#nullable restore
                EndWriteAttribute();
                WriteLiteral(" ");
#nullable restore
#line 94 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                   // Custom field options are marked from GroupByCustomFieldId
                                   // rather than from GroupBy.
                                   Write(Model.GroupByCustomFieldId == f.FieldID ? "selected='selected'" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 94 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                     Write(f.FieldName);

#line default
#line hidden
#nullable restore
                WriteLiteral("</option>\r\n");
#nullable restore
#line 95 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
					}

#line default
#line hidden
#nullable restore
                WriteLiteral("\t\t\t\t</optgroup>\r\n");
#nullable restore
#line 97 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
				}

#line default
#line hidden
#nullable restore
                WriteLiteral("\t\t\t</select>\r\n\t\t</div>\r\n\t</div>\r\n    </div>\r\n");
            }
            WriteLiteral("\r\n");
#nullable restore
#line 103 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
 // The table and the chart are written only when there is at least one result; an empty result
 // leaves just the form and the closing scripts.
 if (Model.Results.Any())
 {

#line default
#line hidden
#nullable restore
                // The sortable class marks the table for the sorttable script loaded at the end of
                // the page. The header cells show the enum names; AggregateBy Duration, for
                // example, gives Total Duration and Average Duration.
                WriteLiteral("\t<table cellpadding=\"7\" class=\"lightbg sortable horizseparated outerroundedborder\" style=\"width:100%\">\r\n\t<tr>\r\n\t\t<th>");
#nullable restore
#line 106 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
       Write(Model.GroupBy.ToString());

#line default
#line hidden
#nullable restore
                WriteLiteral("</th>\r\n\t\t<th>Total ");
#nullable restore
#line 107 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                 Write(Model.AggregateBy.ToString());

#line default
#line hidden
#nullable restore
                WriteLiteral("</th>\r\n\t\t<th>Average ");
#nullable restore
#line 108 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                  Write(Model.AggregateBy.ToString());

#line default
#line hidden
#nullable restore
                WriteLiteral("</th>\r\n\t</tr>\r\n");
#nullable restore
#line 110 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
		// Each result becomes one row: the group name, then the total, then the average.
		foreach (var r in Model.Results)
		{

#line default
#line hidden
#nullable restore
                WriteLiteral("\t\t<tr>\r\n\t\t\t<td ");
#nullable restore
#line 113 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
              // When grouping by month, the first cell gets a custom sort key from GetMonthNumber,
              // so months sort by that number instead of by their displayed names. For other
              // groupings the attribute is left out.
              Write(Html.Raw(Model.GroupBy == HelpDesk.Models.CustomReportModel.GroupByType.Month ? $"sorttable_customkey='{HelpDesk.Models.CustomReportModel.GetMonthNumber(r.DataName)}'" : ""));

#line default
#line hidden
#nullable restore
                WriteLiteral(">");
#nullable restore
#line 113 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                                                                                                                                        Write(r.DataName);

#line default
#line hidden
#nullable restore
                WriteLiteral("</td>\r\n\t\t\t<td");
                // The visible total is r.SUM, but sorting uses the numeric r.iSUM written into the
                // custom key.
                BeginWriteAttribute("sorttable_customkey", " sorttable_customkey=\"", 5284, "\"", 5313, 1);
#nullable restore
#line 114 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
WriteAttributeValue("", 5306, r.iSUM, 5306, 7, false);

#line default
#line hidden
#nullable restore
                EndWriteAttribute();
                WriteLiteral(">");
#nullable restore
#line 114 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                        Write(r.SUM);

#line default
#line hidden
#nullable restore
                WriteLiteral("</td>\r\n\t\t\t<td");
                // Likewise the average column sorts on r.iAVG while it shows r.AVG.
                BeginWriteAttribute("sorttable_customkey", " sorttable_customkey=\"", 5334, "\"", 5363, 1);
#nullable restore
#line 115 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
WriteAttributeValue("", 5356, r.iAVG, 5356, 7, false);

#line default
#line hidden
#nullable restore
                EndWriteAttribute();
                WriteLiteral(">");
#nullable restore
#line 115 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                                                                                                        Write(r.AVG);

#line default
#line hidden
#nullable restore
                WriteLiteral("</td>\r\n\t\t</tr>\r\n");
#nullable restore
#line 117 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
		}

#line default
#line hidden
#nullable restore
                WriteLiteral("\t</table>\r\n");
                // The chart container has a fixed size of 600 by 400 pixels, and the chart fills
                // that box.
                WriteLiteral("\t<br /><br />\r\n\t<div class=\"outerroundedbox\" style=\"float:left\">\r\n\t\t<div id=\"chartDiv\" style=\"height:400px;width:600px\"></div>\r\n\t</div>\r\n");
                WriteLiteral("\t<script");
                BeginWriteAttribute("src", " src=\"", 5551, "\"", 5607, 1);
#nullable restore
#line 125 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
// The charting library is loaded before the inline script below, which calls echarts.init as soon
// as it runs.
WriteAttributeValue("", 5557, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/Scripts/echarts.common.min.js"), 5557, 50, false);

#line default
#line hidden
#nullable restore
                EndWriteAttribute();
                // Builds a ring-shaped pie chart with inner radius 40% and outer radius 80%,
                // centred at 70% across the box so the legend fits on the left. Each slice label
                // shows its percentage of the whole.
                WriteLiteral(@"></script>
	<script type=""text/javascript"">
		var chartDiv = echarts.init(document.getElementById('chartDiv'));
		var option = {
			tooltip: { position: 'right' },
			series: [
				{
					name: '");
#nullable restore
#line 130 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                                    // The series name is the GroupBy enum name, written
                                    // HTML-encoded inside a JavaScript string.
                                    Write(Model.GroupBy);

#line default
#line hidden
#nullable restore
                WriteLiteral(@"',
					type: 'pie',
					radius: ['40%', '80%'],
					center: ['70%', '50%'],
					data: [ ");
#nullable restore
#line 133 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
                         // Each result becomes an object literal, and the objects are joined with
                         // commas into the data array. The name is passed through the JSON
                         // serializer so it arrives as a quoted JavaScript string, and the value
                         // is iSUM. A result named Open with iSUM 5, for example, gives {name:
                         // "Open", value: 5 }.
                         Write(Html.Raw(string.Join(",", Model.Results.Select(o => $"{{name: {(global::System.Text.Json.JsonSerializer.Serialize(o.DataName))}, value: {o.iSUM} }}"))));

#line default
#line hidden
#nullable restore
                // The legend colour is read from the computed bottom border colour of the first
                // div on the page. Each legend entry is written as its value, a dash, then its
                // name. The entry looks up the value by exact name match in the chart's own series
                // data. A name longer than 28 characters is cut to its first 25 characters plus
                // three dots, so a 30-character name shows as 28 characters.
                WriteLiteral(@" ],
					label: { formatter: '{d}%', position: 'inner' }
				}
			],
			legend: {
				type: 'scroll',
				orient: 'vertical',
				left: 0,
				top: 0,
				bottom: 20,
				textStyle: { color: window.getComputedStyle(document.querySelector('div')).borderBottomColor },
				formatter: function (name) {
					var maxLength = 28;
					var itemValue = chartDiv.getOption().series[0].data.filter(function (item) { return item.name === name; })[0].value;
					return itemValue + "" - "" + (name.length > maxLength ?
						name.substring(0, maxLength - 3) + ""..."" :
						name);
				}
			}
		};
		chartDiv.setOption(option);
	</script>
");
#nullable restore
#line 153 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
 }

#line default
#line hidden
#nullable restore
                // Runs on submit, before the browser sends the form. If the serialized fields are
                // longer than 400 characters, the form's method is switched to POST so the same
                // submission goes in the request body instead of the URL. Shorter queries stay
                // GET.
                WriteLiteral(@"
<script type=""text/javascript"">
	$(function () {
		$(""#searchForm"").submit(function () {
			var queryString = $(this).serialize(); //if URL is too long change method to POST
			if (queryString.length > 400) $(this).attr(""method"", ""POST"");
		});
	});
</script>
<script type=""text/javascript""");
                BeginWriteAttribute("src", " src=\"", 7011, "\"", 7053, 1);
#nullable restore
#line 165 "D:\Inetpub\helpdeskwebapp\Views\Reporting\CustomReport.cshtml"
// Loaded last, so the results table above already exists when this script runs.
WriteAttributeValue("", 7017, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/js/sorttable.js"), 7017, 36, false);

#line default
#line hidden
#nullable restore
                EndWriteAttribute();
                WriteLiteral("></script>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Injected properties are filled in by the view engine before ExecuteAsync runs. Of these,
        /// Url builds the breadcrumb link and the script addresses, and Html renders the form,
        /// selects, user box and partial.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<HelpDesk.Models.CustomReportModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
