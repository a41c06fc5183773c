using System.Collections.Concurrent;
using Zalralix.Services;
using Zalralix.Services.Intents.Navigation;

namespace Zalralix.Services.Intents.Workflows;

/// <summary>Opens — or re-uses — measurement-table windows.</summary>
/// <remarks>
/// The intent pipeline runs on a background thread, so two commands asking for the same table at
/// roughly the same time must not open two windows — the first opens it, the others wait for it.
/// </remarks>
public sealed class TableWindows : ITableWindows
{
    /// <summary>The kind every table window registers.</summary>
    public const string Kind = "measurement";

    /// <summary>Generous — opening a table re-reads its measurements.</summary>
    private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Each poll looks the window up afresh in the surface list; the 30 s timeout bounds the number
    /// of polls at about 300.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// One entry per bundle id while an open is in flight, compared ordinally; entries are removed
    /// when their open finishes or fails.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<NavigationSurface>>> _opening = new(StringComparer.Ordinal);

    private INavigationSurfaces _surfaces;
    private IMeasurementService _measurements;

    public TableWindows(INavigationSurfaces surfaces, IMeasurementService measurements)
    {
        _surfaces = surfaces;
        _measurements = measurements;
    }

    public NavigationSurface Find(string bundleId) =>
        _surfaces.Surfaces.FirstOrDefault(surface => surface.Kind == Kind && surface.SessionKey == bundleId);

    public async Task<NavigationSurface> Open(string bundleId, string title, CancellationToken cancellationToken)
    {
        return (await Reach(bundleId, title, null, cancellationToken)).Surface;
    }

    /// <summary>
    /// The flag in the result is true only for the caller whose Lazy won the race and so started
    /// the open; callers that joined an open already running get false.
    /// </summary>
    public async Task<TableWindow> Reach(string bundleId, string title, string selectMeasurementId, CancellationToken cancellationToken)
    {
        var open = Find(bundleId);
        if (open != null)
        {
            return new TableWindow(open, false);
        }

        Lazy<Task<NavigationSurface>> opening = null;
        // The factory captures its own Lazy, so the cleanup removes this exact entry and never one
        // added later for the same bundle.
        opening = new Lazy<Task<NavigationSurface>>(() => OpenAndWait(bundleId, title, selectMeasurementId, opening));
        // Only the Lazy that wins GetOrAdd ever runs its factory; losing Lazies are dropped
        // unevaluated, so the table opens once.
        var shared = _opening.GetOrAdd(bundleId, opening);
        // Cancelling stops only this caller's wait; the shared open keeps running for the others.
        return new TableWindow(await shared.Value.WaitAsync(cancellationToken), ReferenceEquals(shared, opening));
    }

    /// <summary>Opens the table and waits until its window is up. Every caller that needs to wait for
    /// a table to be open shares this one task.</summary>
    private async Task<NavigationSurface> OpenAndWait(string bundleId, string title, string selectMeasurementId, Lazy<Task<NavigationSurface>> entry)
    {
        try
        {
            // A selectMeasurementId from a caller that joined an open already running is not
            // applied, because only the first caller's arguments reach this call.
            await _measurements.OpenMeasurement(bundleId, title, null, false, selectMeasurementId);

            using var timeout = new CancellationTokenSource(OpenTimeout);
            while (true)
            {
                var surface = Find(bundleId);
                if (surface != null)
                {
                    return surface;
                }

                // When the timeout fires, Task.Delay throws OperationCanceledException, which the
                // catch below turns into a TimeoutException.
                await Task.Delay(PollInterval, timeout.Token);
            }
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException($"The table '{title ?? bundleId}' did not open within {OpenTimeout.TotalSeconds:N0} s.");
        }
        finally
        {
            // Removing by key and value leaves a newer entry for the same bundle in place.
            _opening.TryRemove(new KeyValuePair<string, Lazy<Task<NavigationSurface>>>(bundleId, entry));
        }
    }
}
