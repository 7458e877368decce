/*
 * Pauses the rule for the configured minutes plus seconds. The constructor sets
 * _runAsynchronously, a flag held by the base class.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web;
using static HelpDesk.BusinessLayer.AutomationRule;

namespace HelpDesk.BusinessLayer
{
    ///<summary>
    ///waits the given number of minutes and seconds before continuing
    ///</summary>
    [Description("Delay...")]
    public class DelayAction : AutomationAction
    {
        public DelayAction()
        {
            _runAsynchronously = true;
        }

        public int Minutes { get; set; }
        public int Seconds { get; set; }


        protected override async Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
            // The delay is computed in int milliseconds, so 2 minutes and 30 seconds gives 120000
            // + 30000 = 150000.
            await Task.Delay(Minutes * 60 * 1000 + Seconds * 1000); //delay
        }
    }
}
