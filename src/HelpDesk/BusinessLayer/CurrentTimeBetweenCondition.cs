/*
 * Matches on the hour of the instance's current local time, with HourTo exclusive.
 */
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer;

[Description("Current time is between...")]
public class CurrentTimeBetweenCondition : AutomationCondition
{
	public int HourFrom { get; set; }

	public int HourTo { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		var now = DateTimeUtils.GetCurrTime(ticket.InstanceID).Hour;

		// HourFrom >= HourTo wraps past midnight: with 22 and 6, hours 22-23 and 0-5 match and 12
		// does not; equal bounds match every hour.
		if (HourFrom >= HourTo)
		{
			return now >= HourFrom || now < HourTo;
		}
		else
		{
			return now >= HourFrom && now < HourTo;
		}
	}
}
