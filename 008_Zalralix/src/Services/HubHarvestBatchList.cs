namespace Zalralix.Services;

/// <summary>
///   The hub as the batches in it, with its serial, its firmware and whether hashing is running.
/// </summary>
public sealed record HubHarvestBatchList( string Serial, string? Firmware, bool HashingRunning, IReadOnlyList<HubHarvestBatch> Batches );
