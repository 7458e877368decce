/*
 * Loads and saves the recurrence settings of a ticket. The id constructor first finds the original
 * ticket of the recurring batch this ticket belongs to. It then reads the first schedule record of
 * that original ticket and unpacks the monthly day encoding into DayNumber and DayOfWeek. Save
 * packs those two back into FreqType and passes everything to TicketScheduler for the given
 * instance.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;

namespace HelpDesk.Models
{
    public class TicketScheduleModel
    {
        public int? OriginalTicketID { get; private set; }
        public int TicketId { get; set; }
        public TicketSchedulePeriod FreqType { get; set; }
        public DateTime FirstRecurrenceDate { get; set; }
        public bool ReopenOriginal { get; set; }
        public bool IsScheduled { get; set; }
        public bool HasHistory { get; private set; }
        public int DayNumber { get; set; }
        public int DayOfWeek { get; set; }
        public TicketScheduleModel()
        {
            // These defaults stay in place when no schedule record is found.
            FirstRecurrenceDate = DateTime.Now;
            FreqType = TicketSchedulePeriod.None;
            DayOfWeek = DayNumber = 1;
        }
        public TicketScheduleModel(int id) : this()
        {
            TicketId = id;
            using (var connection = DBUtils.GetNewOpenConnection())
            {
                //is this ticket one of the recurrent batch?
                OriginalTicketID = connection.ExecuteScalar<int?>("SELECT OriginalIssueID FROM hdScheduledIssues WHERE ScheduledIssueID=@IssueID OR OriginalIssueID=@IssueID", new { IssueID = TicketId });
                HasHistory = OriginalTicketID != null;
                // A ticket with no batch history counts as its own original, so the schedule
                // lookup still runs against it.
                if (OriginalTicketID == null)
                    OriginalTicketID = TicketId;

                //lookup scheduling parameters for this issue
                var scheduling = connection.Query<TicketScheduler.ScheduledTicket>("SELECT FreqType, FirstRecurrenceDate, ReopenOriginal FROM hdIssueSchedule WHERE IssueID=@IssueID", new { IssueID = OriginalTicketID });

                //only select the 1st matching scheduling record
                if (scheduling.Any())
                {
                    FreqType = (TicketSchedulePeriod)scheduling[0].FreqType;
                    FirstRecurrenceDate = scheduling[0].FirstRecurrenceDate;
                    ReopenOriginal = scheduling[0].ReopenOriginal;
                    IsScheduled = true;

                    if ((int)FreqType > 1000 && (int)FreqType < 1050) //i.e. "14той день месяца"
                    {
                        // FreqType values from 1001 to 1049 encode 1000 + DayNumber*10 +
                        // DayOfWeek. For example, 1023 gives DayOfWeek 3 and DayNumber 2.
                        DayOfWeek = (int)FreqType % 10;
                        DayNumber = ((int)FreqType / 10) % 10;
                    }
                }
            }
        }

        public void Save(int instanceId)
        {
            if ((int)FreqType > 1000 && (int)FreqType < 1050) //i.e. "Каждый xx-й день месяца"
            {
                // This is the inverse of the constructor's decoding. For example, DayNumber 3 and
                // DayOfWeek 5 give 1035. It only runs when FreqType is already in the monthly
                // range.
                FreqType = (TicketSchedulePeriod)(1000 + (DayNumber * 10) + DayOfWeek);
            }

            // Saves against TicketId, not OriginalTicketID.
            TicketScheduler.AddOrUpdateScheduledTicket(instanceId, TicketId, FirstRecurrenceDate, FreqType, ReopenOriginal);
        }
    }
}
