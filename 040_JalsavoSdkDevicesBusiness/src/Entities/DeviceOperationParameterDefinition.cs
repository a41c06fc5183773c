namespace Jalsavo.Sdk.Devices.Business.Entities;

/// <summary>
/// Record equality compares Key, Type and Description, so definitions with equal fields are equal.
/// </summary>
public record DeviceOperationParameterDefinition
{
    public required string Key { get; init; }
    public required DeviceOperationParameterTypes Type { get; init; }
    public string? Description { get; init; }
}
