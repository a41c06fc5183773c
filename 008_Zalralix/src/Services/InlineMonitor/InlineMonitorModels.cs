using System.Collections.Generic;

namespace Zalralix.Services.InlineMonitor;

/// <summary>
/// One value an inline monitor session checks.
/// </summary>
public sealed record InlineMonitorValue
{
    /// <summary>
    /// Identifies the value; Label is what is displayed.
    /// </summary>
    public required string Key { get; init; }

    public required string Label { get; init; }

    public string? Unit { get; init; }

    /// <summary>
    /// Number of decimal places, two unless set.
    /// </summary>
    public int Decimals { get; init; } = 2;
}

/// <summary>
/// A monitoring preset: which device class and profile it runs against, the
/// snap rhythm (image mode and/or interval) and the values.
/// </summary>
public sealed record InlineMonitorPreset
{
    /// <summary>
    /// A new 32-character hex id is generated for each preset that is not given one.
    /// </summary>
    public string Id { get; init; } = System.Guid.NewGuid().ToString("N");

    public required string Name { get; init; }

    public required string DeviceClass { get; init; }

    /// <summary>Measurement-family key.</summary>
    public string MeasurementKey { get; init; } = "measure";

    public string? ProfileId { get; init; }

    public List<InlineMonitorValue> Values { get; init; } = new();

    /// <summary>Image mode; 'none' makes the preset image-less.</summary>
    public string ImageMode { get; init; } = "none";

    /// <summary>For mode 'n'.</summary>
    public int? ImageEveryN { get; init; }

    /// <summary>Interval in milliseconds.</summary>
    public int? IntervalMs { get; init; }

    /// <summary>Frame count.</summary>
    public int? Count { get; init; }

    /// <summary>Total session duration in seconds.</summary>
    public double? DurationSeconds { get; init; }

    /// <summary>Trend length per value.</summary>
    public int TrendLength { get; init; } = 100;

    /// <summary>
    /// Defaults to three consecutive failures.
    /// </summary>
    public int MaxConsecutiveFailures { get; init; } = 3;

    /// <summary>Resume an interrupted run.</summary>
    public bool AutoResume { get; init; } = true;

    /// <summary>
    /// Unset applies no disk space limit of its own.
    /// </summary>
    public int? MinimumFreeDiskMb { get; init; }

    /// <summary>Reference to a tolerance set.</summary>
    public string? ToleranceId { get; init; }
}

/// <summary>
/// How an inline measuring view is displayed as a table.
/// </summary>
public sealed record InlineTableView
{
    /// <summary>The bundle whose devices feed the view.</summary>
    public required string BundleId { get; init; }

    /// <summary>
    /// Empty by default, so a new view shows no values until some are added.
    /// </summary>
    public List<InlineMonitorValue> Values { get; init; } = new();

    /// <summary>Trend history length per value.</summary>
    public int TrendLength { get; init; } = 100;
}
