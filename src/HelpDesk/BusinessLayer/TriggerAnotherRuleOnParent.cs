/*
 * Runs the configured rule against the ticket's parent rather than the ticket itself, building a
 * new AutomationTicketInfo from the parent's basic info.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web;
using static HelpDesk.BusinessLayer.AutomationRule;

namespace HelpDesk.BusinessLayer
{
	///<summary>
	///Triggers another rule on PARENT (connected) ticket
	///</summary>
	[Description("Trigger another rule on PARENT ticket...")]
	public class TriggerAnotherRuleOnParent : AutomationAction
	{
		public int RuleID { get; set; }

		protected async override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			var parentTicketId = TicketUtils.GetParentTicketId(ticket.TicketID);

			// A parent ID of 0 means there is no parent, so nothing runs.
			if (parentTicketId == 0)
				return; 

			var ruleToExecute = AutomationRule.GetRuleById(ticket.InstanceID, RuleID);

            // If the rule lookup returns null, the action is skipped without raising an error.
            if (ruleToExecute != null)
			{
                await ruleToExecute.ProcessRuleAsync(AutomationTicketInfo.Create(TicketUtils.GetTicketBasicInfo(parentTicketId)));
            }			
		}
	}
}
