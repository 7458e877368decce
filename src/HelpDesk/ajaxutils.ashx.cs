/*
 * Handler that only marks the response as already expired and writes no content.
 */
using System.Web;
using System.Web.SessionState;

namespace HelpDesk
{
	public class ajaxutils : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
	{
		public void ProcessRequest(HttpContext context)
		{
			context.Response.Expires = -1;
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
