using System;

namespace Jalsavo.ElementsHub.Endpoints.Scan.Satellite;

/// <summary>
///     Representation of an active device scan operation.
/// </summary>
public record ActiveDeviceScanV1Dto
{
    private readonly string identifier;
    private readonly ScanFilterV1Dto scanFilter;
    private readonly string status;
    private readonly string[] foundDevices = Array.Empty<string>();
    private readonly string progressLabel;
    private readonly string errorCode;
    private readonly string errorMessage;

    /// <summary>
    ///     Gets the identifier of the scan operation.
    /// </summary>
    public required string Identifier { get => identifier; init => identifier = value; }

    /// <summary>
    ///     Gets the scan filter matcher.
    /// </summary>
    public required ScanFilterV1Dto ScanFilter { get => scanFilter; init => scanFilter = value; }

    /// <summary>
    ///     Gets the status of the scan operation.
    /// </summary>
    public required string Status { get => status; init => status = value; }

    /// <summary>
    ///     Gets the array of identifiers of found matching devices.
    /// </summary>
    public string []FoundDevices { get => foundDevices; init => foundDevices = value; }

    /// <summary>
    ///     Gets the optional progress value.
    /// </summary>
    public double? Progress { get; init; }

    /// <summary>
    ///     Gets the progress message.
    /// </summary>
    public string ProgressLabel { get => progressLabel; init => progressLabel = value; }

    /// <summary>
    ///     Gets the error code if the scan failed.
    /// </summary>
    public string ErrorCode { get => errorCode; init => errorCode = value; }

    /// <summary>
    ///     Gets the error message if the scan failed.
    /// </summary>
    public string ErrorMessage { get => errorMessage; init => errorMessage = value; }
}
