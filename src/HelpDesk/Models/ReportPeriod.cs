namespace HelpDesk.Models
{
    public enum ReportPeriod
    {
        None = 0,
        /// <summary>
        /// Positive values give the length of the period in days.
        /// </summary>
        LastWeek = 7,
        Last30Days = 30,
        ThisMonth = -1,
        PreviousMonth = -2
    }
}
