namespace Jalsavo.Sdk.Devices.Business.Entities;

/// <summary>
/// A device found by a scanner and not yet connected.
/// </summary>
public class AvailableDevice
{
    /// <summary>
    /// DevicesService replaces it with the earlier identifier when a device is found again.
    /// </summary>
    public string Identifier { get; set; } = Guid.NewGuid().ToString("N");
    public string DeviceClass { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public IEnumerable<string> SerialNumbers { get; set; } = [];
    public string? HardwareId { get; set; }
    public string? ModelName { get; set; }
    public string? HardwareVersion { get; set; }
    public string? FirmwareVersion { get; set; }
    public string? SoftwareVersion { get; set; }
    public List<string> ComponentVersions { get; set; } = [];
    public DateTimeOffset Discovered { get; set; }
}
