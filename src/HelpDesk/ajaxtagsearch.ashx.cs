/*
 * Suggests tags in the current instance whose name begins with the trimmed q parameter, writing up
 * to 20 "Name|TagID" lines mapped through the Tag type.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Data.SqlClient;
using Dapper;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    public class ajaxtagsearch : IHttpHandler, IReadOnlySessionState
    {
        public void ProcessRequest(System.Web.HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            response.Expires = -1;

            string s = request.QueryString["q"];
            if (string.IsNullOrEmpty(s)) return;
            s = s.Trim();
            if (s.Length < 1) return;

            using (SqlConnection conn = Jitbit.Utils.DBUtils.GetNewConnection())
            {
                conn.Open();

                var results =conn.Query<HelpDesk.BusinessLayer.Tag>("SELECT TOP 20 TagID, Name FROM hdTags WHERE InstanceID=@InstanceID AND Name LIKE @Name", new { InstanceID = Jitbit.Utils.Instance.CurrentInstanceID, Name = s + "%" });

                // Dapper buffers query results by default, so closing the connection before the
                // loop still leaves every row available.
                conn.Close();

                foreach (var record in results)
                {
                    response.Write(record.Name + "|" + record.TagID + "\r\n");
                }

            }

           }

        public bool IsReusable
        {
            get
            {
                // The handler keeps no per-request fields, so one instance can serve many
                // requests.
                return true;
            }
        }
    }
}
