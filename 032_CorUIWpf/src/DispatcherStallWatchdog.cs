/*
 * A background thread repeatedly queues an empty Input-priority operation on the dispatcher and
 * times it; a wait past the threshold logs a warning, then a recovery message once that probe
 * runs. Probing stops once dispatcher shutdown starts.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;

namespace CorUI.Wpf;

/// <summary>Reports UI-thread stalls by probing the dispatcher from a background thread.</summary>
public static class DispatcherStallWatchdog
{
    /// <summary>Pause between two probes of the dispatcher.</summary>
    static readonly TimeSpan ProbeInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Starts a background reporter only; the dispatcher itself remains unchanged.
    /// </summary>
    public static void Start(Dispatcher dispatcher, ILogger logger, TimeSpan? threshold = null)
    {
        var limit = threshold ?? TimeSpan.FromSeconds(2);
        new Thread(() => Watch(dispatcher, logger, limit))
        {
            // Background thread, so the watchdog does not keep the process alive after the UI
            // exits.
            IsBackground = true,
            Name = "UI stall watchdog",
        }.Start();
    }

    static void Watch(Dispatcher dispatcher, ILogger logger, TimeSpan threshold)
    {
        while (!dispatcher.HasShutdownStarted)
        {
            var stopwatch = Stopwatch.StartNew();
            var response = dispatcher.InvokeAsync(() => { }, DispatcherPriority.Input).Task;
            // WaitAny returns -1 on timeout; for example, a 3 s stall exceeds the default 2 s
            // limit.
            if (Task.WaitAny([response], threshold) < 0)
            {
                logger.LogWarning("UI thread has not responded for {Elapsed} ms.", stopwatch.ElapsedMilliseconds);
                // Waits without limit on the same probe, so a long stall logs one warning rather
                // than one per threshold period.
                Task.WaitAny([response]);
                if (response.IsCompletedSuccessfully)
                    logger.LogWarning("UI thread responding again after {Elapsed} ms.", stopwatch.ElapsedMilliseconds);
            }

            Thread.Sleep(ProbeInterval);
        }
    }
}
