using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Jalsavo.Sdk.Devices.Business.Entities;

/// <summary>
/// Base of every device driver. DevicesService fills the identity properties from the
/// AvailableDevice before Connect runs.
/// </summary>
public abstract class Device
{
    public string Identifier { get; set; } = string.Empty;
    public string DeviceClass { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public IEnumerable<string> SerialNumbers { get; set; } = [];
    public string? HardwareId { get; set; }
    public string? ModelName { get; set; }
    public string? HardwareVersion { get; set; }
    public string? FirmwareVersion { get; set; }
    public string? SoftwareVersion { get; set; }
    public DateTimeOffset ConnectTime { get; set; }
    public List<string> ComponentVersions { get; } = [];

    /// <summary>
    /// Raised by the device when it is lost; DevicesService then drops it.
    /// </summary>
    public event EventHandler<Device>? DeviceDisconnected;

    /// <summary>
    /// Raised for measurements the device takes on its own (trigger button, continuous mode).
    /// </summary>
    public event EventHandler<MeasurementComponent>? MeasurementPublished;

    /// <summary>
    /// Raised when the tare returned by <see cref="GetTare"/> changes.
    /// </summary>
    public event EventHandler? TareChanged;

    protected void NotifyDeviceDisconnected() => DeviceDisconnected?.Invoke(this, this);

    protected void NotifyMeasurementPublished(MeasurementComponent measurement) => MeasurementPublished?.Invoke(this, measurement);

    public abstract Task<bool> Connect(IEnumerable<DeviceOperationParameter>? parameters);

    public abstract Task<bool> Disconnect();

    /// <summary>
    /// Called after the device has been removed from the connected devices.
    /// </summary>
    public abstract void DeviceRemoved();

    public abstract Task<IEnumerable<DeviceCommandDefinition>> GetCommands();

    public abstract Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers();

    public abstract Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations();

    /// <summary>
    /// Devices without named measurement modes offer none.
    /// </summary>
    public virtual Task<IEnumerable<MeasurementProfile>> GetMeasurementProfiles() =>
        Task.FromResult<IEnumerable<MeasurementProfile>>([]);

    public abstract Task ExecuteCommand(string commandKey, IEnumerable<DeviceOperationParameter>? parameters = null);

    public abstract Task<MeasurementComponent> ExecuteMeasurement(string measurementKey, IEnumerable<DeviceOperationParameter>? parameters = null);

    public abstract Task<CalibrationResult> ExecuteCalibration(string calibrationKey, IEnumerable<DeviceOperationParameter>? parameters = null);

    public abstract Task<(byte[] Data, string MimeType)> GetImage(string sourceKey, double? exposureTimeMilliseconds, double? quality = 1.0);

    public virtual void StartImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = 1.0, string? mimeType = null, double? quality = null) =>
        throw NoImageStream();

    public virtual void StopImageStream(string sourceKey) => throw NoImageStream();

    public virtual void ConfigureImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = null, string? mimeType = null, double? quality = null) =>
        throw NoImageStream();

    public virtual Task<(byte[] Data, string MimeType)> GetImageStreamSnapshot(string sourceKey) => throw NoImageStream();

    public virtual IAsyncEnumerable<(byte[] Data, string MimeType, DateTimeOffset Timestamp)> StreamImages(string sourceKey, CancellationToken cancellationToken) =>
        throw NoImageStream();

    private NotSupportedException NoImageStream() => new($"Device class \"{DeviceClass}\" has no image stream.");

    /// <summary>
    /// The regions drawn over the image stream as UTF-8 JSON; null when the device draws none.
    /// </summary>
    public virtual Task<byte[]?> GetImageStreamOverlay(string sourceKey) => Task.FromResult<byte[]?>(null);

    /// <summary>
    /// The numbers shown beside the image stream; null when there is no reading.
    /// </summary>
    public virtual LiveReadout? GetLiveReadout(string sourceKey) => null;

    /// <summary>
    /// The device's tare in its own text format; null when none is set.
    /// </summary>
    public virtual string? GetTare() => null;

    public virtual Task RestoreTare(string tare) =>
        throw new NotSupportedException($"Device class \"{DeviceClass}\" has no tare.");

    /// <summary>
    /// True for devices that cannot measure before a configuration has been imported.
    /// </summary>
    public virtual bool RequiresConfiguration => false;

    public virtual bool HasConfiguration => false;

    /// <summary>
    /// The imported configuration as JSON; null when none is loaded.
    /// </summary>
    public virtual string? GetConfiguration() => null;

    public virtual Task ImportConfiguration(string json) =>
        throw new NotSupportedException($"Device class \"{DeviceClass}\" takes no configuration.");
}
