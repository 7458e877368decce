using System;
using System.Web;
using System.Web.SessionState;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
	/// <summary>
	/// Summary description for LogoImage.
	/// </summary>
	public class LogoImage : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
	{
		public void ProcessRequest(HttpContext context)
		{
			// Browsers may keep the logo for ten days; nocache=true skips these headers and the
			// content type.
			if (context.Request.QueryString["nocache"] != "true")
			{
				// Need to do caching, as this the img gets called A LOT when tech editing a ticket reply
				context.Response.Cache.SetCacheability(HttpCacheability.Private);
				context.Response.Cache.SetLastModified(DateTime.Now.AddDays(-1));
				context.Response.Cache.SetMaxAge(TimeSpan.FromDays(10));
				context.Response.Cache.SetExpires(DateTime.Now.AddDays(10));

				context.Response.Cache.SetValidUntilExpires(false);
				context.Response.ContentType = "image/png"; //tell the browser that the object returned is an image not a page
			}

			// With no stored logo the response body is empty.
			if (Settings.This.LogoImage != null)
			{
				byte[] image = Settings.This.LogoImage;
				context.Response.OutputStream.Write(image, 0, image.Length);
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
