/*
 * Serves a 100 by 60 PNG thumbnail of an attachment named by the FileID query value. Thumbnails
 * are built once and kept in the runtime cache under a key of instance and file id with a
 * 10-minute sliding expiry, then sent with a 10-day public client cache. A bad id, a missing
 * attachment or data that cannot be drawn ends in a 404, and any If-Modified-Since request gets
 * 304.
 */
using System;
using System.Web;
using System.Web.Caching;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
	public class imgthumbnail : IHttpHandler
	{
		public void ProcessRequest(HttpContext context)
		{
			int _fileID;
			HttpResponse r = context.Response;

			//parse fileid
			if (!int.TryParse(context.Request.QueryString["FileID"], out _fileID))
			{
				ErrorResult(r);
				return;
			}

			//use thing from cache
			if (!string.IsNullOrEmpty(context.Request.Headers["If-Modified-Since"]))
			{
				context.Response.StatusCode = 304;
				context.Response.StatusDescription = "Not Modified";
				return;
			}

			ThumbnailImage thumb;

			// The instance id keeps instances apart: instance 3, file 42 gives "Thumbnail3_42".
			string cacheKey = "Thumbnail" + Jitbit.Utils.Instance.CurrentInstanceID + "_" + _fileID;

			if (HttpRuntime.Cache[cacheKey] == null)
			{
				var attachment = Attachments.GetAttachment(_fileID, Jitbit.Utils.Instance.CurrentInstanceID);

				if (attachment == null)
				{
					ErrorResult(r);
					return;
				}

				thumb = CreateThumbnail(attachment.FileData, attachment.FileName, 100, 60);

				if (thumb == null)
				{
					ErrorResult(r);
					return;
				}

				HttpRuntime.Cache.Add(cacheKey, thumb, null, Cache.NoAbsoluteExpiration, new TimeSpan(0, 10, 0), CacheItemPriority.Normal, null);
			}
			else
			{
				thumb = (ThumbnailImage)HttpRuntime.Cache[cacheKey];	
			}	

			r.Cache.SetExpires(DateTime.Now.AddDays(TotalDays));
			r.Cache.SetLastModified(DateTime.Now.AddDays(-1));
			r.Cache.SetMaxAge(TimeSpan.FromDays(TotalDays));
			r.Cache.SetCacheability(HttpCacheability.Public);
			r.Cache.SetValidUntilExpires(false);
			r.ContentType = thumb.ContentType;

			r.BinaryWrite(thumb.ImageData);
		}

		private const double TotalDays = 10;

		private void ErrorResult(HttpResponse response)
		{
			response.Clear();
			response.StatusCode = 404;
			// End stops the response here, so nothing after the ErrorResult call is sent.
			response.End();
		}

		public bool IsReusable
		{
			get
			{
				return true;
			}
		}

		private class ThumbnailImage
		{
			public byte[] ImageData;
			public string ContentType;
		}

		//thumbnail generator
		static ThumbnailImage CreateThumbnail(byte[] imgData, string filename, int lnWidth, int lnHeight)
		{
			System.Drawing.Bitmap bmpOut = null;

			try
			{
				using (MemoryStream m = new MemoryStream())
				{
					m.Write(imgData, 0, imgData.Length);
				
					using (Bitmap bitmap = new Bitmap(m))
					{
						int lnNewWidth = 0;
						int lnNewHeight= 0;

						//*** If the image is smaller than a thumbnail just keep its size
						if (bitmap.Width <= lnWidth && bitmap.Height <= lnHeight)
						{
							lnNewWidth = bitmap.Width;
							lnNewHeight= bitmap.Height;
						}
						else if (bitmap.Width > bitmap.Height)
						{
							decimal lnRatio = (decimal)(lnWidth) / bitmap.Width;

							lnNewWidth = lnWidth;
							lnNewHeight= (int)((decimal)bitmap.Height * lnRatio);
						}
						else
						{
							decimal lnRatio = (decimal)lnHeight / (decimal)bitmap.Height;

							lnNewHeight = lnHeight;
							lnNewWidth = (int)((decimal)bitmap.Width * lnRatio);
						}

						// Create a new bitmap and draw the new image
						bmpOut = new Bitmap(lnWidth, lnHeight);
						System.Drawing.Graphics grfx = System.Drawing.Graphics.FromImage(bmpOut);
						grfx.Clear(Color.FromArgb(238, 238, 238));
						grfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bicubic;
						grfx.DrawImage(bitmap, (lnWidth - lnNewWidth) / 2, (lnHeight - lnNewHeight) / 2,
							lnNewWidth, lnNewHeight);

						// Save out to memory
						using (MemoryStream ms = new MemoryStream())
						{
							bmpOut.Save(ms, ImageFormat.Png);
							return new ThumbnailImage { ImageData = ms.ToArray(), ContentType = "image/png" };
						}
					}
				}
			}
			catch
			{
				return null;
			}
		}
	}
}
