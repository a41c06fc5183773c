using System.Collections.Immutable;
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

/// <summary>
/// Every update replaces the stored instance with a copy made with `with`. An instance held
/// elsewhere does not see later changes.
/// </summary>
public record ActiveDeviceScan
{
    /// <summary>
    /// Copies made with `with` keep this value, so a scan keeps its dictionary key across updates.
    /// </summary>
    public string Identifier { get; } = Guid.NewGuid().ToString().Replace("-", "");

    public required IDeviceScanner DeviceScanner { get; init; }

    public required ScanFilter ScanFilter { get; init; }
    public DeviceScanStatus Status { get; init; }

    /// <summary>
    /// Serial numbers of the devices found by the scan.
    /// </summary>
    public ImmutableList<string> FoundDevices { get; init; } = ImmutableList<string>.Empty;

    /// <summary>
    /// Progress of the scan, if known.
    /// </summary>
    public double? Progress { get; init; }

    /// <summary>
    /// Optional label describing what the scan is currently doing.
    /// </summary>
    public string? ProgressLabel { get; init; }

    /// <summary>
    /// Error code of the failed scan, if any.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Error message of the failed scan, if any.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Date and time when the scan failed, so the failure can be reported.
    /// </summary>
    public DateTimeOffset? FailedOn { get; init; }
}
