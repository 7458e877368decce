/*
 * Appends a version query to local .js and .css paths so that a change in file size between runs
 * yields a new URL, memoizing each result for the process lifetime.
 */
using Microsoft.AspNetCore.Hosting;
using System;
using System.Collections.Concurrent;

namespace Jitbit.Utils;

public class StaticCacheBuster
{
	private IWebHostEnvironment _webHostEnvironment;
	private ConcurrentDictionary<string, string> _cache = new ();

	public StaticCacheBuster(IWebHostEnvironment env)
	{
		_webHostEnvironment = env;
	}

	//~/js/file1.js => ~/js/file1.js?v=123213123
	public string AddVersionToPath(string tildePath)
	{
		// Null, non-tilde or other paths pass through; the extension check is case-sensitive, so
		// ".JS" is not versioned.
		if (tildePath == null ||
			!tildePath.StartsWith('~') ||
			(!tildePath.EndsWith(".js", StringComparison.Ordinal) && !tildePath.EndsWith(".css", StringComparison.Ordinal)))
		{
			return tildePath;
		}

		//BEWARE: caching is intentionally forever
		return _cache.GetOrAdd(tildePath, s =>
		{
			//when running locally or in multi-tenant mode this path is under "/wwwroot" folder
			string relativePath = tildePath[1..];
			var file = _webHostEnvironment.WebRootFileProvider.GetFileInfo(relativePath);

			if (!file.Exists && relativePath.StartsWith("/Views", StringComparison.Ordinal))
				file = _webHostEnvironment.ContentRootFileProvider.GetFileInfo(relativePath);

			// A 5120-byte "~/js/app.js" becomes "~/js/app.js?v=5120"; a missing file is cached
			// unversioned.
			return file.Exists ? $"{tildePath}?v={file.Length}" : tildePath;
		});
	}
}
