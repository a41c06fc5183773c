/*
 * Runs the glossmeter mock through scan, connect and measure on its own hub, checking the
 * published component, values and units. The second test checks that a second scan for the same
 * class is refused while the first still runs.
 */
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;
using Jalsavo.Sdk.Devices.Glossmeters.Business.Mock;

namespace DriversA.Tests;

public sealed class GlossmeterMockTests : IDisposable
{
    private readonly Hub _hub = new();

    public void Dispose() => _hub.Dispose();

    [Fact]
    public async Task ScanConnectMeasureGlossValues()
    {
        var (scan, available) = await _hub.ScanFor<MockGlossmeterDeviceScanner, MockGlossmeterDevice>("glossmeter-mock");
        Assert.Equal("NG-MOCK-001", available.SerialNumber);
        var device = await _hub.Devices.ConnectDevice(available.Identifier, []);
        MeasurementComponent? published = null;
        // The handler keeps the component the device publishes, to compare it with what the
        // command service returns.
        device.MeasurementPublished += (_, component) => published = component;

        var measurement = await _hub.Commands.ExecuteMeasurement(device, "measure");

        // The published component must be the very object the command returned.
        Assert.Same(measurement, published);
        var gloss60 = measurement.Components!.Single(component => component.Name == "GLOSS60");
        // IsType requires the value to be a boxed double, not another numeric type, before the 60
        // to 80 range is checked.
        Assert.InRange(Assert.IsType<double>(((SingleMeasurementData)gloss60.Data!).Value), 60, 80);
        Assert.Equal("GU", gloss60.Metadata!.Unit);
        Assert.Equal("HU", measurement.Components!.Single(component => component.Name == "Haze").Metadata!.Unit);

        Assert.True(await _hub.Devices.DisconnectDevice(available.Identifier));
        await _hub.Scans.StopScan(scan.Identifier);
    }

    [Fact]
    public async Task ASecondScanIsRefusedWhileOneRuns()
    {
        var (scan, _) = await _hub.ScanFor<MockGlossmeterDeviceScanner, MockGlossmeterDevice>("glossmeter-mock");

        // The refusal does not throw. The returned scan simply has an identifier that GetScan does
        // not know.
        var second = await _hub.Scans.StartScan(new StartScanRequest { DeviceClass = "glossmeter-mock" });

        Assert.Null(_hub.Scans.GetScan(second.Identifier));
        await _hub.Scans.StopScan(scan.Identifier);
    }
}
