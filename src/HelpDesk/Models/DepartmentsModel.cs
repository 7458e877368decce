/*
 * Loads all departments of the given instance through UserUtils when constructed, for the
 * departments view.
 */
using HelpDesk.BusinessLayer;
using System.Net.Mail;
using System.Collections.Generic;
using static HelpDesk.BusinessLayer.UserUtils;

namespace HelpDesk.Models
{
	public class DepartmentsModel
	{
		public IEnumerable<DepartmentInfo> Departments { get; set; }

		public DepartmentsModel(int instanceId)
		{
			Departments = UserUtils.GetAllDepartments(instanceId);
		}
	}
}
