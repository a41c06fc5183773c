namespace Zalralix.Services;

/// <summary>
/// Represents a device from Elements Hub
/// </summary>
public record ElementsHubDevice
{
    /// <summary>
    /// All three members are required, so an instance cannot be created without setting each one.
    /// </summary>
    public required string Identifier { get; init; }

    public required string DeviceClass { get; init; }

    public required string SerialNumber { get; init; }
}
