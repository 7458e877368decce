using System;
using System.ComponentModel;
using Microsoft.Data.SqlClient;
using System.Linq;
using Dapper;
using HelpDesk.Models;
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// Check if this ticket is in specific section
	/// </summary>
	/// <remarks>
	/// for MVC model binder to get your settings you have to define them as simple types. 
	/// You will need "get" "set" as well
	/// </remarks>
	[Description("Ticket section is...")]
	public class SectionCondition : AutomationCondition
	{
		public int SectionId { get; set; }

		public override void InitFromDynamicObj(dynamic obj)
		{
			// Convert accepts the bound value as a string or number; a non-numeric value throws
			// here.
			SectionId = Convert.ToInt32(obj.SectionId);
		}

		protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData extraTicketData = null)
		{
			using (SqlConnection conn = Jitbit.Utils.DBUtils.GetNewOpenConnection())
			{
				var sectionID = conn.Query<int?>("SELECT SectionID FROM hdCategories WHERE CategoryID = @CategoryID", new {CategoryID = ticket.CategoryID}).FirstOrDefault();
				// A category with no row or a null SectionID falls through to false, so
				// unsectioned tickets never match.
				if (sectionID.HasValue)
					return sectionID == SectionId;
			}

			return false; //check failed
		}
	
	}
}
