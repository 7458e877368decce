/*
 * Holds one company's CompanyID, name, email domain, notes and CRMID as plain settable properties
 * with no logic.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using Jitbit.Utils;
using HelpDesk.BusinessLayer;

namespace HelpDesk.Models
{
	public class CompanyInfo
	{

		public Int32 CompanyID { get; set; }
		public String Name { get; set; }
		public String EmailDomain { get; set; }
		public String Notes { get; set; }
		public int CRMID { get; set; }
	}
}
