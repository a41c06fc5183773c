/*
 * Implements IElementsHubService with constant answers and no state of its own. Both availability
 * flags are false, queries return empty lists, null or a freshly built record, commands complete
 * at once, and device scans end without a page. The settings properties keep whatever is assigned,
 * but no member reads them, so changing the URL or port never alters any result. No method
 * observes its cancellation token and neither event can be raised, so callers get the same outcome
 * whatever order they call in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Zalralix.Services;

/// <summary>
/// Stand-in <see cref="IElementsHubService"/> for hosts that do not ship the
/// Elements Hub. Every method returns an “Elements Hub not installed” result,
/// except <see cref="ConnectDevice"/>, which throws
/// <see cref="NotSupportedException"/>.
/// </summary>
public class NoOpElementsHubService : IElementsHubService
{
    /// <summary>
    /// Fixed at false, independent of HubUrl, HubPort or DeviceClass.
    /// </summary>
    public bool IsAvailable => false;

    public bool CanStartHub => false;

    /// <summary>
    /// The assigned value is kept, but nothing in this class reads it.
    /// </summary>
    public ElementsHubExitBehavior ExitBehavior { get; set; }

    // No hub means no device classes and no devices to report.
    public IReadOnlyList<string> KnownDeviceClasses => Array.Empty<string>();

    // The event never fires, but the interface still requires the members.
    public event EventHandler ConnectedDevicesChanged
    {
        // Empty accessors store no handler, so subscribing keeps no reference to the subscriber,
        // and removing an unknown handler cannot fail.
        add { }
        remove { }
    }

    // With no hub there are no connected devices.
    public IReadOnlyList<ElementsHubDevice> ConnectedDevices => Array.Empty<ElementsHubDevice>();

    // The push stream never opens, so the event never fires — but the
    // interface still requires the member.
    public event EventHandler<ElementsHubMeasurementEventArgs> MeasurementReceived
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Completes at once with null; the token is ignored here, as in every method of this class.
    /// </summary>
    public Task<string?> CheckConnection(System.Threading.CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);

    /// <summary>
    /// Returning false here matches CanStartHub being false.
    /// </summary>
    public Task<bool> StartHub(System.Threading.CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    /// <summary>
    /// The path is neither checked nor read; the answer is always false.
    /// </summary>
    public Task<bool> RegisterLicenceSource(string path, System.Threading.CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    public Task<IReadOnlyList<ElementsHubDeviceClass>> GetDeviceClasses(System.Threading.CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<ElementsHubDeviceClass>>(Array.Empty<ElementsHubDeviceClass>());

    public async IAsyncEnumerable<IReadOnlyList<ElementsHubDevice>> ScanForDevices(
        string deviceClass,
        [EnumeratorCancellation] System.Threading.CancellationToken cancellationToken = default)
    {
        // No pages at all — nothing is discoverable without the hub.
        await Task.CompletedTask;
        // A consumer's await foreach ends on its first step with no pages.
        yield break;
    }

    /// <summary>
    /// This is a non-async expression body, so it throws during the call itself rather than
    /// returning a faulted task. A caller that only stores the task still sees the exception
    /// immediately.
    /// </summary>
    public Task<ElementsHubDevice> ConnectDevice(string deviceIdentifier, System.Threading.CancellationToken cancellationToken = default)
        => throw new NotSupportedException("The Elements Hub is not available in this host.");

    /// <summary>
    /// Completes for any identifier, including one that was never connected.
    /// </summary>
    public Task DisconnectDevice(string deviceIdentifier, System.Threading.CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task<IReadOnlyList<ElementsHubMeasurementTrigger>> GetMeasurementTriggers(
        string deviceIdentifier, System.Threading.CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<ElementsHubMeasurementTrigger>>(Array.Empty<ElementsHubMeasurementTrigger>());

    public Task<IReadOnlyList<ElementsHubMeasurementProfile>> GetMeasurementProfiles(
        string deviceIdentifier, System.Threading.CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<ElementsHubMeasurementProfile>>(Array.Empty<ElementsHubMeasurementProfile>());

    /// <summary>
    /// Pairs with the setter below, which stores nothing, so this stays null even right after a
    /// preference is set.
    /// </summary>
    public string? GetPreferredMeasurementProfile(string deviceIdentifier) => null;

    public void SetPreferredMeasurementProfile(string deviceIdentifier, string? profileIdentifier) { }

    /// <summary>
    /// Completes without raising MeasurementReceived, whose accessors keep no handlers.
    /// </summary>
    public Task TriggerMeasurement(string deviceIdentifier, string measurementKey, IEnumerable<ElementsHubParameter>? parameters = null, System.Threading.CancellationToken cancellationToken = default, string? profileId = null)
        => Task.CompletedTask;

    public Task<IReadOnlyList<ElementsHubCalibration>> GetCalibrations(string deviceIdentifier, System.Threading.CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<ElementsHubCalibration>>(Array.Empty<ElementsHubCalibration>());

    public Task<IReadOnlyList<ElementsHubCalibrationStatus>> GetCalibrationStatus(string deviceIdentifier, System.Threading.CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<ElementsHubCalibrationStatus>>(Array.Empty<ElementsHubCalibrationStatus>());

    public Task ExecuteCalibration(string deviceIdentifier, string calibrationKey, IEnumerable<ElementsHubParameter>? parameters = null, System.Threading.CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// HubUrl, HubPort and DeviceClass only store what is assigned. Their defaults are an empty
    /// string, 42042 and an empty string.
    /// </summary>
    public string HubUrl { get; set; } = string.Empty;

    public int HubPort { get; set; } = 42042;

    public string DeviceClass { get; set; } = string.Empty;

    /// <summary>
    /// A new instance is built on every call from false and three nulls, so two results are never
    /// the same object.
    /// </summary>
    public Task<ElementsHubDeviceConfiguration> GetConfiguration(string deviceIdentifier, System.Threading.CancellationToken cancellationToken = default)
        => Task.FromResult(new ElementsHubDeviceConfiguration(false, null, null, null));

    public Task<ElementsHubTareStatus> GetTareStatus(string deviceIdentifier, System.Threading.CancellationToken cancellationToken = default)
        => Task.FromResult(new ElementsHubTareStatus(false, null));

    /// <summary>
    /// Returns the empty sequence directly instead of using an iterator the way ScanForDevices
    /// does.
    /// </summary>
    public IAsyncEnumerable<ElementsHubLiveFrame> StreamLiveImage(string deviceIdentifier, System.Threading.CancellationToken cancellationToken = default)
        => AsyncEnumerable.Empty<ElementsHubLiveFrame>();

    public Task<ShapeOverlay?> GetLiveOverlay(string deviceIdentifier, System.Threading.CancellationToken cancellationToken = default)
        => Task.FromResult<ShapeOverlay?>(null);

    public Task<ElementsHubLiveReadout?> GetLiveReadout(string deviceIdentifier, System.Threading.CancellationToken cancellationToken = default)
        => Task.FromResult<ElementsHubLiveReadout?>(null);
}
