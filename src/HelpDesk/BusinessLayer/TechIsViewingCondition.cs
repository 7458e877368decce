/*
 * Matches when ViewingTechs reports a technician currently looking at this ticket within its
 * instance.
 */
namespace HelpDesk.BusinessLayer;

[Description("Technician is looking at the ticket ...")]
public class TechIsViewingCondition : AutomationCondition
{
	protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
	{
		return ViewingTechs.IsTechLookingAtTicket(ticket.TicketID, ticket.InstanceID);
	}
}
