using HelpDesk.BusinessLayer;
using Jitbit.Utils;

namespace HelpDesk.Models;

//base class for for report options where we need dates
/*
 * IMPORTANT!!! Implementors are basically DTO classes, used in route variables! They have specific names
 * i.e. dateFrom, dateTo, period are used as query parameters - do not rename!
 */
public abstract class ReportByPeriod
{
    /// <summary>
    /// LastWeek is the period until the binder sets another.
    /// </summary>
    private ReportPeriod _periodType = ReportPeriod.LastWeek;

    private DateTime? _dateFrom;

    private DateTime? _dateTo;

    //they support setting both dates or period only
    public DateTime? DateFrom
    {
        // Never returns null. The default is midnight UTC seven days back.
        get { return _dateFrom ?? DateTime.UtcNow.AddDays(-7).Date; }
        set { _dateFrom = value; }
    }

    public DateTime? DateTo
    {
        get
        {
            if (!_dateTo.HasValue) //default option is the start of tomorrow
            {
                var d1 = GetCurrTime().AddDays(1).Date;
                return d1;
            }

            // A To value of exactly 00:00 counts as date-only and becomes 23:59:59 of that day,
            // even if midnight was chosen on purpose.
            if (_dateTo.Value.TimeOfDay ==
                TimeSpan.Zero) //if user selected just a date (without time), just drop a ray to the END of that day
                return _dateTo.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59);

            return _dateTo.Value;
        }
        set { _dateTo = value; }
    }

    //when the end-user picks period (e.g. "month")
    public ReportPeriod PeriodType
    {
        get { return _periodType; }
        set
        {
            _periodType = value;
            // Overwrites both dates unless the period is AllTime. Dates assigned after this setter
            // runs win.
            InitFromToDatesByPeriod();
        }
    }

    [System.Xml.Serialization.XmlIgnore]
    public bool WithTime { get; protected set; } //if user can select time in both FROM/TO fields

    [System.Xml.Serialization.XmlIgnore]
    public bool AllowAllUnclosedPeriod { get; protected set; }

    private void InitFromToDatesByPeriod()
    {
        if (!DateFrom.HasValue && !DateTo.HasValue && PeriodType == ReportPeriod.AllTime)
            PeriodType = ReportPeriod.LastWeek;

        if (PeriodType != ReportPeriod.AllTime) //calculated other, "dynamic" periods (e.g. "current week")
        {
            var range = DateTimeUtils.GetDateRangeFromPeriod(GetCurrTime(), PeriodType);
            DateFrom = range.From;
            DateTo = range.To;
        }
    }

    /// <summary>
    /// Outside an HTTP request this falls back to the server's local time.
    /// </summary>
    private static DateTime GetCurrTime() => HttpContextHelper.Current is null
        ? DateTime.Now
        : HttpContextHelper.Current.RequestServices.GetRequiredService<HdSettingsService>().CurrTime;
}
