using Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// One harvested measurement waiting in a streaming harvest: its RAE export and what it is.
/// </summary>
public sealed record HarvestDelivery(string MeasId, HarvestLevel Level, string SourceIdentifier, byte[] Rae);

/// <summary>
/// One event of a harvest's stream. Ids count from 1 in publishing order.
/// </summary>
public sealed record HarvestEvent(long Id, string Type, object Data);

/// <summary>
/// A measurement whose files are all held at a level: what the exporters convert.
/// </summary>
public sealed record HarvestCompletion(TamsManifestMeasurement Manifest, HarvestLevel Level, string Serial);
