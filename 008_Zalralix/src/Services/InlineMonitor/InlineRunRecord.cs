namespace Zalralix.Services.InlineMonitor;

/// <summary>
/// Per-device tag linking a sibling .zalralix project to the inline run it
/// captured.
/// </summary>
public sealed record InlineRunRecord
{
    /// <summary>
    /// Required members must all be set in the object initializer, or the code won't compile.
    /// </summary>
    public required string RunId { init; get; }
    public required string DeviceIdentifier { init; get; }
    public required string DeviceClass { init; get; }
    public required string SerialNumber { init; get; }
    public required string BundleId { init; get; }
    public required string BundleName { init; get; }
    public required InlineMonitorPreset Preset { init; get; }
    /// <summary>
    /// Not required, so omitting it leaves default(DateTimeOffset) instead of a compile error.
    /// </summary>
    public DateTimeOffset StartedAt { init; get; }
}
