namespace Zalralix.Porters;

/// <summary>One calibration event as Porters sees it: what was targeted, every result point the worker reported,
/// and the pass/fail summary. The Porters shell builds one after each calibration and stores it against the
/// plug-in job's tab. The shape is fixed so any future Porter can rely on it; the bits that vary
/// from calibration to calibration (sample counts, confidence interval, per-reading detail) go in the free-form
/// <see cref="Results"/> dictionary.</summary>
public sealed record PorterJobCalibration
{
    /// <summary>The calibration key used to store this calibration (device class + serial number, flattened).</summary>
    public string CalibrationKey { get; init; } = "";

    /// <summary>Short tab title, e.g. "Calibration, Aug 25".</summary>
    public string Title { get; init; } = "";

    /// <summary>The worker device class that calibrated, e.g. "collector".</summary>
    public string DeviceClass { get; init; } = "";

    /// <summary>The instrument serial number that was calibrated.</summary>
    public string SerialNumber { get; init; } = "";

    /// <summary>When the calibration was recorded, UTC.</summary>
    public DateTimeOffset At { get; init; }

    /// <summary>True when the calibration passed; false when it failed.</summary>
    public bool Succeeded { get; init; }

    /// <summary>The worker's failure code when it failed, or null.</summary>
    public string? ErrorCode { get; init; }

    /// <summary>The worker's failure message when it failed, or null.</summary>
    public string? Error { get; init; }

    /// <summary>The calibration point the worker was aimed at: the value the reference said the instrument should
    /// have read, what's shown on screen in percent. Keys are whatever the worker emitted.</summary>
    public IReadOnlyDictionary<string, string> Parameters { get; init; } = new Dictionary<string, string>();

    /// <summary>Everything the worker reported back at the calibration point; keys are whatever the worker emitted
    /// (gauge, sample count, confidence interval, limits, ...). The Porters shell renders these as-is; a Porter
    /// that wants a richer report can read the key/value pairs it knows about and ignore the rest.</summary>
    public IReadOnlyDictionary<string, string> Results { get; init; } = new Dictionary<string, string>();
}
