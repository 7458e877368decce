/*
 * Serves the configured favicon bytes as PNG, cacheable by the browser for one day. Any request
 * carrying If-Modified-Since gets a 304 without a body, whatever its date. Otherwise the stored
 * image is written, or an empty 200 response is sent when none is set.
 */
using System;
using System.Web;
using System.Web.SessionState;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    public class FaviconImage : IHttpHandler, IReadOnlySessionState
    {
        public void ProcessRequest(System.Web.HttpContext context)
        {
            context.Response.ContentType = "image/png";
            // Private caching with a one-day max age and a matching Expires lets the browser keep
            // the icon for a day.
            context.Response.Cache.SetCacheability(HttpCacheability.Private);
            context.Response.Cache.SetMaxAge(new TimeSpan(1, 0, 0, 0));
            context.Response.Cache.SetExpires(DateTime.Now.AddDays(1));
            context.Response.ContentType = "image/png";
            
            if(!string.IsNullOrEmpty(context.Request.Headers["If-Modified-Since"]))
            {
                context.Response.StatusCode = 304;
                context.Response.StatusDescription = "Not Modified";
            }
            else
            {
                if (Settings.This.FaviconImage != null)
                {
                    byte[] imageContents = Settings.This.FaviconImage;
                    context.Response.OutputStream.Write(imageContents, 0, imageContents.Length);
                }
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
