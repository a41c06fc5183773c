using Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// Display-ready batch list, built from the device manifest.
/// </summary>
public sealed record TamsHarvestBatchList
{
    /// <summary>Device serial.</summary>
    public required string Serial { get; init; }

    /// <summary>Device firmware string.</summary>
    public string Firmware { get; init; }

    /// <summary>Device harvest mode.</summary>
    public TamsHarvestMode HarvestMode { get; init; }

    /// <summary>True while the device reports a hash job running.</summary>
    public bool HashingRunning { get; init; }

    /// <summary>All batches, ordered by batch number.</summary>
    public IReadOnlyList<TamsHarvestBatch> Batches { get; init; } = [];

    /// <summary>
    /// Batches group measurements by batch number in ascending order, so batch numbers need not be
    /// contiguous. A manifest with no measurements yields an empty list. Serial comes from the
    /// manifest and Firmware from the device info.
    /// </summary>
    internal static TamsHarvestBatchList From(
        TamsDeviceInfo device,
        TamsManifest manifest)
        => new()
        {
            Serial = manifest.Serial,
            Firmware = device.Firmware,
            HarvestMode = manifest.HarvestMode,
            HashingRunning = manifest.HashingRunning,
            Batches = manifest.Measurements
                .GroupBy(static measurement => measurement.Batch)
                .OrderBy(static group => group.Key)
                .Select(TamsHarvestBatch.From)
                .ToList(),
        };
}
