using System;
using System.Threading.Tasks;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.Sdk.Devices.Aesthetix.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business.Mock
{
	/// <summary>
	/// Defines a mock device scanner
	/// </summary>
	public class AesthetixMockDeviceScanner : DeviceScanner
	{
		/// <summary>
		/// Static, so the single-scan rule holds across all scanner instances in the process, not
		/// just this one.
		/// </summary>
		private static bool _isScanning = false;
		/// <summary>
		/// Static as well; each scan replaces the previous mock device.
		/// </summary>
		private static AesthetixMockDevice? _aesthetixInstance = null;
		private DeviceScanStatus? _status;
		private readonly ILifecycle lifecycle;

		/// <summary>
		/// Creates an instance of <see cref="AesthetixMockDeviceScanner"/>
		/// </summary>
		/// <param name="lifecycle">The Lifecycle reference</param>
		public AesthetixMockDeviceScanner(ILifecycle lifecycle)
		{
			this.lifecycle = lifecycle;
		}

		/// <inheritdoc/>
		public override event EventHandler<AvailableDevice>? DeviceFound;

		/// <inheritdoc/>
		public override event EventHandler<string>? DeviceLost;

		/// <inheritdoc/>
		public override event EventHandler? ClearDeviceList;

		/// <inheritdoc/>
		public override event EventHandler<DeviceScanStatus>? StatusChanged;

		/// <summary>
		/// Informs the caller that the device scan has ended
		/// </summary>
		public override event EventHandler? ScanTerminated;

		/// <summary>
		/// Updates the status and notifies the user
		/// </summary>
		/// <param name="status">The device status</param>
		private void UpdateStatus(DeviceScanStatus status)
		{
			_status = status;

			// We always fire the event, even if the status is not -Changed-, because
			// the Device Provider Service uses the same event to stop the scan on
			// client disconnection so this is the only common thing we can reliably
			// depend on
			StatusChanged?.Invoke(this, status);
		}

		/// <inheritdoc />
		protected override Task<bool> StartScanProcess()
		{
			// A second start before stop throws instead of running two scans; the flag is only
			// cleared by StopScanProcess.
			if (_isScanning)
			{
				throw new DeviceScanException(AesthetixErrorCodes.E13UnableToStartMultipleKernelScans,
					"Multiple instances of Aesthetix Kernel scans are not allowed.",
					ExceptionCategory.Operation);
			}

			_isScanning = true;

			// Fire and forget, so the start call returns straight away while the device shows up
			// about a second later through DeviceFound.
			AsyncHelper.RunAndForget(StartScanImplementation());

			return Task.FromResult(true);
		}

		/// <inheritdoc />
		protected override async Task<bool> StopScanProcess()
		{
			// This operation is executed by the Device Provider Service
			// after the scanning period so we block until the scanning procedure ends.
			// Anyway, the procedure is aborted to minize overall time.
			try
			{
				return await StopScanImplementation();
			}
			catch (Exception ex)
			{
				throw new DeviceScanException(
					AesthetixErrorCodes.E14ErrorWhileStoppingTheScan.ToString(),
					"Unable to stop the device scan properly.",
					ex);
			}
			finally
			{
				// Cleared in finally so a failed stop still lets a new scan start afterwards.
				_isScanning = false;

				// Inform the DEvice Provider Service that the scanning has ended.
				// It doesn't matter it has stopped because of a natural timeout or because
				// user asked for it.
				ScanTerminated?.Invoke(this, EventArgs.Empty);
			}
		}

		private async Task<bool> StartScanImplementation()
		{
			UpdateStatus(DeviceScanStatus.Running);

			// DeviceClass falls back to "aesthetix-mock" when no scan filter or filter class is
			// given; the serial number is fixed.
			_aesthetixInstance = new AesthetixMockDevice(lifecycle)
			{
				DeviceClass = ScanFilter?.DeviceClass ?? "aesthetix-mock",
				SerialNumber = "AEX8000000",
				SerialNumbers = []
			};

			UpdateStatus(DeviceScanStatus.Finalizing);

			// The delay makes discovery arrive after the Finalizing status, as a real scan would.
			await Task.Delay(1_000);

			var availableDevice = new AvailableDevice
			{
				Discovered = DateTimeOffset.UtcNow,
				DeviceClass = _aesthetixInstance.DeviceClass,
				SerialNumber = _aesthetixInstance.SerialNumber,
				SerialNumbers = []
			};

			DeviceFound?.Invoke(this, availableDevice);

			return true;
		}

		private async Task<bool> StopScanImplementation()
		{
			UpdateStatus(DeviceScanStatus.Aborting);

			// Stopping always passes through Aborting to Aborted with a one-second pause, whether
			// the start has finished or not.
			await Task.Delay(1_000);

			UpdateStatus(DeviceScanStatus.Aborted);

			return true;
		}
	}
}
