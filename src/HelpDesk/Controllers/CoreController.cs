/*
 * Root controller that exposes the current instance ID and its settings from the injected
 * HdSettingsService. It decides whether the current user may view a ticket and turns posted form
 * files into in-memory attachments. The permission check answers from settings and role first and
 * queries the database only when neither grants access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace HelpDesk.Controllers
{
	public class CoreController : Controller //must be the very first controller in hierarchy chains
	{
		protected HdSettingsService HdSettingsService { get; }

		public CoreController(HdSettingsService hdSettingsService)
		{
			HdSettingsService = hdSettingsService;
		}


		#region Read-only properties

		public int CurrentInstanceID => HdSettingsService.CurrentInstanceID;

		public Settings.InstanceSettings HdSettings => HdSettingsService.HdSettings;

		#endregion


		[NonAction]
		public bool CheckTicketViewPermissionsForCurrentUserId(int ticketId)
		{
			// Wrapper for callers that need only yes or no, such as attribute filters that cast
			// the controller to CoreController.
			return CheckTicketViewPermissionsForCurrentUserId(ticketId, out _, out _);
		}

		protected bool CheckTicketViewPermissionsForCurrentUserId(int ticketId, out bool isTechIncategory, out int? ticketCategoryId)
		{
			// Outputs are reset first, so every early return leaves them false and null.
			isTechIncategory = false;
			ticketCategoryId = null;

			//see everyone's issues option
			if (HdSettings.SeeEveryonesIssues)
				return true;

			if (User.IsAdmin())
				return true;

			if (User.GetUserID() == 0)
				return false;

			if (ticketId == 0)
				return false;

			//get what this tech is allowed to see
			var listOfAllowedTechs = TicketCategories.GetAllowedCategoriesForCurrentTech().Take(2000);
			// The query returns the ticket's CategoryID when the user submitted it or subscribes
			// to it. The blocks below add further OR alternatives inside the same parenthesis.
			DynamicParameters p = new DynamicParameters();

			//start building the query
			StringBuilder sql = new StringBuilder(@"SELECT CategoryID FROM hdIssues WITH(NOLOCK)
						WHERE IssueID=@IssueID
						AND (hdIssues.UserID=@UserID OR hdIssues.IssueID IN (SELECT IssueID FROM hdIssueSubscribers WHERE UserID=@UserID)");
			//add same-company clause?
			if (HdSettings.SameCompanyUserPermission || User.GetUserInfo().IsManagerOfCompany())
			{
				// Company and department clauses are added only when the user has that ID, so
				// their parameter is never missing.
				var currentCompanyID = User.GetUserInfo().CompanyId;
				if (currentCompanyID is not null)
				{
					sql.Append(" OR hdIssues.UserID IN (SELECT UserID FROM hdUsers WHERE InstanceID=@InstanceID AND CompanyID=@CompanyID) ");
					p.Add("@CompanyID", User.GetUserInfo().CompanyId);
				}
			}
			//add same-department clause?

			if (HdSettings.SameDepartmentUserPermission || User.GetUserInfo().IsManagerOfDepartment())
			{
				var currentDepartmentID = User.GetUserInfo().DepartmentID;
				if (currentDepartmentID is not null)
				{
					sql.Append(" OR hdIssues.UserID IN (SELECT UserID FROM hdUsers WHERE InstanceID=@InstanceID AND DepartmentID=@DepartmentID) ");
					p.Add("@DepartmentID", User.GetUserInfo().DepartmentID);
				}
			}

			// A list holding just 0 is treated like an empty one and adds no clause. Dapper
			// expands the list into an IN parameter list.
			if (listOfAllowedTechs.Any() && !listOfAllowedTechs.SequenceEqual(new int[] { 0 }))
			{
				sql.Append(" OR hdIssues.CategoryID IN @allowedCategories ");
				p.Add("@allowedCategories", listOfAllowedTechs);
			}

			// Closes the OR group, giving e.g. "... AND (UserID=@UserID OR IssueID IN (...) OR
			// CategoryID IN @allowedCategories )".
			sql.Append(")");

			p.Add("@IssueID", ticketId);
			p.Add("@UserID", UserUtils.CurrentUserID);
			p.Add("@InstanceID", CurrentInstanceID);

			using (SqlConnection conn = DBUtils.GetNewOpenConnection())
			{
				var parameters = DBUtils.Query<int>(conn, sql.ToString(), p);
				conn.Close(); //for shared pool

				// Any row grants access. The category is returned, and isTechIncategory tells
				// whether it is among the allowed categories.
				if (parameters.Count != 0)
				{
					ticketCategoryId = parameters[0];
					isTechIncategory = listOfAllowedTechs.Contains(ticketCategoryId.Value);

					return true;
				}

				return false;
			}
		}


		protected async Task<List<FileAttachment>> GetAttachmentFromPostedFiles(IFormFileCollection postedFiles) //returns new file attachment
		{
			//read file attachment(s) if any
			List<FileAttachment> attachments = new List<FileAttachment>(postedFiles?.Count ?? 0);

			if (postedFiles != null && postedFiles.Count > 0)
				for (var i = 0; i < postedFiles.Count; i++)
				{
					// Only the part after the last backslash is kept: "C:\docs\a.pdf" becomes
					// "a.pdf", and a name without one stays whole because -1 + 1 is 0. The whole
					// file is read into memory, and ReadExactlyAsync throws if the stream ends
					// early.
					var file = postedFiles[i];

					// Extract the file name
					//May 2024: weird, this was suddenly needed
					string fileName = file.FileName.Substring(file.FileName.LastIndexOf('\\') + 1);

					// Generate an array of bytes to hold the uploaded file
					byte[] fileData = new byte[file.Length];

					//Read the file into the byte array
					await file.OpenReadStream().ReadExactlyAsync(fileData, 0, fileData.Length);

					FileAttachment newAtt = new FileAttachment
					{
						FileName = fileName,
						FileData = fileData,
						InstanceID = CurrentInstanceID
					};

					attachments.Add(newAtt);
				}

			return attachments;
		}
	}
}
