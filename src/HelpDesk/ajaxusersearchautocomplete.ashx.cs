/*
 * Answers user-search autocomplete requests. It builds a parameterized query for up to 20 enabled
 * users of the current instance whose user name, email or names match q. An optional catId limits
 * results to admins and users with permissions in that category, and allTechs limits them to
 * admins and users with any category permission. Users who are not techs, outside Windows
 * authentication, only see their own company. Each match is written as "display name|UserID" on
 * its own line.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;

namespace HelpDesk
{
	public class ajaxusersearchautocomplete : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
	{
		public void ProcessRequest(HttpContext context)
		{
			var request = context.Request;

			var response = context.Response;

			response.Expires = -1;

			var q = request.QueryString["q"];

			if (string.IsNullOrEmpty(q))
			{
				return;
			}

			var categoryId = request.QueryString["catId"] == null ? 0 : int.Parse(request.QueryString["catId"]);

			var allTechs = request.QueryString["allTechs"] != null;

			q = q.Trim();

			// For example, q "a" with no catId returns nothing, while "a" with catId=5 still
			// searches.
			if (q.Length < 2 && categoryId == 0)
			{
				return;
			}

			var parameters = new DynamicParameters();
			// The company name is joined only when no category is given; otherwise the column is
			// an empty string.
			var sql = $@"SELECT DISTINCT TOP 20 hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName, hdUsers.UserID, {(categoryId == 0 ? "hdCompanies.Name" : "''")} as CompanyName
				FROM hdUsers WITH(NOLOCK)
				{(categoryId == 0 ? "LEFT JOIN hdCompanies WITH(NOLOCK) ON hdUsers.CompanyID=hdCompanies.CompanyID" : "")}	
				WHERE hdUsers.InstanceID=@InstanceID
				AND hdUsers.Disabled=0
				AND (hdUsers.UserName LIKE @Name ";

			// The match is "contains" for instance 0 and "starts with" otherwise: q "jo" gives
			// "%jo%" or "jo%".
			parameters.Add("@Name", (Instance.CurrentInstanceID == 0 ? "%" : "") + q + "%"); // MSSQL sets lower bound at ~3200 instance - useless for search

			parameters.Add("@InstanceID", Instance.CurrentInstanceID);

			// A single word is also matched against email, first and last name. With a space,
			// "John Sm" also matches FirstName 'John' with LastName starting 'Sm'; any third word
			// is ignored.
			if (!q.Contains(' '))
			{
				// This closing parenthesis ends the OR group opened in the base query.
				sql += " OR hdUsers.Email LIKE @Name OR hdUsers.FirstName LIKE @Name OR hdUsers.LastName LIKE @Name ) ";
			}
			else
			{
				sql += " OR (hdUsers.FirstName = @Name1 AND hdUsers.LastName LIKE @Name2) ) ";
				parameters.Add("@Name1", q.Split(' ')[0]);
				parameters.Add("@Name2", q.Split(' ')[1] + "%");
			}

			if (categoryId != 0)
			{
				sql += " AND (hdUsers.IsAdministrator=1 OR hdUsers.UserID IN (SELECT UserID FROM hdCategoryPermissions WHERE CategoryID=@categoryId)) ";
				parameters.Add("@categoryId", categoryId);
			}
			else if (allTechs)
			{
				sql += " AND (hdUsers.IsAdministrator=1 OR EXISTS (SELECT UserID FROM hdCategoryPermissions WHERE UserID=hdUsers.UserID)) ";
			}


			// limit search to own company as end user
			if (!UserUtils.IsCurrentUserTech() && !ADUtils.IsWindowsAuthentication())
			{
				int? cid = UserUtils.CurrentUserInfo.CompanyId;

				if (cid != null)
				{
					sql += " AND hdUsers.CompanyID=@CompanyID ";
					parameters.Add("@CompanyID", cid);
				}
				else
				{
					// An end user with no company gets an empty response instead of results.
					response.Write(string.Empty);
					response.End();
					return;
				}
			}

			sql += " ORDER BY hdUsers.UserName";

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				foreach (var user in cn.Query(sql, parameters))
				{
					var company = user.CompanyName as string;

					if (!string.IsNullOrWhiteSpace(company))
					{
						company = " (" + company + ")";
					}

					var name = UserUtils.GetUserFullName(user.UserName, user.FirstName, user.LastName, true) + company;

					// Pipes in the name become spaces, because the pipe separates the name from
					// the ID.
					response.Write((name).Replace('|', ' ') + "|" + user.UserID + "\r\n");
				}
				return;
			}
		}
		public bool IsReusable
		{
			get
			{
				return true;
			}
		}
	}
}
