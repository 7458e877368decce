using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Resources;
using Jose;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;

using HelpDesk.BusinessLayer;
using HelpDesk.Resources;
using Jitbit.Utils;
using MimeKit;
using System.IO.Compression;

namespace HelpDesk.Controllers
{
	[Authorize]
	public partial class FileController : BaseController
	{
		public FileController(HdSettingsService hdSettingsService) : base(hdSettingsService) { }

		private static FastCache<string, ConcurrentList<FileAttachment>> _filesUploadCache = new(10000);
		private static byte[] _gifEmpty =
		[
			0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 0x01, 0x00, 0x01, 0x00, 0x80, 0x00, 0x00, 0xff, 0xff, 0xff, 0x00, 0x00,
			0x00, 0x21, 0xf9, 0x04, 0x01, 0x00, 0x00, 0x00, 0x00, 0x2c, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00,
			0x00, 0x02, 0x02, 0x44, 0x01, 0x00, 0x3b
		];

		// A file outside the public KB: an asset's file for a tech, a file of the live chat the widget's client is in,
		// a file of a shared ticket, or of a ticket the current user may view.
		private bool MayGetTicketOrAssetFile(FileAttachment att)
		{
			string widgetClientId = Request.Cookies["widgetClientId"] ?? "";
			// Cheap checks come first. || stops at the first one that grants access.
			return (att.AssetID.HasValue && UserUtils.IsCurrentUserTech()) || (HelpdeskSignalrHub.IsCurrentlyInChat(att.IssueID) && APIController.CheckSignalrAccess(widgetClientId, att.IssueID)) || TicketUtils.IsTicketShared(att.IssueID) || CheckTicketViewPermissionsForCurrentUserId(att.IssueID);
		}

		[AllowAnonymous]
		[LastModifiedNever]
		public async Task<IActionResult> Get(int id = 0) //attachment ID
		{
			if (id == 0) //old emails can have 0 as attachmentID
				return Empty;

			var att = await Attachments.GetAttachmentAsync(id, CurrentInstanceID); //not use disreal so Preview can display an image in FastPopup

			if (att == null)
				return NotFound();

			// Files of an existing KB article need no login.
			bool noAuthRequired = KBUtils.ArticleIdExists(att.IssueID, CurrentInstanceID, User);

			if (!noAuthRequired && !MayGetTicketOrAssetFile(att))
			{
				return Challenge(); //login
			}
			else
			{
				if (!String.IsNullOrEmpty(att.GoogleDriveUrl))
				{
					return Redirect(att.GoogleDriveUrl);
				}

				if (Attachments.SaveToS3 && Startup.StaticConfiguration["AttachmentsProxy"] != null)
				{
					//generate one-time access to S3
					var s3path = Attachments.GetS3FilePath(att);
					var dict = new Dictionary<string, object>()
					{
						["s3path"] = s3path,
						["linkInHd"] = Request.GetDisplayUrl()
					};

					// The JWT exp claim is Unix seconds; the int cast holds until 2038.
					dict.Add("exp", (int)DateTimeUtils.GetUnixEpoch(DateTimeUtils.Trim
						(DateTime.UtcNow.AddMinutes(3), TimeSpan.TicksPerSecond * 600))); //10 minutes

					var token = JWT.Encode(dict, Encoding.ASCII.GetBytes(Startup.StaticConfiguration["AttachmentsProxySecret"]), JwsAlgorithm.HS256);
					var url = Startup.StaticConfiguration["AttachmentsProxy"].TrimEnd('/') + "/getfile/" + token;
					return Redirect(url);
				}

				// Combined with LastModifiedNever, a later request carrying this date as
				// If-Modified-Since gets 304.
				Response.Headers.Append("Last-Modified", DateTime.UtcNow.AddDays(-1).ToString("R")); // it's important that someone could get one file from the same thread a day later

				// Only an anonymous reader of a KB file gets a public, shared-cache response.
				// Anything fetched with a login stays private.
				if (noAuthRequired && !User.Identity.IsAuthenticated) //guard from caching private images
				{
					//10 days (10*60*60*24)
					Response.Headers.Append("Cache-Control", "public,max-age=864000");
				}
				else
				{
					//10 days (10*60*60*24)
					Response.Headers.Append("Cache-Control", "private,max-age=864000");
				}


				// HTML, SVG and unknown types are sent as downloads so the browser doesn't render
				// them. nosniff below stops it from guessing another type.
				var contentType = MimeTypes.GetMimeType(att.FileName);
				//force download of HTML,weird content types and scripts
				if (contentType == "application/octet-stream" || contentType == "image/svg+xml" ||
				    contentType == "text/html")
				{
					Response.Headers.Append("Content-Disposition", new ContentDispositionHeaderValue("attachment")
					{
						FileNameStar = att.FileName,
					}.ToString());
				}
				else
				{
					Response.Headers.Append("Content-Disposition", new ContentDispositionHeaderValue("inline")
					{
						FileNameStar = att.FileName,
					}.ToString());
				}

				Response.Headers.Append("X-Content-Type-Options", "nosniff");

				try
				{
					return File(await att.GetStream(), contentType);
				}
				catch
				{
					// Drops the Cache-Control and Content-Disposition set above, so the error text
					// is neither cached for ten days nor offered as a download.
					Response.Headers.Clear();
					Response.StatusCode = 404;

					return Content(
						"404: Error reading file data",
						"text/html");
				}
			}
		}

		[LastModifiedNever]
		[AllowAnonymous] // for public KB archives
		public async Task GetAllTicketFiles(int id = 0, string proxySecret = null) //ticket ID
		{
			if (id == 0) //old emails can have 0 as attachmentID
				return;

			// A null proxySecret means the browser is calling, so it is sent to the proxy. The
			// proxy calls back with the secret and this branch is skipped, so the zip is streamed
			// from here.
			if (proxySecret == null && Attachments.SaveToS3 && Startup.StaticConfiguration["AttachmentsProxy"] != null)
			{
				//generate one-time access to S3
				var dict = new Dictionary<string, object>()
				{
					["linkInHd"] = Request.GetDisplayUrl(),
					["exp"] = (int)DateTimeUtils.GetUnixEpoch(DateTimeUtils.Trim
						(DateTime.UtcNow.AddMinutes(3), TimeSpan.TicksPerSecond * 600)) //10 minutes
				};
				var token = JWT.Encode(dict, Encoding.ASCII.GetBytes(Startup.StaticConfiguration["AttachmentsProxySecret"]), JwsAlgorithm.HS256);

				Response.Redirect(Startup.StaticConfiguration["AttachmentsProxy"].TrimEnd('/') + "/getticketfiles/" + token);
				return;
			}

			// The non-null test stops a request without proxySecret from matching when no secret
			// is configured, since null would equal null.
			if ((proxySecret == Startup.StaticConfiguration["AttachmentsProxySecret"] && Startup.StaticConfiguration["AttachmentsProxySecret"] != null) ||
				CheckTicketViewPermissionsForCurrentUserId(id))
			{
				var files = Attachments.GetTicketAttachments ( id, 0, User.IsTech ); // Don't use DisRe, or it will mess up approvals

				if (files.Count == 0)
					return;

				Response.ContentType = "application/zip";
				Response.Headers.Append("Content-Disposition", "attachment;filename=Attachments.zip");

				// leaveOpen keeps the response body open after the archive is disposed. Disposing
				// still writes the zip's central directory. Headers are set first because they go
				// out with the first body write.
				using (var z = new ZipArchive(Response.BodyWriter.AsStream(), ZipArchiveMode.Create, leaveOpen: true))
				{
					foreach (var f in files)
					{
						using var fs = await f.GetStream();
						if (fs != null)
						{
							// Two attachments with the same FileName give two entries of that
							// name. Attachments whose stream is null get no entry.
							var file = z.CreateEntry(f.FileName, CompressionLevel.Fastest);
							using (var zipStream = file.Open())
							{
								await fs.CopyToAsync(zipStream);
							}
						}
					}
				}
			}
		}

		[AllowAnonymous]
		[LastModifiedNever]
		//generates tiny thumbnail preview
		public async Task<IActionResult> Thumbnail(int id = 0) //attachment ID
		{
			if (id == 0) //old emails can have 0 as attachmentID
				return Empty;

			ThumbnailImage thumbnail = null;
			var att = await Attachments.GetAttachmentAsync(id, CurrentInstanceID);

			// A missing attachment isn't a 404. It falls through to the default icon.
			if (att != null && !KBUtils.ArticleIdExists(att.IssueID, CurrentInstanceID, User) && !MayGetTicketOrAssetFile(att))
				return Challenge(); //login

			// The limit is 1,000,000 bytes. Any read or resize error is swallowed and the default
			// icon is sent instead.
			if (att != null && att.FileSize< 1*1000*1000) // Don't attempt to display images larger than 1 megabyte.
			{
				try
				{
					using (var imgStream = await att.GetStream())
						thumbnail = await ThumbnailImage.CreateThumbnail(imgStream, 100, 60);
				}
				catch { }
			}

			if (thumbnail == null)
			{
				return RedirectPermanent(Url.ContentCDN("~/images/icon_img.png"));
			}

			return File(thumbnail.ImageData, thumbnail.ContentType);
		}

		//this is the action used to upload an attachments in the TicketNew.cshtml, for TicketRequest and TicketChild.

		[AllowAnonymous]
		[RequestSizeLimit(200_000_000)]
		[RequestFormLimits(MultipartBodyLengthLimit = 200_000_000)]
		public async Task FileUpload(string key)
		{
			if (!Request.HasFormContentType)
				return;

			//Grows the result body adding a new file attachment
			if (Jitbit.Utils.Instance.IsMultiInstanceApp && CurrentInstanceID != 58583 && Request.ContentLength > 50_000_000)
			{
				Response.StatusCode = 413; //request entity too large - based on firefox status code https://developer.mozilla.org/en-US/docs/Web/HTTP/Status/413
				return;
			}

			var newAttached = await GetAttachmentFromPostedFiles(Request.Form.Files);

			// Every upload under one key adds to the same list, which lives 15 minutes. GetOrAdd
			// lets concurrent uploads share it.
			_filesUploadCache.GetOrAdd(key,
				_ => new ConcurrentList<FileAttachment>(),
				TimeSpan.FromMinutes(15)).AddRange(newAttached);
		}

		[AllowAnonymous]
		public void RemoveFileUpload(string name, string key)
		{
			if (key == null)
				return;

			if (_filesUploadCache.TryGet(key, out var cachedAtts))
			{
				// Removes every cached file with that name, so all duplicates go at once.
				cachedAtts.RemoveAll ( f => f.FileName == name );
			}
		}
		public static FastCache<string, ConcurrentList<FileAttachment>> FilesUploadCache => _filesUploadCache;

		[GeneratedRegex("</?script[^>]*>")]
		private static partial Regex ScriptRegex();

		[AllowAnonymous]
		[LastModifiedNever]
		public IActionResult CustomJs(int id = 0) // this receives instance ID (id is a reseved string for Angular routing, ha)
		{
			var js = Settings.Get(id).CustomJS;
			if (String.IsNullOrWhiteSpace(js))
				return Empty;

			//4.83 we're adding support for <script> tags anyway
			if (js.EndsWith("</script>"))
				js = ScriptRegex().Replace(js, "");

			Response?.Headers.Append("Last-Modified", DateTime.UtcNow.AddDays(-1).ToString("R"));
			Response?.Headers.Append("Cache-Control", "private,max-age=864000");

			return Content(
				js
				,
				"text/javascript");
		}

		[AllowAnonymous]
		[LastModifiedNever]
		public IActionResult LangStringsJson(string l = "en-US")
		{
			if (String.IsNullOrEmpty(l) || l.Length > 10)
				return Empty;

			Response.Headers.Append("Cache-Control", "public,max-age=864000");

			var json = new StringBuilder();
			json.Append("var _langStrings={");

			// Keys come from the invariant set. Values are looked up in the requested culture, so
			// each key appears once.
			var textResources = LangStrings.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true);
			var culture = CultureInfo.CreateSpecificCulture(l);

			foreach (System.Collections.DictionaryEntry textResource in textResources)
			{
				json.Append(textResource.Key?.ToString() + ":'" + LangStrings.ResourceManager.GetString(textResource.Key.ToString(), culture).ToString()
					.Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "") + "',");
			}

			json.Length--; //this will remove last char ("," added at the end of each key) 
			json.Append('}');

			return Content(json.ToString(), "application/javascript");
		}

		enum LogoOrFavicon
		{
			Logo,
			Favicon
		}

		[AllowAnonymous]
		[LastModifiedNever]
		public IActionResult FaviconImage(int id = -1) // id = instance ID
		{
			if (id == -1)
			{
				id = CurrentInstanceID;
			}

			return GetLogoOrFavicon(LogoOrFavicon.Favicon, id);
		}

		[AllowAnonymous]
		[LastModifiedNever]
		public IActionResult LogoImage(int id = -1) // id = instance ID
		{
			if (id == -1)
			{
				id = CurrentInstanceID;
			}

			return GetLogoOrFavicon(LogoOrFavicon.Logo, id);
		}

		private IActionResult GetLogoOrFavicon(LogoOrFavicon type, int instanceId)
		{
			Response.Headers.Append("Cache-Control", "private,max-age=86400");

			//it's cached on repo level, no need for memory cache
			var s = Settings.Get(instanceId);
			var imgBytes = (type == LogoOrFavicon.Favicon) ? s.FaviconImage : s.LogoImage;


			//image is not set
			if (imgBytes == null)
			{
				return File(_gifEmpty, "image/gif");
			}

			//resize large image
			if (imgBytes != null && imgBytes.Length > 70000)
			{
				var result = ThumbnailImage.ResizeAndCompress(new MemoryStream(imgBytes), 256);
				if (result == null)
				{
					//resize failed, image is corrupted, remove it
					if (type == LogoOrFavicon.Favicon)
						s.FaviconImage = null;
					else
						s.LogoImage = null;
					s.UpdateSettings();
					return File(_gifEmpty, "image/gif");
				}

				//resize feels like success
				if (type == LogoOrFavicon.Favicon)
					s.FaviconImage = result.ImageData.ToArray();
				else
					s.LogoImage = result.ImageData.ToArray();
				s.UpdateSettings();
				return File(result.ImageData, result.ContentType);
			}

			// Anything not detected as JPEG is labelled PNG.
			return File(imgBytes, imgBytes.IsJpeg() ? "image/jpeg" : "image/png");
		}

		[LastModifiedNever]
		public IActionResult EmlViewer(int id)
		{
			return View(id);
		}

		[LastModifiedNever]
		public async Task<IActionResult> EmlViewerIframe(int id) //attachment ID of the EML file
		{
			if (id == 0)
				return Empty;

			//get the attachment first, then check if the user can look at the ticket
			var att = await Attachments.GetAttachmentAsync(id, CurrentInstanceID);

			if (att == null)
			{
				return NotFound();
			}

			// The extension check is case-sensitive, so ".EML" is rejected.
			if (!att.FileName.EndsWith(".eml"))
				return NotFound();

			// Only ticket view rights apply here. The KB, asset and chat rules used by Get do not.
			if (!CheckTicketViewPermissionsForCurrentUserId(att.IssueID))
				return Challenge(); //login

			using var fs = await att.GetStream();
			var msg = await MimeMessage.LoadAsync(fs);

			return View(msg);
		}

		//public tagsearch
		[AllowAnonymous]
		public IActionResult TagSearch(string q)
		{
			if (String.IsNullOrEmpty(q))
				return Empty;


			var results = TagUtils.TagSearch(q, CurrentInstanceID);

			//format: name+tagid+newline+name+tagid+newline....
			var text = new StringBuilder();
			foreach (var r in results)
				text.Append(r.Name + "|" + r.TagID + "\r\n");

			return Content(text.ToString());
		}

		[AllowAnonymous]
		[Route("Error")]
		public IActionResult Error() => View();

		[AllowAnonymous]
		public IActionResult UserAvatar(int id, string email, bool isTech = false)
		{
			var avaiarImage = UserUtils.GetAvatarImageFromDB(id);
			if (avaiarImage.ImageUrl != null)
				return Redirect(avaiarImage.ImageUrl);

			// Empty image data counts as no image and falls back to GetAvatarUrl.
			if (avaiarImage.ImageData != null) // ImageData is null for "/User/UserAvatar/13655?v=xxxxxfdsfsdfsdf" when ticket Change is Saved 
				if(avaiarImage.ImageData.Length > 0) // crash guard
					return File(avaiarImage.ImageData, avaiarImage.ImageData.IsJpeg() ? "image/jpeg" : "image/png");

			return Redirect(UserUtils.GetAvatarUrl(id, email, isTech, Url));
		}
	}
}
