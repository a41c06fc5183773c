namespace Jalsavo.Sdk.Devices.Business.Entities;

/// <summary>
/// Record equality compares Key, Type, Description and Unit, so definitions with equal fields are equal.
/// </summary>
public record DeviceOperationParameterDefinition
{
    public required string Key { get; init; }
    public required DeviceOperationParameterTypes Type { get; init; }
    public string? Description { get; init; }
    public string? Unit { get; init; }
}
