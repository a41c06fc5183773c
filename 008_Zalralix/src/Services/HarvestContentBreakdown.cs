/*
 * Counts, per content kind and harvest level, how many measurements with a positive Count hold
 * that kind. Both public methods first filter through Singles. Gaps reports fetched kinds, other
 * than "data", that some measurements lack. Summary reports every kind, splitting what arrived
 * from what stays on the instrument.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zalralix.Services;

public sealed record HarvestContentGap(string Kind, int Holding, int Of);

public sealed record HarvestContentLine(string Kind, bool Fetched, int Arrived,
    int NotOnInstrument, int LeftOnInstrument, long LeftBytes);

public static class HarvestContentBreakdown
{
    public static IReadOnlyList<HarvestContentGap> Gaps(
        IEnumerable<HubHarvestMeasurement> batch, string level)
    {
        List<HubHarvestMeasurement> singles = Singles(batch);
        if (singles.Count == 0)
        {
            return [];
        }

        // Kinds keep HubHarvestContents.All order. For example, 7 of 10 measurements holding a
        // kind yields a gap of 7 of 10, while 10 of 10 is dropped.
        return HubHarvestContents.All
            .Where(kind => kind != "data" && HubHarvestContents.FetchedAt(level, kind))
            .Select(kind => new HarvestContentGap(kind,
                singles.Count(measurement => measurement.Holds(kind)), singles.Count))
            .Where(gap => gap.Holding < gap.Of)
            .ToList();
    }

    public static IReadOnlyList<HarvestContentLine> Summary(
        IEnumerable<HubHarvestMeasurement> delivered, string level)
    {
        List<HubHarvestMeasurement> singles = Singles(delivered);
        return HubHarvestContents.All.Select(kind =>
        {
            bool fetched = HubHarvestContents.FetchedAt(level, kind);
            List<HubHarvestMeasurement> onDevice = singles.Where(measurement => measurement.Holds(kind)).ToList();
            // A fetched kind counts its holders as arrived and leaves nothing behind. An unfetched
            // kind reports its holders, and their summed bytes, as left on the instrument.
            return new HarvestContentLine(kind, fetched,
                fetched ? onDevice.Count : 0,
                singles.Count - onDevice.Count,
                fetched ? 0 : onDevice.Count,
                fetched ? 0L : onDevice.Sum(measurement => measurement.BytesOf(kind)));
        }).ToList();
    }

    private static List<HubHarvestMeasurement> Singles(IEnumerable<HubHarvestMeasurement> measurements)
        => measurements.Where(measurement => measurement.Count > 0).ToList();
}
