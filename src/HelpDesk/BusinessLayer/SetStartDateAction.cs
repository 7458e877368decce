/*
 * Sets the ticket's start date to the instance's current time shifted by Hours, writing it both to
 * the database and to the shared ticket object.
 */
using HelpDesk.Models;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using System.ComponentModel;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
	///<summary>
	///Sets Work Start Time
	///</summary>
	[Description("Set start date...")]
	public class SetStartDateAction : AutomationAction
	{
		public int Hours { get; set; }
		public bool ConsiderWorkingHours { get; set; }

		protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			var startDate = DateTimeUtils.GetCurrTime(ticket.InstanceID);

			if (Hours != 0)
			{
				// Without ConsiderWorkingHours the shift is plain clock time, so Hours = 3 at
				// 16:00 gives 19:00. With it, DateTimeUtils.AddWorkHours applies the instance
				// settings.
				if (ConsiderWorkingHours)
					startDate = DateTimeUtils.AddWorkHours(startDate, Hours, Settings.Get(ticket.InstanceID));
				else
					startDate = startDate.AddHours(Hours);
			}

			TicketUtils.SetStartDate(ticket.TicketID, startDate);
			ticket.StartDate = startDate;
            return Task.CompletedTask;
        }
	}
}
