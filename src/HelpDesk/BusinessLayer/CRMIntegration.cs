/*
 * Fetches a company list from the CRM web service set in Settings. When integration is off or the
 * call throws, it returns an empty table, so callers see no companies instead of an error.
 */
using System;
using System.Data;
namespace HelpDesk.BusinessLayer
{
	public class CRMIntegration
	{
		public static DataTable GetCompanies()
		{
			if (!CrmIntegrationEnabled)
				return new DataTable();
			try
			{
				var jitbitcrm = new HelpDesk.JitbitCRM.webservice();
				jitbitcrm.Url = GetNormalizedCrmUrl() + "webservice.asmx";
				return jitbitcrm.GetCompaniesList(Settings.This.CRMSharedKey);
			}
			catch (Exception e)
			{
				Jitbit.Utils.ExceptionHandler.LogException("Error in CRM integration", e);
				Jitbit.Utils.ExceptionHandler.SendErrorReport(e);
				return new DataTable();
			}
		}

		//this method makes sure we have "http://....." + trailing slash
		public static string GetNormalizedCrmUrl()
		{
			return Settings.This.CRMRootUrl + (Settings.This.CRMRootUrl == "" || Settings.This.CRMRootUrl.EndsWith("/") ? "" : "/");
		}

		public static bool CrmIntegrationEnabled
		{
			get
			{
				return
				!string.IsNullOrEmpty(Settings.This.CRMRootUrl) &&
				!string.IsNullOrEmpty(Settings.This.CRMSharedKey);
			}
		}
	}
}
