using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Ble.Business.Communications;
using Jalsavo.Sdk.Devices.Ble.Business.Errors;
using Jalsavo.Sdk.Devices.Ble.Business.Helpers;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
namespace Jalsavo.Sdk.Devices.Ble.Business.Entities;
/// <summary>
/// Base class for every Bluetooth Low Energy device exposed by the Jalsavo SDK.
/// Concrete device types (GVFS, GVPM, …) derive from it, and it owns the
/// GATT client lifecycle and the common device contract.
/// </summary>
/// <remarks>
/// <para>
/// <b>Ownership of the GATT client lives here, on the device instance.</b> Each
/// <see cref="DeviceFactory"/> registers its <c>IBleGattClient</c> factory in
/// <see cref="BleConnectionRegistry"/>, keyed by the device's identifier (the platform
/// BluetoothAddress). When <see cref="Connect"/> runs, this class looks the advertisement
/// and factory up by identifier and creates the client itself — so every
/// <c>GetDevice&lt;TDevice&gt;(identifier)</c> result owns its own link, independently of
/// any other instance.
/// </para>
/// <para>
/// Device subclasses (GVFS, GVPM, …) override the virtual members to supply device-specific
/// measurement, command, calibration, live-data and image behaviour. They fetch
/// the owned client via <see cref="Gatt"/> when they need GATT IO.
/// </para>
/// <para>
/// Calibration defaults to the no-calibration path (<see cref="GetCalibrations"/> /
/// <see cref="ExecuteCalibration"/>) — empty list and <see cref="NotSupportedException"/>
/// unless a subclass overrides them.
/// </para>
/// </remarks>
public abstract class BleDevice : ConnectedDevice
{
    /// <summary>
    /// Periodically polls <see cref="Rssi"/> while connected. RSSI is updated from
    /// the background loop rather than only at connect time, so callers always read a fresh
    /// value without the session needing to be restarted.
    /// </summary>
    private readonly RssiSampler _rssiSampler;

    /// <summary>
    /// Whether this instance has attached its <c>Disconnected</c> handler to the current
    /// <see cref="_gatt"/>. Tracked explicitly so that the handler is only detached on
    /// reconnect, disconnect or removal when it was actually attached.
    /// </summary>
    private bool _connectedHandlerAttached;

    /// <summary>
    /// Backing field for <see cref="Gatt"/>. Reassigned per attempt in <see cref="Connect"/>
    /// rather than captured once, because a re-connect on the same instance must attach to
    /// the new client, not the old one.
    /// </summary>
    private IBleGattClient? _gatt;

    /// <summary>
    /// Backing field for <see cref="Advertisement"/>, refreshed from the registry on each
    /// <see cref="Connect"/>.
    /// </summary>
    private BleAdvertisement? _advertisement;

    /// <summary>
    /// Creates a BLE device that reports into the given lifecycle hook.
    /// </summary>
    protected BleDevice(ILifecycle lifecycle)
        : base()
    {
        // The lifecycle hook is stored as given, with no null check.
        Lifecycle = lifecycle;
        // The accessor goes through the Gatt getter, which throws while no client exists;
        // the sampler treats that as a reason to stop.
        _rssiSampler = new RssiSampler(() => Gatt, rssi => Rssi = rssi);
    }
    /// <summary>
    /// This device's lifecycle hook into the device graph.
    /// </summary>
    protected ILifecycle Lifecycle { get; }
    /// <summary>
    /// This device's owned GATT client. Throws if accessed before the first
    /// <see cref="Connect"/> call — GATT clients are not reusable after disposal, so a
    /// re-issued Connect creates a fresh client that this reference then points at.
    /// </summary>
    protected IBleGattClient Gatt =>
        _gatt
        ?? throw new InvalidOperationException("BLE GATT client not yet acquired – call Connect() first.");
    /// <summary>
    /// This device's advertisement data (service UUIDs, manufacturer data, RSSI at discovery).
    /// Throws if accessed before the first <see cref="Connect"/> call.
    /// </summary>
    public BleAdvertisement Advertisement =>
        _advertisement
        ?? throw new InvalidOperationException("BLE advertisement not yet acquired – call Connect() first.");
    /// <summary>
    /// The peripheral's most recent received signal strength, in dBm. Polled while
    /// connected; defaults to the discovery-time value until the first sample arrives.
    /// </summary>
    public int Rssi { get; private set; }
    /// <summary>
    /// How often <see cref="Rssi"/> is sampled while connected. Override to disable polling
    /// (<see cref="TimeSpan.Zero"/>) or to tune the interval.
    /// </summary>
    protected virtual TimeSpan RssiPollInterval => TimeSpan.FromSeconds(5);
    /// <inheritdoc />
    public sealed override async Task<bool> Connect(IEnumerable<DeviceOperationParameter>? parameters)
    {
        try
        {
            // The old client is kept locally so it can be disposed once the registry has supplied
            // a replacement.
            var previousGatt = _gatt;
            if (previousGatt is not null && _connectedHandlerAttached)
            {
                // The handler is detached before the client is replaced, so a late event from the
                // old link cannot mark this device disconnected after the reconnect.
                previousGatt.Disconnected -= OnGattDisconnected;
                _connectedHandlerAttached = false;
            }

            // This throws NotFound when the identifier is no longer registered; that exception is
            // a DeviceException and passes through unwrapped.
            AcquireFromRegistry();

            // An in-place reconnect disposes the previous client: GATT sessions are not
            // reusable, and keeping the old client would leak the radio link.
            if (previousGatt is not null && !ReferenceEquals(previousGatt, _gatt))
            {
                // Disposal is not awaited, so Connect does not wait for the old link to finish
                // closing, and any error from it is not observed.
                _ = previousGatt.DisposeAsync().AsTask(); // Fire-and-forget
            }

            // The handler is attached before ConnectAsync, so a drop during the connect itself is
            // still reported.
            Gatt.Disconnected += OnGattDisconnected;
            _connectedHandlerAttached = true;

            // No cancellation token is passed, so a hanging connect can only end through the
            // client's own timeout.
            await Gatt.ConnectAsync();
            await OnConnectedAsync(CancellationToken.None);

            // A zero or negative interval turns polling off, leaving Rssi at the value from
            // discovery.
            if (RssiPollInterval > TimeSpan.Zero)
            {
                _rssiSampler.Start(RssiPollInterval);
            }

            return true;
        }
        catch (DeviceException)
        {
            // SDK exceptions are rethrown as they are, so their error codes are not hidden behind
            // E46ConnectFailed.
            throw;
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Failed to connect BLE device {Identifier}", Identifier);
            // The name comes from the advertisement when it was acquired; if the registry lookup
            // failed, the identifier is used instead.
            throw new BleConnectionException(
                BleErrorCodes.E46ConnectFailed,
                $"Unable to connect to BLE device {_advertisement?.Name ?? Identifier}.",
                ex,
                ExceptionCategory.Hardware);
        }
    }
    /// <inheritdoc />
    public sealed override async Task<bool> Disconnect()
    {
        // Sampling stops first so no read runs against a link that is being torn down.
        _rssiSampler.Stop();

        if (_gatt is not null && _connectedHandlerAttached)
        {
            // Detaching first means a deliberate disconnect does not also raise
            // NotifyDeviceDisconnected through the event.
            _gatt.Disconnected -= OnGattDisconnected;
            _connectedHandlerAttached = false;
        }

        try
        {
            // Errors in the subclass hook are only logged, so the GATT link is still released.
            await OnDisconnectingAsync();
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "OnDisconnectingAsync threw for BLE device {Identifier}", Identifier);
        }

        // Disconnect before any Connect counts as success.
        if (_gatt is null)
        {
            return true;
        }

        try
        {
            // The client is disconnected but not disposed, and _gatt still points at it; the next
            // Connect disposes it when it swaps in a new client.
            await _gatt.DisconnectAsync();
            return true;
        }
        catch (Exception ex)
        {
            throw new BleConnectionException(
                BleErrorCodes.E47DisconnectFailed,
                $"Unable to disconnect from BLE device {_advertisement?.Name ?? Identifier}.",
                ex,
                ExceptionCategory.Hardware);
        }
    }
    /// <inheritdoc />
    public override void DeviceRemoved()
    {
        _rssiSampler.Stop();

        if (_gatt is not null && _connectedHandlerAttached)
        {
            _gatt.Disconnected -= OnGattDisconnected;
            _connectedHandlerAttached = false;
        }

        if (_gatt is not null)
        {
            // Disposal is not awaited, and _gatt keeps pointing at the disposed client afterwards.
            _ = _gatt.DisposeAsync().AsTask(); // Fire-and-forget
        }

        // After removal, Connect on this instance fails with E53DeviceUnavailable until the
        // identifier is registered again.
        BleConnectionRegistry.Instance.Remove(Identifier);
    }
    /// <summary>
    /// Hook invoked once the GATT client is connected and before <see cref="Connect"/>
    /// returns. Subclasses perform any one-time device initialisation here.
    /// </summary>
    protected abstract Task OnConnectedAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Hook invoked at the top of <see cref="Disconnect"/>, before the underlying GATT
    /// client is released. Subclasses override this to stop background measurement loops,
    /// scanners or characteristic subscriptions before the link is torn down.
    /// </summary>
    protected virtual Task OnDisconnectingAsync() => Task.CompletedTask;
    private void AcquireFromRegistry()
    {
        // Get returning null means nothing is registered for this identifier.
        var entry = BleConnectionRegistry.Instance.Get(Identifier)
            ?? throw new BleConnectionException(
                BleErrorCodes.E53DeviceUnavailable,
                $"No BLE advertisement registered for identifier {Identifier}.",
                ExceptionCategory.NotFound);

        _advertisement = entry.Advertisement;
        // Each Connect creates a new client from the factory, even when an earlier one exists.
        _gatt = entry.Factory.Create(entry.Advertisement);
        // Rssi is reset to the discovery value on every connect until the sampler reports a
        // sample.
        Rssi = entry.Advertisement.Rssi;
    }
    private void OnGattDisconnected(object? sender, EventArgs e)
    {
        // This handler can run on the client's event thread, at the same time as Connect or
        // Disconnect, and it touches the same sampler.
        _rssiSampler.Stop();
        NotifyDeviceDisconnected();
    }

    /// <summary>Measurements are not supported unless a subclass overrides this.</summary>
    public override Task<MeasurementComponent> ExecuteMeasurement(
        string measurementKey,
        IEnumerable<DeviceOperationParameter>? parameters = null) =>
        throw new NotSupportedException(
            $"Device {GetType().Name} does not support ExecuteMeasurement.");

    /// <summary>Subclasses define device-specific command keys.</summary>
    public override Task ExecuteCommand(
        string commandKey,
        IEnumerable<DeviceOperationParameter>? parameters = null) =>
        throw new NotSupportedException(
            $"Device {GetType().Name} does not support ExecuteCommand.");

    /// <summary>Calibration is not supported unless a subclass overrides this.</summary>
    public override Task<CalibrationResult> ExecuteCalibration(
        string calibrationKey,
        IEnumerable<DeviceOperationParameter>? parameters = null) =>
        throw new NotSupportedException(
            $"Device {GetType().Name} does not support ExecuteCalibration.");

    /// <summary>Image capture is not supported by default.</summary>
    public override Task<(byte[] Data, string MimeType)> GetImage(
        string sourceKey,
        double? exposureTimeMilliseconds,
        double? quality = 1.0) =>
        throw new NotSupportedException(
            $"Device {GetType().Name} does not support GetImage.");

    /// <summary>Image streaming is not supported by default.</summary>
    public override void StartImageStream(
        string sourceKey,
        double? exposureTimeMilliseconds,
        double? scaleFactor = 1.0,
        string? mimeType = null,
        double? quality = null) =>
        throw new NotSupportedException(
            $"Device {GetType().Name} does not support image streaming.");

    /// <summary>Image streaming is not supported by default.</summary>
    public override void StopImageStream(string sourceKey) =>
        throw new NotSupportedException(
            $"Device {GetType().Name} does not support image streaming.");

    /// <summary>Image streaming is not supported by default.</summary>
    public override void ConfigureImageStream(
        string sourceKey,
        double? exposureTimeMilliseconds,
        double? scaleFactor = null,
        string? mimeType = null,
        double? quality = null) =>
        throw new NotSupportedException(
            $"Device {GetType().Name} does not support image streaming.");

    /// <summary>Image streaming is not supported by default.</summary>
    public override Task<(byte[]? Data, string? MimeType)> GetImageStreamSnapshot(string sourceKey) =>
        throw new NotSupportedException(
            $"Device {GetType().Name} does not support image streaming.");

    /// <summary>
    /// Image streaming is not supported by default. The async iterator body executes
    /// lazily, so the <see cref="NotSupportedException"/> is thrown when the consumer
    /// pulls the first item.
    /// </summary>
    public override async IAsyncEnumerable<(byte[] Data, string MimeType, DateTimeOffset
        Timestamp)> StreamImages(
        string sourceKey,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        // Because this is an async iterator, calling StreamImages itself never throws; the error
        // appears on the first MoveNextAsync.
        throw new NotSupportedException(
            $"Device {GetType().Name} does not support image streaming.");
        // This line is never reached; the yield is only there so the compiler treats the method as
        // an iterator.
        yield break;
    }

    /// <summary>No command keys are exposed by default.</summary>
    public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands() =>
        Task.FromResult(Enumerable.Empty<DeviceCommandDefinition>());

    /// <summary>No trigger keys are exposed by default.</summary>
    public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers() =>
        Task.FromResult(Enumerable.Empty<DeviceCommandDefinition>());

    /// <summary>
    /// No calibration keys are exposed by default.
    /// </summary>
    public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations() =>
        Task.FromResult(Enumerable.Empty<DeviceCalibrationDefinition>());
}
