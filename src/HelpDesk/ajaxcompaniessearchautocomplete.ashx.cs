/*
 * Returns up to 20 companies in the current instance whose name starts with the trimmed q
 * parameter, one "Name|CompanyID" line each. Queries shorter than two characters after trimming
 * produce an empty body, unlike the asset and tag lookups, which accept one.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Data.SqlClient;
using Jitbit.Utils;

namespace HelpDesk
{
    public class ajaxcompaniessearchautocomplete : IHttpHandler, IReadOnlySessionState
    {
        public void ProcessRequest(System.Web.HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            response.Expires=-1;

            string s = request.QueryString["q"];
            if (string.IsNullOrEmpty(s)) return;
            s = s.Trim();
            // For example, q=" a " trims to "a" and is rejected, while "ac" is searched as "ac%".
            if (s.Length < 2) return;
            
            SqlCommand cmd = DBUtils.GetNewCommandObject();
            
            cmd.Connection.Open();
            
            cmd.CommandText = "SELECT TOP 20 Name, CompanyID FROM hdCompanies\r\n"+
                "                WHERE InstanceID=@InstanceID\r\n"+
                "                AND (Name LIKE @Name)";
            cmd.Parameters.AddWithValue("@InstanceID", Instance.CurrentInstanceID);
            cmd.Parameters.AddWithValue("@Name", s + "%");
            
            // Rows are written while the reader is still open, so the connection is closed only
            // after the loop.
            SqlDataReader reader = cmd.ExecuteReader();
            
            while (reader.Read())
            {
                    response.Write(reader["Name"] +"|"+ reader["CompanyID"] + "\r\n");
            }
            
            reader.Close();
            
            cmd.Connection.Close();
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
