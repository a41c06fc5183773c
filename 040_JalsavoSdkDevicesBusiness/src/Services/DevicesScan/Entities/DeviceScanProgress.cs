namespace Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

/// <summary>
/// Optional progress information for a running device scan.
/// </summary>
/// <param name="Value">Progress value in the range 0 to 1 when known; otherwise null.</param>
/// <param name="Label">Optional human-readable progress label.</param>
public record DeviceScanProgress(double? Value, string? Label);
