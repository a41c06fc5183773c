using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business.Mock;

/// <summary>
/// Advertises exactly one mock Blue Haze detector, in the device class the scan
/// filter asks for (the mock class when there is no filter). The serial is fixed.
/// </summary>
public class BlueHazeMockDeviceScanner : DeviceScanner
{
	/// <summary>The fixed serial the mock scanner advertises.</summary>
	public const string SerialNumber = "BHD-SIM";

	/// <summary>
	/// lifecycle is accepted only to match the scanner's construction pattern and is not used.
	/// </summary>
	public BlueHazeMockDeviceScanner(ILifecycle lifecycle)
	{
	}

	public override event EventHandler<AvailableDevice>? DeviceFound;

	public override event EventHandler<string>? DeviceLost;

	public override event EventHandler? ClearDeviceList;

	public override event EventHandler<DeviceScanStatus>? StatusChanged;

	public override event EventHandler? ScanTerminated;

	protected override Task<bool> StartScanProcess()
	{
		StatusChanged?.Invoke(this, DeviceScanStatus.Started);
		// Exactly one device is reported per scan start, and no DeviceLost is ever raised.
		DeviceFound?.Invoke(this, new AvailableDevice
		{
			Discovered = DateTimeOffset.UtcNow,
			DeviceClass = ScanFilter?.DeviceClass ?? BlueHazeConstants.MockDeviceClass,
			SerialNumber = SerialNumber,
			SerialNumbers = []
		});
		return Task.FromResult(true);
	}

	protected override Task<bool> StopScanProcess()
	{
		StatusChanged?.Invoke(this, DeviceScanStatus.Stopped);
		ScanTerminated?.Invoke(this, EventArgs.Empty);
		return Task.FromResult(true);
	}
}
