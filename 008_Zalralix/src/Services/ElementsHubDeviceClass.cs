namespace Zalralix.Services;

/// <summary>
/// Represents a device class definition from Elements Hub
/// </summary>
/// <param name="Identifier">Device class identifier (e.g., "Easyview-6000")</param>
/// <param name="Title">Human-readable title</param>
/// <param name="IsMock">Whether this is a mock/simulated device class</param>
public record ElementsHubDeviceClass(
    string Identifier,
    string Title,
    bool IsMock,
    string ImageUrl,
    IReadOnlyList<string>? Capabilities = null);
