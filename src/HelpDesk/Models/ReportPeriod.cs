namespace HelpDesk.Models
{
    public enum ReportPeriod
    {
        None = 0,
        /// <summary>
        /// Custom dates: the range is not computed from the period.
        /// </summary>
        AllTime = 0,
        Today = 1,
        /// <summary>
        /// Positive values give the length of the period in days.
        /// </summary>
        LastWeek = 7,
        Last30Days = 30,
        ThisMonth = -1,
        PreviousMonth = -2,
        YearToDate = -3,
        AllUnclosed = -4
    }
}
