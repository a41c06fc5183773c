/*
 * Emulates a device scan for UI work. StartScanProcess sets a flag and launches a background task
 * without awaiting it. That task reports Initializing, clears the list, waits 500 ms, reports
 * Scanning and raises DeviceFound once with a fixed device. StopScanProcess clears the flag and
 * raises NotScanning and ScanTerminated.
 */
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.Glossmeters.Business.Mock
{
    /// <summary>
    /// Synthesises a single fake glossmeter after a short delay so the SDK
    /// app's scan UI has something to render during UI development.
    /// No BLE adapter is touched.
    /// </summary>
    public sealed class MockGlossmeterDeviceScanner(ILifecycle lifecycle) : DeviceScanner
    {
        /// <summary>
        /// Static, so the flag is shared by every scanner instance: while any instance is marked
        /// scanning, a start on another returns false.
        /// </summary>
        private static bool _isScanning = false;

        public override event EventHandler<AvailableDevice>? DeviceFound;
        public override event EventHandler<string>? DeviceLost;
        public override event EventHandler? ClearDeviceList;
        public override event EventHandler<DeviceScanStatus>? StatusChanged;
        public override event EventHandler? ScanTerminated;

        protected override Task<bool> StartScanProcess()
        {
            if (_isScanning) return Task.FromResult(false);
            _isScanning = true;
            // Fire-and-forget, so true is returned before the 500 ms delay and the device event
            // arrive later.
            Jalsavo.SeltaVex.Helpers.AsyncHelper.RunAndForget(StartScanImplementation());
            return Task.FromResult(true);
        }

        protected override Task<bool> StopScanProcess()
        {
            _isScanning = false;
            StatusChanged?.Invoke(this, DeviceScanStatus.NotScanning);
            ScanTerminated?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(true);
        }

        private async Task StartScanImplementation()
        {
            StatusChanged?.Invoke(this, DeviceScanStatus.Initializing);
            ClearDeviceList?.Invoke(this, EventArgs.Empty);
            await Task.Delay(500);
            StatusChanged?.Invoke(this, DeviceScanStatus.Scanning);

            // The serial begins with "NG", so MockGlossmeterDevice would derive the code "NG" from
            // it on Connect.
            var device = new AvailableDevice
            {
                DeviceClass = "glossmeter-mock",
                SerialNumber = "NG-MOCK-001",
                SerialNumbers = ["NG-MOCK-001"],
                Discovered = DateTimeOffset.UtcNow,
            };
            DeviceFound?.Invoke(this, device);
            Jalsavo.SeltaVex.Logger.RLog.Info("MockGlossmeterDeviceScanner emitted device {Serial}.", device.SerialNumber);
        }
    }
}
