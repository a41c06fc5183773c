using System.Collections.Generic;
using System.Linq;
using Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// One harvested measurement in a batch. It carries per-level byte totals and
/// content groups; withheld files are left out of the content groups. Byte
/// totals are the sum of the matching <see cref="TamsManifestFile.Size"/>
/// values on that measurement's files, so they answer "how much data would
/// harvesting this level involve".
/// </summary>
public sealed record TamsHarvestBatchMeasurement
{
    public required string MeasId { get; init; }
    public int Count { get; init; }
    public string Timestamp { get; init; }
    public string Algorithm { get; init; }
    public string Surface { get; init; }
    public string Project { get; init; }
    public bool HashPending { get; init; }
    public long RowsBytes { get; init; }
    public long MapsBytes { get; init; }
    public long MapsSurfaceBytes { get; init; }
    public long FullBytes { get; init; }
    /// <summary>
    /// Defaults to an empty dictionary so a measurement built without From never has a null
    /// Contents.
    /// </summary>
    public IReadOnlyDictionary<string, long> Contents { get; init; } =
        new Dictionary<string, long>();

    internal static TamsHarvestBatchMeasurement From(TamsManifestMeasurement measurement)
    {
        return new TamsHarvestBatchMeasurement
        {
            MeasId = measurement.MeasId,
            Count = measurement.Count,
            Timestamp = measurement.Timestamp,
            Algorithm = measurement.Algo,
            Surface = measurement.Surface,
            Project = measurement.Project,
            HashPending = measurement.HashPending,
            RowsBytes = Bytes(measurement, HarvestLevel.Rows),
            MapsBytes = Bytes(measurement, HarvestLevel.Maps),
            MapsSurfaceBytes = Bytes(measurement, HarvestLevel.MapsSurface),
            FullBytes = Bytes(measurement, HarvestLevel.Full),
            Contents = measurement.Files
                .Where(file => !HarvestContent.IsWithheld(file.Name))
                .GroupBy(file => HarvestContent.Of(file.Name))
                .ToDictionary(
                    group => group.Key,
                    group => group.Sum(file => file.Size)),
        };
    }

    /// <summary>
    /// Sums the sizes of the files the level includes, so each level total counts only its own
    /// files. A measurement with no matching files gives 0.
    /// </summary>
    private static long Bytes(TamsManifestMeasurement measurement, HarvestLevel level)
        => measurement.Files
            .Where(file => level.Includes(file.Name))
            .Sum(file => file.Size);
}
