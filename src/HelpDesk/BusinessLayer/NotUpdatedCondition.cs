/*
 * Matches tickets whose LastUpdated lies more than NotUpdatedHours in the past, counted either in
 * clock hours or in working hours.
 */
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer;

[Description("Ticket was not updated for...")]
public class NotUpdatedCondition : AutomationCondition
{
	public int NotUpdatedHours { get; set; }

	public bool ConsiderWorkingHours { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		// Working-hours mode compares the TimeDiff from LastUpdated to now against the threshold.
		if (ConsiderWorkingHours)
		{
			Settings.InstanceSettings instanceSettings = Settings.Get(ticket.InstanceID);
			DateTime currTime = DateTimeUtils.GetCurrTime(instanceSettings);
			return DateTimeUtils.TimeDiff(instanceSettings, ticket.LastUpdated, currTime, NotUpdatedHours).TotalHours > (double)NotUpdatedHours;
		}

		DateTime currTime2 = DateTimeUtils.GetCurrTime(ticket.InstanceID);
		// Clock mode: with 24 hours and LastUpdated on Monday at 10:00, Tuesday at 10:30 matches
		// but Tuesday at 10:00 does not.
		return currTime2 > ticket.LastUpdated.AddHours(NotUpdatedHours);
	}
}
