using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Devices.Tests;

/// <summary>
/// Reports one device of the scanned class, with a serial number named after the class.
/// </summary>
public sealed class TestScanner(ILifecycle lifecycle) : DeviceScanner(lifecycle)
{
    public override event EventHandler<AvailableDevice>? DeviceFound;
    public override event EventHandler<string>? DeviceLost;
    public override event EventHandler? ClearDeviceList;
    public override event EventHandler<DeviceScanStatus>? StatusChanged;
    public override event EventHandler? ScanTerminated;

    protected override Task<bool> StartScanProcess()
    {
        StatusChanged?.Invoke(this, DeviceScanStatus.Scanning);
        DeviceFound?.Invoke(this, new AvailableDevice
        {
            DeviceClass = ScanFilter!.DeviceClass!,
            SerialNumber = "SN-" + ScanFilter.DeviceClass,
            ModelName = "Test model"
        });
        return Task.FromResult(true);
    }

    protected override Task<bool> StopScanProcess()
    {
        ScanTerminated?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(true);
    }
}

/// <summary>
/// Offers one calibration, "white", recommended after a day and overdue after a week.
/// </summary>
public sealed class TestDevice(ILifecycle lifecycle) : ConnectedDevice(lifecycle)
{
    public bool Connected { get; private set; }

    public override Task<bool> Connect(IEnumerable<DeviceOperationParameter>? parameters) => Task.FromResult(Connected = true);
    public override Task<bool> Disconnect() => Task.FromResult(!(Connected = false));
    public override void DeviceRemoved() { }
    public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands() => Task.FromResult<IEnumerable<DeviceCommandDefinition>>([]);
    public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers() => Task.FromResult<IEnumerable<DeviceCommandDefinition>>([]);
    public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations() =>
        Task.FromResult<IEnumerable<DeviceCalibrationDefinition>>(
            [new DeviceCalibrationDefinition { Identifier = "white", RecommendedInterval = TimeSpan.FromDays(1), OverdueInterval = TimeSpan.FromDays(7) }]);
    public override Task ExecuteCommand(string commandKey, IEnumerable<DeviceOperationParameter>? parameters = null) => Task.CompletedTask;
    public override Task<MeasurementComponent> ExecuteMeasurement(string measurementKey, IEnumerable<DeviceOperationParameter>? parameters = null) => throw new NotSupportedException();
    public override Task<CalibrationResult> ExecuteCalibration(string calibrationKey, IEnumerable<DeviceOperationParameter>? parameters = null) =>
        Task.FromResult(new CalibrationResult { Details = new Dictionary<string, object?> { ["key"] = calibrationKey } });
    public override Task<(byte[] Data, string MimeType)> GetImage(string sourceKey, double? exposureTimeMilliseconds, double? quality = 1.0) => throw new NotSupportedException();
}
