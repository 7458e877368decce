/*
 * Answers autocomplete queries for assets whose model name starts with the trimmed q parameter,
 * within the current instance. Each match becomes one line, "model serial|ItemID", up to 20 lines.
 * An empty or blank query returns an empty body.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Data.SqlClient;
using Dapper;
using Jitbit.Utils;

namespace HelpDesk
{
    /// <summary>
    /// Assets autocomplete
    /// </summary>
    public class ajaxassetsearch : IHttpHandler, IReadOnlySessionState
    {
        public void ProcessRequest(System.Web.HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            // Expires of -1 marks the response as already stale, so repeated queries are not
            // served from cache.
            response.Expires=-1;

            string s = request.QueryString["q"];
            if (string.IsNullOrEmpty(s)) return;
            s = s.Trim();
            if (s.Length < 1) return;

            
            
            using (SqlConnection conn = DBUtils.GetNewConnection())
            {
                conn.Open();
                // Appending % gives a prefix match: q=" Lap " trims to "Lap" and matches "Laptop
                // X1" but not "Old Laptop".
                var results = conn.Query("SELECT TOP 20 ItemID, ModelName as Name, SerialNumber FROM hdAssets WHERE InstanceID=@InstanceID AND ModelName LIKE @Name", new { InstanceID = Instance.CurrentInstanceID, Name = s + "%" });
                conn.Close();

                foreach (var res in results)
                    response.Write(res.Name + " " + res.SerialNumber + "|" + res.ItemID + "\r\n");
            }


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
