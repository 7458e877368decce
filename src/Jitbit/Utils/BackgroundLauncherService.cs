/*
 * Lets code anywhere in the app start fire-and-forget work tied to the host's lifetime. The host
 * constructs the service, which publishes itself through a static field, and each queued item then
 * runs on the thread pool with the token of the shared cancellation source. StopAsync cancels that
 * source so running work can notice shutdown.
 */
using Microsoft.Extensions.Hosting;

namespace Jitbit.Utils;

/// <summary>
/// https://stackoverflow.com/questions/62848259/background-queued-service-.net-core-3-1
/// </summary>
public class BackgroundLauncherService : IHostedService
{
	private static BackgroundLauncherService _instance;
	private CancellationTokenSource _cts = new CancellationTokenSource();

	public BackgroundLauncherService()
	{
		_instance = this;
	}

	public Task StartAsync(CancellationToken stoppingToken) => Task.CompletedTask;

	/// <summary>
	/// Throws if the host has not yet constructed the service. Task.Run's task is discarded, so the
	/// caller never sees the work item's exceptions.
	/// </summary>
	public static void QueueBackgroundWorkItem(Action<CancellationToken> workItem)
	{
		if (_instance == null)
		{
			throw new Exception("BackgroundLauncherService not initialized");
		}

		Task.Run(() => workItem(_instance._cts.Token));
	}

	public static void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem)
	{
		if (_instance == null)
		{
			throw new Exception("BackgroundLauncherService not initialized");
		}

		Task.Run(async () => await workItem(_instance._cts.Token));
	}

	#pragma warning disable CA1822 //because method can't be static due to interface
	public Task StopAsync(CancellationToken stoppingToken)
	{
		ExceptionHandler.LogDebugInfo("Hosted service stopping");
		_cts.Cancel();
		return Task.CompletedTask;
	}

	public static CancellationToken AppIsStoppingToken => _instance._cts.Token;
	/// <summary>
	/// Yields false rather than throwing before the service exists.
	/// </summary>
	public static bool IsAppShuttingDown => _instance?._cts?.IsCancellationRequested == true;

	private static void TestShutdown() => _instance._cts.Cancel();
	/// <summary>
	/// Swaps in a fresh source, so tokens fetched afterwards are uncancelled again.
	/// </summary>
	private static void UntestShutdown()
	{
		_instance._cts.Dispose();
		_instance._cts = new CancellationTokenSource();
	}
}
