using Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>A single batch aggregated from manifest measurements.</summary>
public sealed record TamsHarvestBatch
{
    /// <summary>Batch number.</summary>
    public required int Batch { get; init; }

    /// <summary>Batch name/title, if any measurement in it carried one.</summary>
    public string? Name { get; init; }

    /// <summary>Number of real measurements (count>0) in this batch.</summary>
    public int MeasurementCount { get; init; }

    /// <summary>True when any measurement in this batch is an average.</summary>
    public bool HasAverage { get; init; }

    /// <summary>Earliest measurement timestamp.</summary>
    public string? FirstTimestamp { get; init; }

    /// <summary>Latest measurement timestamp.</summary>
    public string? LastTimestamp { get; init; }

    /// <summary>Distinct surfaces present in this batch.</summary>
    public IReadOnlyList<string> Surfaces { get; init; } = [];

    /// <summary>Distinct algorithms present in this batch.</summary>
    public IReadOnlyList<string> Algorithms { get; init; } = [];

    /// <summary>Distinct projects present in this batch.</summary>
    public IReadOnlyList<string> Projects { get; init; } = [];

    /// <summary>Measurements in this batch still awaiting a hash.</summary>
    public int HashPending { get; init; }

    /// <summary>Sum of per-measurement RowsBytes.</summary>
    public long RowsBytes { get; init; }

    /// <summary>Sum of per-measurement MapsBytes.</summary>
    public long MapsBytes { get; init; }

    /// <summary>Sum of per-measurement MapsSurfaceBytes.</summary>
    public long MapsSurfaceBytes { get; init; }

    /// <summary>Sum of per-measurement FullBytes.</summary>
    public long FullBytes { get; init; }

    /// <summary>Per-measurement breakdown, ordered by measurement count.</summary>
    public IReadOnlyList<TamsHarvestBatchMeasurement> Measurements { get; init; }
        = [];

    /// <summary>
    /// A measurement whose Count is 0 is treated as an average. It sets HasAverage and is left out
    /// of MeasurementCount, but it still counts toward the size totals, surfaces, algorithms,
    /// projects and HashPending.
    /// </summary>
    internal static TamsHarvestBatch From(
        IGrouping<int, TamsManifestMeasurement> group)
    {
        // Rows are sorted by Count, so averages (Count 0) come first. The byte totals below are
        // summed from these converted rows rather than from the raw group.
        var measurements = group
            .OrderBy(static measurement => measurement.Count)
            .Select(TamsHarvestBatchMeasurement.From)
            .ToList();

        // Null timestamps are dropped. They are sorted as ordinal strings, so first and last are
        // earliest and latest only when the timestamp format sorts lexically. With no timestamps,
        // both come out null.
        var timestamps = group
            .Select(static measurement => measurement.Timestamp)
            .OfType<string>()
            .Order(StringComparer.Ordinal)
            .ToList();

        // Name is the first non-empty BatchName in manifest order, not in the Count order used for
        // Measurements.
        return new TamsHarvestBatch
        {
            Batch = group.Key,
            Name = group
                .Select(static measurement => measurement.BatchName)
                .FirstOrDefault(static name => !string.IsNullOrEmpty(name)),
            MeasurementCount = group.Count(static measurement => measurement.Count > 0),
            HasAverage = group.Any(static measurement => measurement.Count == 0),
            FirstTimestamp = timestamps.FirstOrDefault(),
            LastTimestamp = timestamps.LastOrDefault(),
            Surfaces = Distinct(group.Select(static measurement => measurement.Surface)),
            Algorithms = Distinct(group.Select(static measurement => measurement.Algo)),
            Projects = Distinct(group.Select(static measurement => measurement.Project)),
            HashPending = group.Count(static measurement => measurement.HashPending),
            RowsBytes = measurements.Sum(static measurement => measurement.RowsBytes),
            MapsBytes = measurements.Sum(static measurement => measurement.MapsBytes),
            MapsSurfaceBytes = measurements.Sum(
                static measurement => measurement.MapsSurfaceBytes),
            FullBytes = measurements.Sum(static measurement => measurement.FullBytes),
            Measurements = measurements,
        };
    }

    /// <summary>
    /// Null and empty values are dropped. Deduplication is ordinal and case-sensitive, so "A" and
    /// "a" are both kept. The result is sorted ordinally, which gives a stable display order.
    /// </summary>
    private static IReadOnlyList<string> Distinct(IEnumerable<string?> values)
        => values
            .Where(static value => !string.IsNullOrEmpty(value))
            .Select(static value => value!)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
}
