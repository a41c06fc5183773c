namespace Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

/// <summary>
/// Non-fatal failure detected during a device scan.
/// </summary>
/// <param name="ErrorCode">Stable error code identifying the failure type.</param>
/// <param name="Message">Human-readable failure message.</param>
public record DeviceScanFailure(string ErrorCode, string? Message);
