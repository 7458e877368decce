/*
 * Computes a ticket's response and resolution times in whole minutes from its issue date, measured
 * with the help desk settings, and returns them as a JSON object.
 */
using System.Dynamic;
using System.Text.Json;
using System.Text.Json.Serialization;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace HelpDesk.Controllers;

public partial class ReportingController : BaseController
{
    /// <summary>
    /// Shared serializer options that write any DateTime through the custom converter as
    /// "yyyy-MM-dd HH:mm:ss".
    /// </summary>
    static readonly JsonSerializerOptions _jsonISODateFormat = new() { Converters = { new CustomDateTimeJsonConvertor() { DateFormatString = "yyyy-MM-dd HH:mm:ss" } } };

    public class CustomReportPermissions : ActionFilterAttribute;

    public IActionResult CalcResponseAndResolutionTime(DateTime issueDate, DateTime? startDate, DateTime? resolvedDate)
    {
        dynamic retObj = new ExpandoObject();
        // Both keys start as null so the JSON always carries them; with no dates given, both are
        // serialized as null.
        retObj.ResponseTime = retObj.ResolutionTime = null;
        if (startDate.HasValue)
            retObj.ResponseTime = (int)DateTimeUtils.TimeDiff(HdSettings, issueDate, (DateTime)startDate, int.MaxValue).TotalMinutes;

        if (resolvedDate.HasValue)
            retObj.ResolutionTime = (int)DateTimeUtils.TimeDiff(HdSettings, issueDate, (DateTime)resolvedDate, int.MaxValue).TotalMinutes;

        return Content(JsonSerializer.Serialize(retObj, _jsonISODateFormat), "application/json");
    }
}
