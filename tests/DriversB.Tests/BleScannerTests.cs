/*
 * Tests the BLE scanner base class through a subclass that filters on the IQ- name prefix. The
 * first test uses a radio the test drives itself, feeding it advertisements between StartScan and
 * StopScan. It checks filtering, duplicate suppression, and that stopping the scan stops the
 * radio. The second test uses InTheHandBleScanner on a host without Bluetooth and checks the
 * failure code and the final status.
 */
using Jalsavo.Sdk.Devices.Ble.Business.Communications;
using Jalsavo.Sdk.Devices.Ble.Business.Entities;
using Jalsavo.Sdk.Devices.Ble.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace DriversB.Tests;

public sealed class BleScannerTests
{
    /// <summary>A BLE driver's scanner as 010 builds one: name prefix in, serial from the name.</summary>
    private sealed class PrefixScanner(IBleScanner scanner) : BleDeviceScanner(scanner, (IBleGattClientFactory)null!)
    {
        /// <summary>
        /// The radio filter carries the prefix, and ShouldInclude checks it again,
        /// case-sensitively, on each advertisement.
        /// </summary>
        protected override BleScanFilter BuildScanFilter(ScanFilter filter) => new() { NamePrefix = "IQ-" };

        protected override bool ShouldInclude(BleAdvertisement advertisement) => advertisement.Name.StartsWith("IQ-", StringComparison.Ordinal);

        /// <summary>
        /// The serial is the name after its three-character prefix, so IQ-1001 gives 1001.
        /// </summary>
        protected override BleAvailableDevice CreateAvailableDevice(BleAdvertisement advertisement, ScanFilter filter) => new()
        {
            Advertisement = advertisement,
            DeviceClass = "glossmeter",
            SerialNumber = advertisement.Name[3..],
            SerialNumbers = [advertisement.Name[3..]]
        };
    }

    /// <summary>Advertisements handed in by the test instead of a radio.</summary>
    private sealed class Radio : IBleScanner
    {
        public bool IsScanning { get; private set; }
        public event EventHandler<BleAdvertisement>? AdvertisementReceived;
        /// <summary>
        /// FromResult of the assignment sets IsScanning and returns a task that has already
        /// completed.
        /// </summary>
        public Task StartAsync(BleScanFilter filter, CancellationToken cancellationToken = default) => Task.FromResult(IsScanning = true);
        public Task StopAsync() => Task.FromResult(IsScanning = false);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        /// <summary>
        /// Raises the event synchronously, so the scanner has handled each advertisement before
        /// Advertise returns.
        /// </summary>
        public void Advertise(string id, string name) => AdvertisementReceived?.Invoke(this, new BleAdvertisement { DeviceId = id, Name = name, ManufacturerData = new Dictionary<ushort, byte[]>() });
    }

    [Fact]
    public async Task ScanReportsEachMatchingDeviceOnce()
    {
        var radio = new Radio();
        var scanner = new PrefixScanner(radio);
        var found = new List<AvailableDevice>();
        scanner.DeviceFound += (_, device) => found.Add(device);

        Assert.True(await scanner.StartScan("scan-1", new ScanFilter { DeviceClass = "glossmeter", SerialNumberFilter = "" }));
        // NG-2002 lacks the prefix, and the second IQ-1001 from device aa is a repeat. Only 1001
        // and 3003 are reported, in arrival order.
        radio.Advertise("aa", "IQ-1001");
        radio.Advertise("bb", "NG-2002");
        radio.Advertise("aa", "IQ-1001");
        radio.Advertise("cc", "IQ-3003");
        await scanner.StopScan();

        Assert.Equal(["1001", "3003"], found.Select(device => device.SerialNumber));
        Assert.False(radio.IsScanning);
    }

    [Fact]
    public async Task ScanOnAHostWithoutBluetoothFailsWithTheStartCode()
    {
        var scanner = new PrefixScanner(new InTheHandBleScanner());
        var statuses = new List<DeviceScanStatus>();
        scanner.StatusChanged += (_, status) => statuses.Add(status);

        // Starting on a host without Bluetooth throws instead of returning false.
        var error = await Assert.ThrowsAsync<BleScanException>(() => scanner.StartScan("scan-2", new ScanFilter { DeviceClass = "glossmeter" }));

        Assert.Contains("44", error.ErrorCode);
        // The last status raised before the throw must be Failed.
        Assert.Equal(DeviceScanStatus.Failed, statuses.Last());
    }
}
