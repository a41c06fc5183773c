namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// A measurement that fully exhausted its retry budget and was removed from the
/// coordinator's tracking maps, turned into a per-tam event. Consumer stamps
/// transient termination on the matching task (if any) and folds it into the
/// per-tam failure accumulator for the closing failure-summary block.
///
/// Value equality lets failure lists use plain <c>.Contains()</c> / <c>.Distinct()</c>.
/// </summary>
public sealed record HarvestFailedEvent(string MeasId, string Code, string Reason);
