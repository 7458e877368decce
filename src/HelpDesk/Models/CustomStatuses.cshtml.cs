/*
 * Exposes an instance's available ticket statuses, keeping only those whose StatusID is above 3.
 */
using HelpDesk.BusinessLayer;
using System.Collections.Generic;
using System.Linq;

namespace HelpDesk.Models
{
    public class CustomStatusesModel
    {
        public IEnumerable<TicketStatus> Statuses { get; private set; }

        public CustomStatusesModel(int instanceId)
        {
            // Where is deferred, so the filter runs again each time Statuses is enumerated.
            Statuses = TicketStatuses.GetAvailableStatuses(instanceId).Where(s => s.StatusID > 3);
        }
    }
}
