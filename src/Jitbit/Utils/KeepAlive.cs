using System;
using System.Threading;

namespace Jitbit.Utils;

/// <summary>
/// Requests the app's own URL every few minutes so the web server does not shut the idle app down,
/// which would stop the background jobs.
/// </summary>
public static class KeepAlive
{
	private static Timer _timer;

	public static bool IsKeepingAlive => _timer != null;

	public static void Start(string url)
	{
		var timer = new Timer(async _ =>
		{
			try
			{
				await JitbitHttpClient.SendAsync(new HttpMessage { RequestUri = new Uri(url) }, 30_000);
			}
			catch (Exception ex)
			{
				ExceptionHandler.LogDebugInfo("KeepAlive ping failed: " + ex.Message);
			}
		}, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));

		if (Interlocked.CompareExchange(ref _timer, timer, null) != null)
			timer.Dispose();
	}
}
