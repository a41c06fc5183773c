namespace Jalsavo.Sdk.Devices.Business.Entities;

/// <summary>
/// A command, measurement trigger or calibration a device offers.
/// </summary>
public record DeviceCommandDefinition
{
    public string Identifier { get; init; } = string.Empty;
    public string? Title { get; init; }
    public string? Category { get; init; }
    public string? Description { get; init; }
    public List<DeviceOperationParameterDefinition> Parameters { get; init; } = [];
}
