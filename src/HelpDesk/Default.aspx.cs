/*
 * Hands this page's request to MVC: a transfer to the Tickets Index route under the integrated
 * pipeline, or routing from the application root in classic mode.
 */
using System;
using System.Web;

namespace HelpDesk
{
    public class Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (System.Web.HttpRuntime.UsingIntegratedPipeline)
            {
                var url = new System.Web.Mvc.UrlHelper(Request.RequestContext).RouteUrl(new {controller = "Tickets", action = "Index" });

                // The request is re-executed at the routed URL without preserving the posted form.
                System.Web.HttpContext.Current.Server.TransferRequest(url, false);
            }
            else 
            {
                // strip the original URL back down to "~/", and then start routing...
                System.Web.HttpContext.Current.RewritePath(Request.ApplicationPath);
                // Classic mode cannot transfer, so the MVC handler runs inline on the rewritten
                // path.
                IHttpHandler httpHandler = new System.Web.Mvc.MvcHttpHandler();
                httpHandler.ProcessRequest(System.Web.HttpContext.Current);
            }
        }
    }
}
