using System;
using System.Collections.Generic;

namespace Jalsavo.DataVault.Entities.Business.Jobs;

/// <summary>
/// One calibration run against a device: which calibration, the parameters
/// it was given and the results it produced.
/// </summary>
public record JobCalibration
{
    /// <summary>
    /// Stable handle for the calibration.
    /// </summary>
    public required string CalibrationKey { get; set; }

    /// <summary>
    /// Human-readable calibration title, when reported.
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Identifier of the device the calibration ran against, when reported.
    /// </summary>
    public string? DeviceIdentifier { get; set; }

    /// <summary>
    /// Device class the calibration ran against, when reported.
    /// </summary>
    public string? DeviceClass { get; set; }

    /// <summary>
    /// Serial number of the device the calibration ran against, when reported.
    /// </summary>
    public string? SerialNumber { get; set; }

    /// <summary>
    /// Instant the calibration completed.
    /// </summary>
    public DateTime At { get; set; }

    /// <summary>
    /// Whether the calibration reported success.
    /// </summary>
    public bool Succeeded { get; set; }

    /// <summary>
    /// Device-specific failure code, when the calibration did not succeed.
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Human-readable failure reason, when the calibration did not succeed.
    /// </summary>
    public string? Error { get; set; }

    /// <summary>
    /// The parameters the calibration was given, by key.
    /// </summary>
    public Dictionary<string, string?> Parameters { get; set; } = new();

    /// <summary>
    /// The results the calibration produced, by key.
    /// </summary>
    public Dictionary<string, string?> Results { get; set; } = new();
}
