/*
 * Matches when the submitter's location equals Location after trimming, ignoring case.
 */
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer;

[Description("Ticket comes from location...")]
public class LocationCondition : AutomationCondition
{
	public string Location { get; set; }

	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		var location = ticket.SubmitterUserInfo?.Location;
		// A missing submitter or location never matches; a null Location is compared as an empty
		// string.
		if (location == null) return false;

		return StringUtils.EqualsTrimmed(location, Location ?? "", StringComparison.OrdinalIgnoreCase);
	}
}
