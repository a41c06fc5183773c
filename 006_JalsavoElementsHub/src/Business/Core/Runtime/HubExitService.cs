using AutomaticInterface;
using Microsoft.Extensions.Hosting;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.ElementsHub.Business.Core.Runtime;

/// <summary>
/// Shuts the hub down on request, so the hosted services get to stop - in particular the runtime heartbeat,
/// which marks the instance as gone for the mobile companion. An exit requested over the API answers before
/// the shutdown is taken up, so a client reading its response still receives it.
/// </summary>
[GenerateAutomaticInterface]
public class HubExitService(IHostApplicationLifetime lifetime) : IHubExitService
{
    /// <summary>
    /// A quarter-second delay gives the API response time to reach the client before the host
    /// starts to stop.
    /// </summary>
    private static readonly TimeSpan _responseGrace = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Zero until the first request; Interlocked switches it to one exactly once, even if requests
    /// come in at the same time.
    /// </summary>
    private int _requested;

    /// <summary>
    /// Ignores repeated requests, so the second of two exit commands does not cut the first one's
    /// shutdown short.
    /// </summary>
    public bool RequestExit()
    {
        // Exchange returns the old value, so only the first caller sees zero and schedules the
        // stop.
        if (Interlocked.Exchange(ref _requested, 1) == 1)
        {
            // Returning false tells the caller that the exit was already under way.
            return false;
        }

        RLog.Info("Exit requested through the API.");

        // Not awaited, so RequestExit returns at once and the stop runs after the grace period on
        // the thread pool.
        Task.Delay(_responseGrace).ContinueWith(_ => lifetime.StopApplication(), TaskScheduler.Default);

        return true;
    }
}
