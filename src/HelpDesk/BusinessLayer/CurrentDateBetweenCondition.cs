/*
 * Matches while the instance's current time lies strictly between From and To; a moment equal to
 * either bound does not match.
 */
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer;

[Description("Current date is between...")]
public class CurrentDateBetweenCondition : AutomationCondition
{
	public DateTime From { get; set; }

	public DateTime To { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		var now = DateTimeUtils.GetCurrTime(ticket.InstanceID);
		return now > From && now < To;
	}
}
