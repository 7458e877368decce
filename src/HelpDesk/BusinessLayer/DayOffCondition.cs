/*
 * Matches when the instance's current date is not a workday according to DateTimeUtils.IsWorkday
 * with that instance's settings.
 */
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer;

[Description("Current day is public holiday or weekend...")]
public class DayOffCondition : AutomationCondition
{
	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		var workDay = DateTimeUtils.IsWorkday(DateTimeUtils.GetCurrTime(ticket.InstanceID), Settings.Get(ticket.InstanceID));

		return !workDay;
	}
}
