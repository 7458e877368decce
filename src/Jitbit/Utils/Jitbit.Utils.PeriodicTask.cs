/*
 * Runs named background jobs on a timer. Each tick hands the action to the background work queue,
 * but only if the previous run of that job has finished. A SemaphoreSlim with one slot, passed as
 * the timer state, enforces this. Errors are logged and reported, and cancellations are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using HelpDesk.Controllers;

namespace Jitbit.Utils
{
	public static class PeriodicTask
	{
		/// <summary>
		/// Holding each Timer here keeps a reference to it for as long as the dictionary lives.
		/// </summary>
		private static Dictionary<string, Timer> _scheduledActions = [];

		public static void Run(
			string name,
			Func<CancellationToken, Task> action,
			TimeSpan period,
			bool logEveryRun = true,
			TimeSpan initialDelay = default)
		{
			//periodic job with timer
			_scheduledActions.GetOrAdd(name,
				() => new Timer(state =>
				{
					var semaphore = (SemaphoreSlim)state!;
					// Wait(0) returns at once, so a tick that arrives while a run still holds the
					// slot is skipped rather than queued.
					if (semaphore.Wait(0))
					{
						BackgroundLauncherService.QueueBackgroundWorkItem(async token =>
						{
							if (logEveryRun)
								ExceptionHandler.LogDebugInfo(name + " job started");

							// A token already cancelled when the work item starts means the action
							// is not invoked.
							if (token.IsCancellationRequested)
								return;

							try
							{
								await action(token).ConfigureAwait(false);
								if (logEveryRun)
									ExceptionHandler.LogDebugInfo(name + " job finished");
							}
							catch (OperationCanceledException)
							{
								//app shutting down
							}
							catch (Exception exception)
							{
								ExceptionHandler.LogException("Error in scheduled job " + name, exception);
								ExceptionHandler.SendErrorReport(exception);
							}
							finally
							{
								// Releasing in finally frees the slot after both success and
								// failure, so the next tick can start a run.
								semaphore.Release();
							}
						});
					}
				},
				new SemaphoreSlim(1),
				initialDelay,
				period));
		}
	}
}
