/*
 * Matches tickets that are not yet overdue but will be within Hours, measured in plain clock hours
 * or through the instance's working-hours TimeDiff; a ticket without a due date never matches.
 */
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer;

[Description("Ticket will be overdue in X hours or less...")]
public class BeforeOverdueCondition : AutomationCondition
{
    public int Hours { get; set; }

    public bool ConsiderWorkingHours { get; set; }

    protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
    {
        if (ticket.DueDate == null)
        {
            return false;
        }

        // Working-hours mode measures from now to the due date and accepts 0 to Hours inclusive.
        if (ConsiderWorkingHours)
        {
            var instanceSettings = Settings.Get(ticket.InstanceID);
            var currTime = DateTimeUtils.GetCurrTime(instanceSettings);
            var timeDiff = DateTimeUtils.TimeDiff(instanceSettings, currTime, ticket.DueDate.Value, int.MaxValue);
            var timeDiffInHours = timeDiff.TotalHours;

            return timeDiffInHours <= Hours && timeDiffInHours >= 0;
        }
        else
        {
            var currTime = DateTimeUtils.GetCurrTime(ticket.InstanceID);
            // Calendar mode: with Hours=4 and an 18:00 due date, 15:00 matches (14:00 < 15:00 <=
            // 18:00), while exactly 14:00 or 18:01 does not.
            return (ticket.DueDate.Value.AddHours(-Hours) < currTime && ticket.DueDate.Value >= currTime);
        }
    }
}
