/*
 * Loads audit log entries for a reporting period, for one instance, either by date range with an
 * optional user filter or by matching search text.
 */
using static HelpDesk.BusinessLayer.CustomFields;
using HelpDesk.BusinessLayer;
using static HelpDesk.BusinessLayer.AuditLog;
using System.Collections.Generic;
using System.Web;
using BLL = HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;
using Dapper;
using Microsoft.Data.SqlClient;
using Jitbit.Utils;

namespace HelpDesk.Models
{
	public class AuditLogModel : ReportByPeriod
	{
		public IEnumerable<Entry> Entries { get; private set; }

		public int? ByUserId { get; set; }
		public string SearchQuery { get; set; }

		public void GetData(int instanceId)
		{
			// A non-empty SearchQuery switches to search mode, where ByUserId is ignored. DateFrom
			// and DateTo must both hold values before this is called, or .Value throws.
			if (string.IsNullOrEmpty(SearchQuery)) 
				Entries = AuditLog.GetEntries(DateFrom!.Value, DateTo!.Value, ByUserId, instanceId);
			else
				Entries = AuditLog.Search(SearchQuery, DateFrom!.Value, DateTo!.Value, instanceId);
		}
	}
}
