using Jalsavo.Sdk.Devices.Ble.Business.Communications;
using Jalsavo.Sdk.Devices.Ble.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.Glossmeters.Business;

/// <summary>
/// Scans for nearby Jalsavo glossmeters by matching advertising names that start with a known
/// 2-letter device prefix (<c>IQ</c> / <c>FX</c> / <c>NG</c> / <c>DO</c> / <c>DU</c>), or by the
/// device-info service being advertised.
/// </summary>
public sealed class GlossmeterDeviceScanner : BleDeviceScanner
{
    /// <summary>
    /// One scanner instance is shared by every GlossmeterDeviceScanner built with the public
    /// constructor and serves as both scanner and GATT client factory.
    /// </summary>
    private static readonly InTheHandBleScanner SharedScanner = new InTheHandBleScanner();

    /// <summary>Initializes a scanner for glossmeters.</summary>
    public GlossmeterDeviceScanner(ILifecycle lifecycle)
        : this(SharedScanner, SharedScanner)
    {
    }

    /// <summary>Test-friendly constructor: inject pre-built scanner and factory components.</summary>
    internal GlossmeterDeviceScanner(IBleScanner scanner, IBleGattClientFactory factory)
        : base(scanner, factory)
    {
    }

    /// <inheritdoc />
    protected override BleScanFilter BuildScanFilter(ScanFilter filter) => new()
    {
        OptionalServices = new[]
        {
            GlossmeterServiceUuids.MeasurementService,
            GlossmeterServiceUuids.DeviceInfoService,
        },
    };

    /// <inheritdoc />
    protected override bool ShouldInclude(BleAdvertisement advertisement)
    {
        // Advertising the device-info service is enough on its own; the name is not checked in
        // that case.
        if (advertisement.ServiceUuids.Contains(GlossmeterServiceUuids.DeviceInfoService))
        {
            return true;
        }

        var name = advertisement.Name ?? advertisement.LocalName;
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // A known prefix alone is not enough: "IQ" without a hyphen is rejected.
        var parts = name.Split('-');
        if (parts.Length < 2)
        {
            return false;
        }

        // Same codes as GlossmeterDeviceCodes, compared case-sensitively.
        return parts[0] is "NG" or "DU" or "DO" or "FX" or "IQ";
    }

    /// <inheritdoc />
    protected override BleAvailableDevice CreateAvailableDevice(BleAdvertisement advertisement, ScanFilter filter)
    {
        // "NG-123" gives serial "123"; with no hyphen the platform DeviceId is used, so the serial
        // is never null.
        var name = (advertisement.Name ?? advertisement.LocalName ?? string.Empty).Split('-');
        var serial = name.Length > 1 ? name[1] : advertisement.DeviceId;

        return new BleAvailableDevice
        {
            Discovered = advertisement.DiscoveredAt,
            DeviceClass = filter.DeviceClass,
            SerialNumber = serial,
            SerialNumbers = new[] { serial },
            Advertisement = advertisement,
        };
    }
}
