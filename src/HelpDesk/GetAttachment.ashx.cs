/*
 * Streams an attachment's bytes for the FileID query value within the current instance, after
 * checking the caller may see it. A bad id or an attachment without data gets 404, any request
 * carrying If-Modified-Since gets 304 straight away, and a caller without access is sent to the
 * login page. Images and PDFs are served inline, everything else as a download.
 */
using System;
using System.Web;
using System.Web.Caching;
using System.Web.SessionState;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System.Web.Security;

namespace HelpDesk
{
	/// <summary>
	/// Summary description for GetAttachments.
	/// </summary>
	public class GetAttachment : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
	{
		private int _fileID;

		public void ProcessRequest(HttpContext context)
		{
			//parse fileid
			if (!int.TryParse(context.Request.QueryString["FileID"], out _fileID))
			{
				context.Response.StatusCode = 404;
				return;
			}

			//use thing from cache
			if (!string.IsNullOrEmpty(context.Request.Headers["If-Modified-Since"]))
			{
				context.Response.StatusCode = 304;
				context.Response.StatusDescription = "Not Modified";
				return;
			}
			
			var attachment = Attachments.GetAttachment(_fileID, Jitbit.Utils.Instance.CurrentInstanceID);

			if (attachment == null || attachment.FileData == null)
			{
				context.Response.StatusCode = 404;
				return;
			}

			string contentType = GetContentType(attachment.FileName);

            // Access is allowed under Windows authentication, when KBUtils.ArticleIdExists accepts
            // the IssueID, or when the current user may view that ticket.
            if (ADUtils.IsWindowsAuthentication() || KBUtils.ArticleIdExists(attachment.IssueID) || TicketUtils.CheckTicketViewPermissionsForCurrentUserId(attachment.IssueID))
			{
				//set output headers
				context.Response.Cache.SetExpires(DateTime.Now.AddDays(TotalDays));
				// Last-Modified is set a day back, so the browser's later requests carry
				// If-Modified-Since and hit the 304 branch above.
				context.Response.Cache.SetLastModified(DateTime.Now.AddDays(-1));
				context.Response.Cache.SetMaxAge(TimeSpan.FromDays(TotalDays));
				context.Response.Cache.SetCacheability(HttpCacheability.Private);
				context.Response.Cache.SetValidUntilExpires(false);
				context.Response.ContentType = contentType;

				if (contentType == "application/octet-stream")
				{
					context.Response.AppendHeader("Content-Disposition", "attachment;filename=\"" + attachment.FileName + "\";");
				}
				else
				{
					context.Response.AppendHeader("Content-Disposition", "inline;filename=\"" + attachment.FileName + "\";");
				}
				context.Response.AddHeader("Content-Length", attachment.FileData.Length.ToString());
				context.Response.BinaryWrite(attachment.FileData);
			}
			else
			{
				//not logged in. we redirect the user to the login page   
				FormsAuthentication.RedirectToLoginPage();
			}
		}


		public static string GetContentType(string filename)
		{
			// Takes the text after the last dot, lower-cased: "Scan.PDF" gives "pdf"; a name with
			// no dot is used whole and so falls to the default.
			string extension = filename.Substring(filename.LastIndexOf(".") + 1).ToLower();
			switch (extension)
			{
				case "png":
					return "image/png";
				case "jpg":
					return "image/jpeg";
				case "jpeg":
					return "image/jpeg";
				case "gif":
					return "image/gif";
				case "pdf":
					return "application/pdf";

				default:
					return "application/octet-stream";
			}
		}
		
		private const double TotalDays = 10;

		public bool IsReusable
		{
			get
			{
				return true;
			}
		}
	}
}
