namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

using System.Text.Json.Serialization;

/// <summary>
///     A request to pull data off a TAM V2 and stage it as .tams artifacts.
///     Mirrors the tams-data CLI flags one-for-one so the standalone tool and the
///     app share one engine.
/// </summary>
public sealed record HarvestRequest {

    /// <summary>
    /// The default of 4 lies inside the documented range of 1 to 8.
    /// </summary>
    public const int DefaultParallelDownloads = 4;
    /// <summary>
    /// ParallelDownloads is not clamped to this bound here, so a setter can still pass a value
    /// outside 1 to 8.
    /// </summary>
    public const int MaxParallelDownloads = 8;

    /// <summary>Device address (USB serial or IP), as reported by discovery.</summary>
    public required string Address { get; init; }

    /// <summary>Instrument serial (e.g. "TAMS-E-1195"), as reported by discovery.</summary>
    public required string Serial { get; init; }

    /// <summary>What to bring off the device. Defaults to <see cref="HarvestLevel.Maps" />.</summary>
    public HarvestLevel Level { get; init; } = HarvestLevel.Maps;

    /// <summary>Prefer USB iBrain:6432 over TCP 6431 (matches the CLI's -wired).</summary>
    public bool PreferWired { get; init; } = true;

    /// <summary>Concurrent measurement+store downloads (1..8, see Milestone 10).</summary>
    public int ParallelDownloads { get; init; } = DefaultParallelDownloads;

    /// <summary>CLEAR or DHR artifacts for this pull (Milestone 9 output profile).</summary>
    public HarvestOutput Output { get; init; }

    /// <summary>
    ///     Restrict the pull to these measurement GUIDs. Empty list or
    ///     <c>["current"]</c> means "the latest clear measurement on the device".
    ///     An empty-after-filtering selection is a fail-closed error.
    /// </summary>
    public IReadOnlyList<string> MeasIds { get; init; }

    /// <summary>
    ///     Optional locally known staged measurements (runId -> level). When a
    ///     selected measurement's run is already present here, the engine does
    ///     not re-run the level=all discovery / level=db header re-read for it -
    ///     the app resume path's main speedup. On-disk completion markers are
    ///     still verified; this control skips only redundant network enumeration.
    ///     Never serialized (server provenance stays the source of truth).
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, HarvestLevel>? Holdings { get; init; }

    /// <summary>
    ///     Single explicit re-download control (replaces ForceRedownload +
    ///     create-if-missing flags). <c>false</c> = resume: trust only valid
    ///     completion markers; invalid markers are ignored and the measurement
    ///     is rebuilt. <c>true</c> = always rebuild selected artifacts (markers
    ///     still recorded). No flag pretends the network was skipped.
    /// </summary>
    public bool Redownload { get; init; }

}

/// <summary>
///     Per-measurement stage timings (seconds). Empty stages (for example
///     export when only CLEAR artifacts exist) are 0.000. DownloadMbps is the
///     best download rate seen for the measurement (null when unknown).
/// </summary>
public sealed record HarvestStageTimings {

    /// <summary>
    /// All stage times are in seconds; a stage that did no work is reported as 0 rather than left
    /// out.
    /// </summary>
    public double SetupSeconds { get; init; }
    public double RowsSeconds { get; init; }
    public double DownloadSeconds { get; init; }
    public double VerifySeconds { get; init; }
    public double ExportSeconds { get; init; }
    /// <summary>
    /// Nullable, unlike the stage times, so an unknown download rate can be told apart from a
    /// measured rate of zero.
    /// </summary>
    public double? DownloadMegabytesPerSecond { get; init; }

}
