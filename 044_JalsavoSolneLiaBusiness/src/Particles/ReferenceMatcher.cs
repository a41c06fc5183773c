/*
 * Matches a sample's feature values against labeled reference points by weighted, range-normalized
 * Euclidean distance. Match first derives each metric's minimum and range from the references,
 * then DistanceTo scores every reference with them. It reports the nearest label, a confidence
 * from the gap to the runner-up, and an ordinal index that InterpolateIndex blends from the two
 * nearest indexed references.
 */
using System.Collections.Generic;
using System.Linq;

namespace Jalsavo.SolneLia.Business.Particles;

public static class ReferenceMatcher
{
    private const double Epsilon = 1e-9;

    public static MatchResult Match(IReadOnlyList<ReferencePoint> references, IReadOnlyDictionary<string, double> sample, IReadOnlyList<FeatureWeight> weights)
    {
        if (references.Count == 0)
            return null;

        // Only metrics with a positive weight and at least one non-NaN reference value are kept; a
        // NaN weight also fails the > 0 test.
        var usable = new List<(string MetricId, double Weight, double Minimum, double Scale)>();
        foreach (var weight in weights)
        {
            if (!(weight.Weight > 0))
                continue;

            var minimum = double.PositiveInfinity;
            var maximum = double.NegativeInfinity;
            var found = false;
            foreach (var reference in references)
            {
                if (!reference.Features.TryGetValue(weight.MetricId, out var value) || double.IsNaN(value))
                    continue;

                minimum = System.Math.Min(minimum, value);
                maximum = System.Math.Max(maximum, value);
                found = true;
            }

            if (!found)
                continue;

            var extent = maximum - minimum;
            // A range at or below Epsilon, as when every reference holds 3.0, gets scale 1 so the
            // division stays finite.
            usable.Add((weight.MetricId, weight.Weight, minimum, extent > Epsilon ? extent : 1));
        }

        if (usable.Count == 0)
            return null;

        // OrderBy is a stable sort, so references at equal distance keep their input order.
        var ranked = references
            .Select(reference => new RankedReference(reference.Label, DistanceTo(reference.Features, sample, usable), reference.OrdinalIndex))
            .OrderBy(entry => entry.Distance)
            .ToList();

        var nearest = ranked[0];
        var runnerUp = ranked.Count > 1 ? ranked[1].Distance : double.PositiveInfinity;
        // Distances 1 and 3 give 3 / 4 = 0.75, and equal distances give 0.5. With a single
        // reference, or when both distances are near zero, the confidence is 1.
        var confidence = double.IsPositiveInfinity(runnerUp)
            ? 1
            : nearest.Distance + runnerUp > Epsilon ? runnerUp / (nearest.Distance + runnerUp) : 1;

        return new MatchResult(
            nearest.Label,
            nearest.Distance,
            confidence,
            InterpolateIndex(ranked),
            ranked);
    }

    private static double DistanceTo(IReadOnlyDictionary<string, double> reference, IReadOnlyDictionary<string, double> sample, List<(string MetricId, double Weight, double Minimum, double Scale)> usable)
    {
        var sum = 0.0;
        foreach (var (metricId, weight, minimum, scale) in usable)
        {
            // A missing or NaN value falls back to the metric's minimum, so a metric absent on
            // both sides adds nothing to the sum.
            var referenceValue = reference.TryGetValue(metricId, out var refValue) && !double.IsNaN(refValue) ? refValue : minimum;
            var sampleValue = sample.TryGetValue(metricId, out var value) && !double.IsNaN(value) ? value : minimum;
            var normalizedDelta = (sampleValue - referenceValue) / scale;
            sum += weight * normalizedDelta * normalizedDelta;
        }

        return System.Math.Sqrt(sum);
    }

    // Two-nearest inverse-distance average over the ordered bin indices, so a sample
    // lying between bins reports a fractional index instead of snapping to one bin.
    private static double? InterpolateIndex(IReadOnlyList<RankedReference> ranked)
    {
        // These are the two nearest references that have an index, which need not be ranked[0] and
        // ranked[1].
        var nearest = ranked.Where(entry => entry.OrdinalIndex.HasValue).Take(2).ToList();
        if (nearest.Count == 0)
            return null;
        if (nearest.Count == 1)
            return nearest[0].OrdinalIndex;

        // Epsilon keeps an exact match finite. Indices 2 and 4 at distances 1 and 3 get weights 1
        // and 1/3, which gives (2 + 4/3) / (4/3) = 2.5.
        var weightA = 1 / (nearest[0].Distance + Epsilon);
        var weightB = 1 / (nearest[1].Distance + Epsilon);
        return (nearest[0].OrdinalIndex.Value * weightA + nearest[1].OrdinalIndex.Value * weightB) / (weightA + weightB);
    }

    public sealed record FeatureWeight(string MetricId, double Weight);

    public sealed record ReferencePoint(string Label, double? OrdinalIndex, IReadOnlyDictionary<string, double> Features);

    public sealed record RankedReference(string Label, double Distance, double? OrdinalIndex);

    public sealed record MatchResult(string NearestLabel, double Distance, double Confidence, double? InterpolatedIndex, IReadOnlyList<RankedReference> Ranked);
}
