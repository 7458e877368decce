/*
 * Turns a ticket event into its message text in the instance's configured culture by picking one
 * resource key per event; an event with no case here gives an empty string.
 */
using HelpDesk.Resources;

namespace HelpDesk.BusinessLayer {
	public static class TicketEventDescription {
		public static string GetEventDescription(TicketEvents ticketEvent, int instanceId) {
			// Culture comes from the instance's settings, so the same event can read differently
			// in each instance.
			var ci = Settings.Get(instanceId).GetCulture();

			switch (ticketEvent) {
				case TicketEvents.NewTicket: return LangStrings.ResourceManager.GetString("NewTicketMsg", ci);
				case TicketEvents.UpdateTicket: return LangStrings.ResourceManager.GetString("UpdateTicketMsg", ci);
				case TicketEvents.ReopenTicket: return LangStrings.ResourceManager.GetString("ReopenTicketMsg", ci);
				case TicketEvents.CloseTicket: return LangStrings.ResourceManager.GetString("CloseTicketMsg", ci);
				case TicketEvents.TakeTicket: return LangStrings.ResourceManager.GetString("TakeTicketMsg", ci);
				case TicketEvents.AddFile: return LangStrings.ResourceManager.GetString("AddFileMsg", ci);
				case TicketEvents.DelFile: return LangStrings.ResourceManager.GetString("DelFileMsg", ci);
				case TicketEvents.TechAssigned: return LangStrings.ResourceManager.GetString("TechAssignedMsg", ci);
				case TicketEvents.CategoryChange: return LangStrings.ResourceManager.GetString("ChangeCatMsg", ci);
			}
			return "";
		}
	}
}
