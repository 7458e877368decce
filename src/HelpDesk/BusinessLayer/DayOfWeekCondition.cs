/*
 * Matches when the configured Day equals the weekday of the instance's current local time, as
 * computed by DateTimeUtils.DayOfWeekFast.
 */
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer;

[Description("Current day of week is...")]
public class DayOfWeekCondition : AutomationCondition
{
	public DayOfWeek Day { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		return Day == DateTimeUtils.DayOfWeekFast(DateTimeUtils.GetCurrTime(ticket.InstanceID));
	}
}
