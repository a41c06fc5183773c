using System.Collections.Concurrent;
using Zalralix.Services.Intents;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace Zalralix.Services.Intents.Devices;

/// <summary>
/// Measures on a device and appends the result to a bundle — connecting first whenever the
/// device has no connection yet. A connection can be silently re-established (a machine may
/// reconnect between two measurements), so the check is recomputed on every run.
///
/// A device serves one measurement at a time, and a result that no receiver is waiting for is
/// simply dropped — so two measurements against the same device must never overlap. The critical
/// section runs under that device's gate, whichever way the caller reaches it.
/// </summary>
public sealed class ConnectAndMeasureHandler : IntentHandler<ConnectAndMeasure>
{
    /// <summary>
    /// One gate per device identifier, shared across all handler instances; gates are never
    /// removed, so the map grows with each distinct identifier seen.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> DeviceGates
        = new(StringComparer.Ordinal);

    public static TimeSpan ResultTimeout { get; set; } = TimeSpan.FromMinutes(3);

    private readonly IElementsHubService hub;
    private readonly IMeasurementService measurements;

    public ConnectAndMeasureHandler(IElementsHubService hub, IMeasurementService measurements)
    {
        this.hub = hub;
        this.measurements = measurements;
    }

    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(ConnectAndMeasure intent, IntentContext context)
    {
        var reachable = await HubChecks.Reachable(hub, context.CancellationToken);
        if (reachable.Any(prerequisite => !prerequisite.Satisfied) || intent.BundleId is null)
            return reachable;

        var bundle = await measurements.GetMeasurementBundle(intent.BundleId);
        return bundle is not null
            ? reachable
            : [Prerequisite.Unmet("table", $"There is no table '{intent.BundleId}' in the open database.")];
    }

    protected override async Task RunAsync(ConnectAndMeasure intent, IntentContext context)
    {
        var gate = DeviceGates.GetOrAdd(intent.DeviceIdentifier, static _ => new SemaphoreSlim(1, 1));

        // Waiting honours cancellation, so a caller cancelled while queued never enters the
        // section and never releases a gate it does not hold.
        await gate.WaitAsync(context.CancellationToken);

        try
        {
            await MeasureAsync(intent, context);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task MeasureAsync(ConnectAndMeasure intent, IntentContext context)
    {
        // Recomputed on every run because a device can reconnect between measurements; a stale
        // answer would skip a needed connect.
        var connected = hub.ConnectedDevices.Any(device => device.Identifier == intent.DeviceIdentifier);

        if (!connected)
        {
            var connection = await context.RunAsync(new ConnectDevice(intent.DeviceIdentifier));
            if (!connection.Succeeded)
                throw new InvalidOperationException(connection.Reason
                    ?? $"Device '{intent.DeviceIdentifier}' could not be connected.");
        }

        // Continuations run asynchronously so the hub's event thread is not used to store the
        // result and write output.
        var completion = new TaskCompletionSource<ElementsHubMeasurementEventArgs>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        EventHandler<ElementsHubMeasurementEventArgs> received = (_, args) =>
        {
            // Results for other devices are ignored; only the first matching result completes the
            // wait, later ones are dropped by TrySetResult.
            if (string.Equals(args.DeviceIdentifier, intent.DeviceIdentifier, StringComparison.Ordinal))
                completion.TrySetResult(args);
        };

        // Subscribed before the trigger so a fast result cannot arrive before anyone is listening.
        hub.MeasurementReceived += received;

        // A device streams its measurement back over the channel it was connected on, and a machine
        // may hold several channels — so claim the receiver while a result is owed, or it is
        // handed to whichever receiver happens to be open. The claim is released once the wait ends.
        var claim = new object();
        HubReceiver.Claim(claim);

        ElementsHubMeasurementEventArgs result;

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
            // The timeout is linked to the caller's token, so either one ends the wait; the catch
            // below tells them apart.
            timeout.CancelAfter(ResultTimeout);

            await using var registration = timeout.Token.Register(() =>
                completion.TrySetCanceled(timeout.Token));

            context.Step($"trigger {intent.MeasurementKey} on {intent.DeviceIdentifier}");
            await hub.TriggerMeasurement(
                intent.DeviceIdentifier,
                intent.MeasurementKey,
                HubChecks.Parameters(intent.Parameters),
                context.CancellationToken);

            try
            {
                // A cancellation from the caller propagates as is; only the timer's cancellation
                // becomes a TimeoutException.
                result = await completion.Task;
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested
                && !context.CancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException(
                    $"Device '{intent.DeviceIdentifier}' did not return a measurement within {ResultTimeout.TotalSeconds:N0} s.");
            }
        }
        finally
        {
            // Unsubscribe and release run even on timeout or failure, so no handler or claim
            // outlives this measurement.
            hub.MeasurementReceived -= received;
            HubReceiver.Release(claim);
        }

        // Storing happens outside the try, after the receiver is released, so a slow database
        // write does not hold the claim.
        var bundleId = await Store(intent.BundleId, result.Measurement, context.CancellationToken);
        var latest = await Latest(bundleId, context.CancellationToken);

        context.Step($"stored in {bundleId}");
        context.Output["bundleId"] = bundleId;
        context.Output["measurementId"] = latest?.Identifier;
        // Index falls back to 0 when the bundle or its latest measurement cannot be read back.
        context.Output["index"] = latest?.Index ?? 0;
        context.Output["serialNumber"] = result.DeviceSerialNumber;
    }

    private async Task<string> Store(
        string? bundleId,
        MeasurementComponentMetaTuple tuple,
        CancellationToken cancellationToken)
    {
        string name;

        if (bundleId is not null)
        {
            var bundle = await measurements.GetMeasurementBundle(bundleId);
            // A bundle that vanished since the check is stored under the default name, still
            // passing its id.
            name = bundle?.Name ?? "MCP Measurements";
        }
        else
        {
            name = "MCP Measurements";

            // Without an id, the first bundle named "MCP Measurements" is reused; null here lets
            // the append create one.
            bundleId = (await measurements.GetMeasurementBundles())
                .FirstOrDefault(bundle => bundle.Name == name)?.Identifier;
        }

        using var capture = Provenance.ProvenanceScope.Capture();

        return await measurements.AppendMeasurementTuples(name, Single(tuple), cancellationToken, bundleId)
            ?? throw new InvalidOperationException("The measurement could not be stored.");
    }

    private async Task<CompactMeasurement?> Latest(string bundleId, CancellationToken cancellationToken)
    {
        var bundle = await measurements.GetMeasurementBundle(bundleId);
        if (bundle is null)
            return null;

        CompactMeasurement? latest = null;

        // Sorted by Meta_Index descending with a page of one, so the single item is the highest
        // index.
        await foreach (var measurement in measurements.GetSortedMeasurements(
            bundle, "Meta_Index", false, cancellationToken, 0, 1))
        {
            latest = measurement;
        }

        return latest;
    }

    /// <summary>
    /// Wraps one tuple as the async stream the append call expects.
    /// </summary>
    private static async IAsyncEnumerable<MeasurementComponentMetaTuple> Single(MeasurementComponentMetaTuple tuple)
    {
        yield return tuple;
        await Task.CompletedTask;
    }
}
