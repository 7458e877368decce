using System.Threading.Tasks;

/* AutomationAction.cs
 * the base class for ACTIONS
 */

namespace HelpDesk.BusinessLayer
{
	public abstract class AutomationAction
	{
		//the rule this action belongs to
		protected AutomationRule _rule;

		//when set, this action and the ones after it run in the background, so the caller does not wait for them
		protected bool _runAsynchronously;

		internal bool RunAsynchronously => _runAsynchronously;

		//implement the action here: change the ticket, send something etc.
		protected abstract Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId);

		internal Task ExecuteAsync(AutomationRule rule, AutomationTicketInfo ticket, int originatorUserId)
		{
			_rule = rule;
			return ExecuteAsync(ticket, originatorUserId);
		}
	}
}
