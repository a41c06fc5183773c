namespace Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

/// <summary>
/// Filters applied while scanning for devices.
/// </summary>
public record ScanFilter
{
    /// <summary>
    /// The class name of the device driver to scan for.
    /// Use null to scan all drivers.
    /// </summary>
    public required string? DeviceClass { get; init; }

    /// <summary>
    /// Filters devices by serial number. Only drivers that support serial-number scanning apply this filter.
    /// Use null to not filter by serial number.
    /// </summary>
    public string? SerialNumberFilter { get; init; }

    /// <summary>
    /// Filters devices by IP address. Only drivers that support IP address scanning apply this filter.
    /// Use null to not filter by IP address.
    /// </summary>
    public string? IpAddressFilter { get; init; }
}
