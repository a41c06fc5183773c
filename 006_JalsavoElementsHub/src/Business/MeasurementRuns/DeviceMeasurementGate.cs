using System.Collections.Concurrent;
using AutomaticInterface;
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>
///     Serializes measurements per <b>instrument</b>. Two things ride the same serial line and must never interleave:
///     a driven trigger sets the kernel's context and reads back the analysis it produced, so a second flow would read the
///     first one's result. One gate per identifier covers it — but not quite:
///     <para />
///     Each <c>vector-*</c> identifier is its own <c>MixInDevice</c> instance, so re-keying by identifier would hand every
///     mix-in its own gate and let a run on <c>aido:vector</c> interleave with one on <c>aido:vector-front</c> on the one
///     serial line they share. So the vector chain is one gate, keyed by the kernel.
/// </summary>
[GenerateAutomaticInterface]
public sealed class DeviceMeasurementGate : IDeviceMeasurementGate
{
    /// <summary>The single gate the whole Aesthetix/AIDO kernel — and its VECTOR chain — shares.</summary>
    private const string AesthetixKernelKey = "aesthetix-kernel";

    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new(StringComparer.OrdinalIgnoreCase);

    public async Task<IDisposable> Enter(Device device, CancellationToken cancellationToken)
    {
        // The semaphore is created once per key and kept for the process lifetime; concurrent
        // callers racing on a new key end up sharing the one stored instance.
        var gate = _gates.GetOrAdd(KeyOf(device), static _ => new SemaphoreSlim(1, 1));
        // Cancellation while waiting throws before any lease exists, so nothing needs releasing.
        await gate.WaitAsync(cancellationToken);
        return new Lease(gate);
    }

    /// <summary>
    /// Both aesthetix and aido devices map to one kernel key; others are keyed by identifier,
    /// compared case-insensitively.
    /// </summary>
    private static string KeyOf(Device device) =>
        string.Equals(device.DeviceClass, "aesthetix", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(device.DeviceClass, "aido", StringComparison.OrdinalIgnoreCase)
            ? AesthetixKernelKey
            : device.Identifier;

    /// <summary>Exactly-once release, so a bug elsewhere can never free someone else's turn.</summary>
    private sealed class Lease(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Only the first Dispose releases; later calls do nothing, so a double dispose cannot
            // free a second turn.
            if (Interlocked.Exchange(ref _released, 1) == 0)
                gate.Release();
        }
    }
}
