using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zalralix.Services;

/// <summary>
/// Access to the Elements Hub daemon: its devices, measurements and calibrations.
/// </summary>
public interface IElementsHubService
{
    /// <summary>True when the Elements Hub SDK could be loaded and a client could be created.</summary>
    bool IsAvailable { get; }

    /// <summary>URL of the daemon.</summary>
    string HubUrl { get; set; }

    /// <summary>
    /// Port of the daemon, next to HubUrl.
    /// </summary>
    int HubPort { get; set; }

    /// <summary>
    /// Whether this installation is able to start the daemon itself through StartHub.
    /// </summary>
    bool CanStartHub { get; }

    /// <summary>
    /// What happens when Zalralix closes while the daemon is running, see
    /// <see cref="ElementsHubExitBehavior"/>.
    /// </summary>
    ElementsHubExitBehavior ExitBehavior { get; set; }

    /// <summary>
    /// The device class used, one of KnownDeviceClasses.
    /// </summary>
    string DeviceClass { get; set; }

    IReadOnlyList<string> KnownDeviceClasses { get; }

    IReadOnlyList<ElementsHubDevice> ConnectedDevices { get; }

    /// <summary>
    /// Raised when ConnectedDevices changes, for example after ConnectDevice or DisconnectDevice.
    /// </summary>
    event EventHandler ConnectedDevicesChanged;

    /// <summary>
    /// Raised for each measurement the daemon delivers.
    /// </summary>
    event EventHandler<ElementsHubMeasurementEventArgs> MeasurementReceived;

    /// <summary>
    /// Returns a string describing the connection state.
    /// </summary>
    Task<string> CheckConnection(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns false when the daemon could not be started.
    /// </summary>
    Task<bool> StartHub(CancellationToken cancellationToken = default);

    Task<bool> RegisterLicenceSource(string path, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ElementsHubDeviceClass>> GetDeviceClasses(CancellationToken cancellationToken = default);

    /// <summary>
    /// Yields successive snapshots of the devices found while the scan runs; cancel to stop it.
    /// </summary>
    IAsyncEnumerable<IReadOnlyList<ElementsHubDevice>> ScanForDevices(string deviceClass, CancellationToken cancellationToken = default);

    Task<ElementsHubDevice> ConnectDevice(string deviceIdentifier, CancellationToken cancellationToken = default);

    Task DisconnectDevice(string deviceIdentifier, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ElementsHubMeasurementTrigger>> GetMeasurementTriggers(string deviceIdentifier, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ElementsHubMeasurementProfile>> GetMeasurementProfiles(string deviceIdentifier, CancellationToken cancellationToken = default);

    /// <summary>
    /// Paired with SetPreferredMeasurementProfile; answers synchronously, without calling the
    /// daemon.
    /// </summary>
    string GetPreferredMeasurementProfile(string deviceIdentifier);

    void SetPreferredMeasurementProfile(string deviceIdentifier, string profileIdentifier);

    /// <summary>
    /// The profile ID comes last, after the cancellation token, so existing calls that pass a token
    /// keep compiling.
    /// </summary>
    Task TriggerMeasurement(string deviceIdentifier, string measurementKey, IEnumerable<ElementsHubParameter> parameters = null,
        CancellationToken cancellationToken = default, string profileId = null);

    Task<IReadOnlyList<ElementsHubCalibration>> GetCalibrations(string deviceIdentifier, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ElementsHubCalibrationStatus>> GetCalibrationStatus(string deviceIdentifier, CancellationToken cancellationToken = default);

    Task ExecuteCalibration(string deviceIdentifier, string calibrationKey, IEnumerable<ElementsHubParameter> parameters = null,
        CancellationToken cancellationToken = default);

    /// <summary>The configuration file loaded on the device (devices that declare "configurationFile").</summary>
    Task<ElementsHubDeviceConfiguration> GetConfiguration(string deviceIdentifier, CancellationToken cancellationToken = default);

    /// <summary>Whether and when the device was tared (devices that declare "tareStatus").</summary>
    Task<ElementsHubTareStatus> GetTareStatus(string deviceIdentifier, CancellationToken cancellationToken = default);

    /// <summary>The frames of the device's live image, as its image stream sends them.</summary>
    IAsyncEnumerable<ElementsHubLiveFrame> StreamLiveImage(string deviceIdentifier, CancellationToken cancellationToken = default);

    /// <summary>The shapes the device draws over its live image; null when it draws none.</summary>
    Task<ShapeOverlay?> GetLiveOverlay(string deviceIdentifier, CancellationToken cancellationToken = default);

    /// <summary>The instrument's live measurement numbers; null when it has none right now.</summary>
    Task<ElementsHubLiveReadout?> GetLiveReadout(string deviceIdentifier, CancellationToken cancellationToken = default);
}
