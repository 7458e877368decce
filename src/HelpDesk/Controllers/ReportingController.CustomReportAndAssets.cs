/*
 * Two report actions share one flow: with neither button posted they show an empty form, otherwise
 * they set the posted grouping on the bound model, build the report for the current instance, and
 * either render it or send its rows as a CSV download. The Excel button picks the download; the
 * build button alone re-renders the view.
 */
using System.Collections.Generic;
using Csv;
using HelpDesk.Models;
using Microsoft.AspNetCore.Mvc;

namespace HelpDesk.Controllers
{
    public partial class ReportingController : BaseController
    {
        [CustomReportPermissions]
        public IActionResult CustomReport(CustomReportModel model, string GroupByValue, string btnExcel = null, string btnBuild = null, List<int> catSelect = null)
        {
            if (btnBuild == null && btnExcel == null)
            {
                return View(new CustomReportModel());
            }
            // A value such as "cf12" selects custom field 12: IndexOf('f') gives 1, so the
            // substring starts at index 2 and yields "12".
            if (GroupByValue.StartsWith("cf"))
            {
                model.GroupBy = CustomReportModel.GroupByType.CustomField;
                model.GroupByCustomFieldId = int.Parse(GroupByValue.Substring(GroupByValue.IndexOf('f') + 1));
            }
            else
            {
                // The number is cast straight to the enum, and the cast does not check that it
                // names a defined member.
                model.GroupBy = (CustomReportModel.GroupByType)int.Parse(GroupByValue);
            }

            // Falls back to an empty list when no category is posted, so BuildReport always
            // receives a list.
            model.Categories = catSelect ?? new List<int>();
            model.BuildReport(CurrentInstanceID);

            if (btnExcel == null)
            {
                return View("CustomReport", model);
            }

            CsvExport myExport = new CsvExport(",", true, true);
            foreach (CustomReportResult i in model.Results)
            {
                // Each added row is filled by column header name.
                myExport.AddRow();
                myExport["Data"] = i.DataName;
                myExport["SUM"] = i.SUM;
                myExport["AVG"] = i.AVG;
            }
            return File(myExport.ExportToBytes(null), "text/csv", "export.csv");
        }

        [CustomReportPermissions]
        public IActionResult Assets(AssetReportModel model, string GroupByValue, string btnExcel = null, string btnBuild = null)
        {
            if (btnBuild == null && btnExcel == null)
            {
                return View(new AssetReportModel());
            }
            // Asset grouping has no custom-field form, so the posted value is always read as a
            // number.
            model.GroupBy = (AssetReportModel.GroupByType)int.Parse(GroupByValue);
            model.BuildReport(CurrentInstanceID);
            if (btnExcel == null)
            {
                return View(model);
            }
            CsvExport myExport = new CsvExport(",", true, true);
            foreach (AssetReportModel.AssetReportRow i in model.Results)
            {
                myExport.AddRow();
                myExport["Data"] = i.DataName;
                myExport["Count"] = i.Count;
            }
            return File(myExport.ExportToBytes(null), "text/csv", "export.csv");
        }

    }
}
