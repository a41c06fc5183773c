using System.Collections.Concurrent;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;
using Jalsavo.Sdk.Devices.Microscopes.Business.Cameras;
using Jalsavo.Sdk.Devices.Microscopes.Business.Discovery;
using Jalsavo.Sdk.Devices.Microscopes.Business.Errors;

namespace Jalsavo.Sdk.Devices.Microscopes.Business;

/// <summary>
///     Looks for microscope cameras.
/// </summary>
/// <remarks>
///     The scanner lists every camera the camera backend knows about, matches the vendor and product
///     identifiers against the microscope catalogue, and reports matches as
///     <see cref="AvailableDevice" /> instances. It then keeps watching for cameras arriving and leaving.
/// </remarks>
public class MicroscopeDeviceScanner : DeviceScanner
{
    #region Members

    private ILifecycle _lifecycle;

    /// <summary>
    /// Keyed by the backend's device id, compared case-insensitively, so a removal event naming the
    /// same id in different case still finds the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, AvailableDevice> _reported;

    /// <summary>
    /// Created lazily on first use through Backend, so a subclass override of CreateBackend is not
    /// called during construction.
    /// </summary>
    private ICameraBackend? _backendInstance;

    private KnownMicroscopeCatalogue _catalogue;

    private bool _watching;

    #endregion

    #region Initialisation

    /// <inheritdoc />
    public MicroscopeDeviceScanner(ILifecycle lifecycle)
    {
        _lifecycle = lifecycle;
        _reported = new ConcurrentDictionary<string, AvailableDevice>(StringComparer.OrdinalIgnoreCase);
        // Starts empty so a lookup before the first scan finds no model rather than failing on
        // null.
        _catalogue = KnownMicroscopeCatalogue.Empty;
    } // MicroscopeDeviceScanner

    #endregion

    #region Overrides of DeviceScanner

    /// <inheritdoc />
    public override event EventHandler<AvailableDevice>? DeviceFound;

    /// <inheritdoc />
    public override event EventHandler<string>? DeviceLost;

    /// <inheritdoc />
    public override event EventHandler? ClearDeviceList;

    /// <inheritdoc />
    public override event EventHandler<DeviceScanStatus>? StatusChanged;

    /// <inheritdoc />
    public override event EventHandler? ScanTerminated;

    /// <inheritdoc />
    protected override async Task<bool> StartScanProcess()
    {
        StatusChanged?.Invoke(this, DeviceScanStatus.Scanning);

        try
        {
            // Reloaded on every scan, so catalogue edits take effect on the next scan without
            // recreating the scanner.
            _catalogue = KnownMicroscopeCatalogue.Load(_lifecycle.ServiceSettings.GetDataDirectoryForDevice(DeviceClassName), _lifecycle.ServiceSettings.ApplicationDirectory);

            IReadOnlyList<CameraIdentity> cameras = await Backend.EnumerateCameras();
            // Raised after enumeration completes, before any DeviceFound events for the listed
            // cameras.
            StatusChanged?.Invoke(this, DeviceScanStatus.Found);

            foreach (CameraIdentity identity in cameras)
                ReportIfMatching(identity);

            // Keep scanning in the background so that plugging a microscope in later is noticed
            // without anyone having to restart the scan.
            if (!_watching)
            {
                Backend.CameraArrived += OnCameraArrived;
                Backend.CameraRemoved += OnCameraRemoved;
                Backend.StartWatching();
                _watching = true;
            }

            return true;
        }
        catch (Exception failure)
        {
            RLog.Error(failure, "Microscope scan failed.");
            // Any failure, including a catalogue load error, is reported with the camera-not-found
            // code.
            ReportFailure(MicroscopeErrorCodes.E73CameraNotFound.ToString(), $"The microscope scan failed: {failure.Message}");

            return false;
        }
    } // StartScanProcess

    /// <inheritdoc />
    protected override Task<bool> StopScanProcess()
    {
        if (_watching)
        {
            Backend.CameraArrived -= OnCameraArrived;
            Backend.CameraRemoved -= OnCameraRemoved;
            Backend.StopWatching();
            _watching = false;
        } // if

        // Clearing here means removal events after a stop are ignored and a later scan reports
        // every camera afresh.
        _reported.Clear();

        StatusChanged?.Invoke(this, DeviceScanStatus.Terminated);
        ScanTerminated?.Invoke(this, EventArgs.Empty);

        return Task.FromResult(true);
    } // StopScanProcess

    #endregion

    #region Camera Arrival / Removal

    /// <summary>
    ///     A camera appeared.
    /// </summary>
    /// <param name="sender"> The object that raised the event.. </param>
    /// <param name="identity"> Identity supplied by the event. </param>
    private void OnCameraArrived(object? sender, CameraIdentity identity)
    {
        ReportIfMatching(identity);
    } // OnCameraArrived

    /// <summary>
    ///     A camera went away.
    /// </summary>
    /// <param name="sender"> The object that raised the event.. </param>
    /// <param name="deviceId"> Device id supplied by the event. </param>
    private void OnCameraRemoved(object? sender, string deviceId)
    {
        // Only cameras this scanner reported raise DeviceLost; unmatched or filtered cameras are
        // silently ignored.
        if (_reported.TryRemove(deviceId, out AvailableDevice? removed))
        {
            RLog.Info("Microscope {Serial} disappeared.", removed.SerialNumber);
            DeviceLost?.Invoke(this, removed.Identifier);
        } // if
    } // OnCameraRemoved

    #endregion

    #region Helper Methods

    /// <summary>
    ///     Reports a camera if it is a known microscope (or any camera, when that is allowed).
    /// </summary>
    /// <param name="identity"> The camera. </param>
    private void ReportIfMatching(CameraIdentity identity)
    {
        KnownMicroscope? model = _catalogue.Find(identity.VendorId, identity.ProductId);

        // Unknown cameras pass when a subclass drops RequireCatalogueEntry or the catalogue itself
        // opts in to unknown cameras.
        if (model is null && RequireCatalogueEntry && !_catalogue.IncludeUnknownCameras)
        {
            RLog.Info("Ignoring camera {Name} (VID_{Vendor} PID_{Product}) - not in the microscope catalogue.",
                identity.DisplayName ?? "unnamed", identity.VendorId ?? "????", identity.ProductId ?? "????");

            return;
        } // if

        // The serial filter is a case-insensitive substring match; a blank filter lets every
        // camera through.
        if (!string.IsNullOrWhiteSpace(ScanFilter?.SerialNumberFilter) && !identity.SerialNumber.Contains(ScanFilter.SerialNumberFilter, StringComparison.OrdinalIgnoreCase))
            return;

        AvailableDevice device = new()
        {
            Discovered = DateTimeOffset.UtcNow,
            DeviceClass = DeviceClassName,
            SerialNumber = identity.SerialNumber,
            SerialNumbers = [identity.SerialNumber],
            HardwareId = identity.HardwareId,
            ModelName = model?.DisplayName ?? identity.DisplayName
        };

        // The indexer overwrites, so a camera arriving again replaces its earlier entry and
        // DeviceFound is raised again.
        _reported[identity.DeviceId] = device;

        RLog.Info("Microscope found: {Model} (serial {Serial}{Synthetic}).",
            model?.DisplayName ?? identity.DisplayName ?? "unknown model", identity.SerialNumber, identity.IsSyntheticSerialNumber ? ", location-derived" : string.Empty);

        DeviceFound?.Invoke(this, device);
    } // ReportIfMatching

    #endregion

    #region Properties

    /// <summary>
    /// Not thread-safe: two concurrent first accesses could each create a backend, and only one is
    /// kept.
    /// </summary>
    private ICameraBackend Backend => _backendInstance ??= CreateBackend();

    protected virtual ICameraBackend CreateBackend()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The USB camera backend (Media Foundation) runs on Windows only.");
        return new Cameras.MediaFoundation.MediaFoundationCameraBackend();
    }
    #endregion

    #region Override Properties

    protected virtual string DeviceClassName => "microscope-uvc";

    #endregion

    protected virtual bool RequireCatalogueEntry => true;
} // MicroscopeDeviceScanner
