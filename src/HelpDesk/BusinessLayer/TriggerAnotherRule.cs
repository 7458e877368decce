using Dapper;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using static HelpDesk.BusinessLayer.AutomationRule;

namespace HelpDesk.BusinessLayer
{
	///<summary>
	///Triggers another rule
	///</summary>
	[Description("Trigger another automation rule...")]
	public class TriggerAnotherRule : AutomationAction
	{
		public int RuleID { get; set; }

		protected async override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			var ruleToExecute = AutomationRule.GetRuleById(ticket.InstanceID, RuleID);
			if (ruleToExecute != null)
			{
				// A rule that is not nested, or is manually triggered, runs at once on the same
				// ticket object.
				if (!ruleToExecute.Nested || ruleToExecute.Type == TriggerType.TriggerManually)  //just process it, nested or not
				{
					await ruleToExecute.ProcessRuleAsync(ticket);
				}
				else //cannot process right now as other rules might be modifying stuff. Putting into a queue
				{
					//make sure we haven't yet been in this rule
					if (!ticket.QueuedRulesLog.Contains(RuleID))
						ticket.QueuedRulesLog.Add(RuleID);
					else
						return;

					//first - save to DB the rule that we are processing
					using (var cn = Jitbit.Utils.DBUtils.GetNewOpenConnection())
					{
						// The IF NOT EXISTS check means each rule is queued at most once per
						// ticket.
						cn.Execute(@"IF NOT EXISTS (SELECT * FROM AutomationQueue WHERE IssueID=@IssueID AND RuleID=@RuleID)
							INSERT INTO AutomationQueue (IssueID, RuleID) VALUES (@IssueID, @RuleID)",
							param: new { IssueID = ticket.TicketID, RuleID = RuleID });
					}
				}
			}
		}
	}
}
