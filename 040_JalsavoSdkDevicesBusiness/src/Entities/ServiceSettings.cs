/*
 * Holds the application, device data and device log root directories, and builds a per-device path
 * by joining a device key onto the matching root.
 */
namespace Jalsavo.Sdk.Devices.Business.Entities;

public record ServiceSettings
{
    public required string ApplicationDirectory { get; init; }
    public required string DevicesDataDirectory { get; init; }
    public required string DevicesLogDirectory { get; init; }

    /// <summary>
    /// Path.Combine returns deviceKey unchanged if it is a rooted path.
    /// </summary>
    public string GetDataDirectoryForDevice(string deviceKey) =>
        Path.Combine(DevicesDataDirectory, deviceKey);

    public string GetLogDirectoryForDevice(string deviceKey) =>
        Path.Combine(DevicesLogDirectory, deviceKey);
}
