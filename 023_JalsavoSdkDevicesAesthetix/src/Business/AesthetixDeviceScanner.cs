using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Aesthetix.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

/// <summary>
/// Device scanner for the Aesthetix device (Gloss and DOI)
/// </summary>
public class AesthetixDeviceScanner : DeviceScanner
{
	private readonly ILifecycle _lifecycle;

	/// <summary>
	/// Static so that a second scanner instance also sees a running scan and refuses to start
	/// another kernel scan.
	/// </summary>
	private static bool _isScanning;
	/// <summary>
	/// Static so a new scanner can still report the previously found device as lost.
	/// </summary>
	private static AvailableDevice _availableDevice;
	private DeviceScanStatus _status;

	/// <summary>
	/// Aborts the start-up when the caller stops the scan
	/// </summary>
	private CancellationTokenSource _startCancellation;
	private Task _startUpTask;
	private bool _deviceFound;

	/// <summary>
	/// Raised whenever the Aesthetix is found and reading is possible
	/// </summary>
	public override event EventHandler<AvailableDevice> DeviceFound;

	/// <summary>
	/// Raised when the device is lost
	/// </summary>
	public override event EventHandler<string> DeviceLost;

	/// <summary>
	/// Raised whenever the eventual known devices must be erased from the list
	/// </summary>
	public override event EventHandler ClearDeviceList;

	/// <summary>
	/// Raised whenever the device scanner's state changed.
	/// </summary>
	public override event EventHandler<DeviceScanStatus> StatusChanged;

	/// <summary>
	/// Raised whenever the device scanner stopped its scan
	/// </summary>
	public override event EventHandler ScanTerminated;

	public AesthetixDeviceScanner(ILifecycle lifecycle)
	{
		_lifecycle = lifecycle;
		AesthetixKernelCommunications.Lifecycle = lifecycle;
	}

	private void UpdateStatus(DeviceScanStatus status)
	{
		_status = status;
		StatusChanged?.Invoke(this, status);
	}

	protected override Task<bool> StartScanProcess()
	{
		// The scan is already terminated before throwing so listeners see the refused scan end.
		if (_isScanning)
		{
			ScanTerminated?.Invoke(this, EventArgs.Empty);
			throw new DeviceScanException(AesthetixErrorCodes.E13UnableToStartMultipleKernelScans, "Multiple instances of Aesthetix scans are not allowed.", ExceptionCategory.Protocol);
		}

		if (_availableDevice != null)
		{
			DeviceLost?.Invoke(this, _availableDevice.Identifier);
			_availableDevice = null;
		}

		ClearDeviceList?.Invoke(this, EventArgs.Empty);

		_isScanning = true;
		_deviceFound = false;
		UpdateStatus(DeviceScanStatus.Started);

		// Progress runs 0, 0.05 stopping, 0.1 to 0.75 kernel stages, 0.85 waiting, then 1 when
		// found.
		ReportProgress(0, "Starting kernel");

		//No caller token: StopScan arrives over the web API while this method is still
		//blocked here, so a caller token would be cancelled the instant StartScan returned
		_startCancellation = new CancellationTokenSource();
		// Not awaited: the start-up continues in the background and reports its outcome through
		// events or ReportFailure.
		_startUpTask = RunStartUp(_startCancellation.Token);

		return Task.FromResult(true);
	}

	/// <summary>
	/// StartScanProcess cannot throw once the request has been acknowledged, so failures are
	/// published through ReportFailure, which is how DeviceScanner surfaces an asynchronous failure
	/// </summary>
	private async Task RunStartUp(CancellationToken cancellationToken)
	{
		try
		{
			await StartKernelAndWaitForDevice(cancellationToken);
		}
		catch (OperationCanceledException)
		{
			//The caller stopped the scan, StopScanProcess has already reported the end of the scan
			RLog.Info("Aesthetix device scan start-up cancelled.");
			// Only the flag is reset here; reporting a failure would add a second end to a scan
			// the caller already ended.
			_isScanning = false;
		}
		catch (DeviceException exception)
		{
			RLog.Error(exception, "Unable to start the device scan.");
			_isScanning = false;
			ReportFailure(exception.ErrorCode, exception.Message);
		}
		catch (Exception exception)
		{
			RLog.Error(exception, "Unable to start the device scan.");
			_isScanning = false;
			ReportFailure(ErrorHelpers.ExtractErrorNumber(DeviceSdkErrorCodes.E03UnableToStartScan), exception.Message);
		}
	}

	private async Task StartKernelAndWaitForDevice(CancellationToken cancellationToken)
	{
		var communications = AesthetixKernelCommunications.Instance;

		//A device is single threaded, a running kernel still holds it open so the new one would time out on its Port.Open
		if (communications != null && !communications.KernelClosed)
		{
			ReportProgress(0.05, "Stopping the running kernel");
			await communications.StopKernel();
		}

		// The previous device is announced lost again because restarting the kernel invalidates
		// it.
		if (_availableDevice != null)
		{
			DeviceLost?.Invoke(this, _availableDevice.Identifier);
		}

		cancellationToken.ThrowIfCancellationRequested();

		UpdateStatus(DeviceScanStatus.Running);

		RLog.Info("Aesthetix Kernel start-up...");

		var logPath = _lifecycle.ServiceSettings.GetLogDirectoryForDevice("aesthetix");
		var dataPath = _lifecycle.ServiceSettings.GetDataDirectoryForDevice("aesthetix");

		// Subscribed only for the duration of the start so stage events from a later kernel run do
		// not move this scan's progress.
		communications.KernelStageChanged += KernelStageChanged;
		try
		{
			await communications.StartKernel(_lifecycle.ServiceSettings.ApplicationDirectory, dataPath, logPath, false, cancellationToken);
		}
		finally
		{
			communications.KernelStageChanged -= KernelStageChanged;
		}

		cancellationToken.ThrowIfCancellationRequested();

		ReportProgress(0.85, "Waiting for the device");

		var deviceReady = await WaitForDeviceReady(cancellationToken);

		// The scan ends whether or not a device answered; a missing device is then reported as a
		// failure.
		await StopScanImplementation();

		if (!deviceReady)
		{
			throw new DeviceScanException(AesthetixErrorCodes.E72DeviceNotDetected, "The kernel started but no device reported itself within 20 s. Please reconnect the device and try again.", ExceptionCategory.Warning);
		}

		_availableDevice = new AvailableDevice
		{
			Discovered = DateTime.UtcNow,
			DeviceClass = ScanFilter.DeviceClass,
			SerialNumber = AesthetixKernelCommunications.Instance.SerialNumber ?? "AEX8000000",
			SerialNumbers = [],
			HardwareVersion = null,
			FirmwareVersion = AesthetixKernelCommunications.Instance.AesthetixDeviceSettings?.FirmwareVersion,
			SoftwareVersion = AesthetixKernelCommunications.Instance.AesthetixDeviceSettings?.SoftwareVersion
		};
		// Assigned after construction because it copies the serial resolved by the fallback above.
		_availableDevice.SerialNumbers = [_availableDevice.SerialNumber];
		_deviceFound = true;

		ReportProgress(1, "Device found");
		DeviceFound?.Invoke(this, _availableDevice);
	}

	/// <summary>
	/// The devices scan pattern polls at a second, while the kernel reports the serial number as soon as it finishes loading so the probe slice is short
	/// </summary>
	private async Task<bool> WaitForDeviceReady(CancellationToken cancellationToken)
	{
		var elapsedMs = 0;
		// Polls every 100 ms for up to 20000 ms, about 200 probes, then checks once more so a
		// device that became ready during the last delay still counts.
		while (elapsedMs < 20000)
		{
			if (IsDeviceUsable())
			{
				return true;
			}
			// Cancellation surfaces here as OperationCanceledException, which RunStartUp handles
			// as a stopped scan.
			await Task.Delay(100, cancellationToken);
			elapsedMs += 100;
		}
		return IsDeviceUsable();
	}

	/// <summary>
	/// A loaded kernel reports the AEX8000000 placeholder as the serial number until the device answers with its factory settings
	/// </summary>
	private static bool IsDeviceUsable()
	{
		var communications = AesthetixKernelCommunications.Instance;
		return communications.IsHardwareConnectedAndLoaded && communications.SerialNumber != "AEX8000000";
	}

	private void KernelStageChanged(object sender, string stage)
	{
		// Unknown stages keep the current progress (null) but their text is still published.
		var progress = stage switch
		{
			{ } s when s.StartsWith("Initializing", StringComparison.OrdinalIgnoreCase) => (double?)0.1,
			{ } s when s.StartsWith("Stage 1", StringComparison.OrdinalIgnoreCase) => 0.3,
			{ } s when s.StartsWith("Stage 2", StringComparison.OrdinalIgnoreCase) => 0.55,
			{ } s when s.StartsWith("Stage 3", StringComparison.OrdinalIgnoreCase) => 0.75,
			_ => null
		};

		ReportProgress(progress, string.IsNullOrWhiteSpace(stage) ? null : stage);
	}

	protected override async Task<bool> StopScanProcess()
	{
		//A failure during the start-up decides who has to stop the kernel, record it before it is cancelled
		var abandonedDuringStartUp = _isScanning && !_deviceFound;

		try
		{
			await AbortStartUp();

			var stopped = await StopScanImplementation();

			// Only a scan stopped before finding a device stops the kernel; once a device is found
			// the kernel stays up for it.
			if (abandonedDuringStartUp && !AesthetixKernelCommunications.Instance.KernelClosed)
			{
				RLog.Info("Scan stopped before a device was found - stopping the kernel.");
				await AesthetixKernelCommunications.Instance.StopKernel();
			}

			return stopped;
		}
		catch (Exception e)
		{
			throw new DeviceScanException(AesthetixErrorCodes.E14ErrorWhileStoppingTheScan, "Unable to stop the device scan properly.", e, ExceptionCategory.SystemFailure);
		}
		finally
		{
			// Runs even when stopping failed so the scanner is never left marked busy.
			_isScanning = false;
			ScanTerminated?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Ends the wait for the device so nothing is published once the caller stopped the scan.
	/// The token is cancelled first because the communications of a prior scan still belong to it
	/// when the next kernel start-up resets them, otherwise the old start-up keeps waiting on them
	/// and those of the new one.
	/// </summary>
	private async Task AbortStartUp()
	{
		// Fields are cleared before awaiting so a concurrent stop or a new scan does not cancel or
		// dispose the same source twice.
		var cancellation = _startCancellation;
		var startUpTask = _startUpTask;
		_startCancellation = null;
		_startUpTask = null;

		if (cancellation == null)
		{
			return;
		}

		try
		{
			if (!cancellation.IsCancellationRequested)
			{
				await cancellation.CancelAsync();
			}

			if (startUpTask != null)
			{
				//A hang here would hold the scanner busy forever, so the wait is bounded
				await Task.WhenAny(startUpTask, Task.Delay(5000));
			}
		}
		finally
		{
			// Disposed even if the wait throws; the start-up only holds the token, which stays
			// readable after disposal.
			cancellation.Dispose();
		}
	}

	private Task<bool> StopScanImplementation()
	{
		UpdateStatus(DeviceScanStatus.Stopping);

		//The device lost notification must be sent by the event dispatched to the device manager
		//Further it communicates with its KernelCommands so that it is not necessary to close the kernel here
		UpdateStatus(DeviceScanStatus.Stopped);

		// Also reached from a successful start-up, which is what marks the scan finished once the
		// device is found.
		_isScanning = false;

		return Task.FromResult(true);
	}
}
