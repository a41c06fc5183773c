namespace Jalsavo.Sdk.Devices.Business.Entities;

/// <summary>
/// A key and value handed to a connect, command, measurement or calibration call.
/// </summary>
public record DeviceOperationParameter
{
    public required string Key { get; init; }
    public object? Value { get; init; }
}
