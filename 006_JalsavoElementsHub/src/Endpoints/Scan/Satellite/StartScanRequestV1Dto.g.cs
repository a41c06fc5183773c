using System.ComponentModel.DataAnnotations;

#nullable enable

namespace Jalsavo.ElementsHub.Endpoints.Scan.Satellite;

/// <summary>
///     The start request for a device scan.
/// </summary>
public record StartScanRequestV1Dto
{
    private readonly string deviceClass = null!;
    private readonly string? serialNumberFilter;
    private readonly string? ipAddressFilter;

    /// <summary>
    ///     Gets the class name or alias of device to search and match to.
    /// </summary>
    [Required]
    public required string DeviceClass { get => deviceClass; init => deviceClass = value; }

    /// <summary>
    ///     Gets the serial number of the device to search or null to search by class.
    /// </summary>
    public string? SerialNumberFilter { get => serialNumberFilter; init => serialNumberFilter = value; }

    /// <summary>
    ///     Gets the IP of the device to search or null to search by class.
    /// </summary>
    public string? IpAddressFilter { get => ipAddressFilter; init => ipAddressFilter = value; }
}
