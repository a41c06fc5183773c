using System.Collections.Concurrent;
using Zalralix.Services.Gloss;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Training;

namespace Zalralix.Services;

/// <summary>
/// The value ranges a model was trained over, at the moment of reasoning over a measurement.
///
/// Nothing else notices when a measurement falls outside the ranges the model knows, so an
/// out-of-range measurement reasons over values the rules were never tested against; this is
/// what turns that into a stated caution.
/// </summary>
public static class TrainingRangeCheck
{
    /// <summary>
    /// How far past a range's end a value may stray before it counts as outside it, as a share
    /// of the range's span. A range's ends are the extremes of the training set, so a value an
    /// instrument's repeatability makes a hair higher is nothing of the kind.
    ///
    /// Falls back to this share of the value itself when the range is a single figure, so the
    /// tolerance is never zero and never negative.
    /// </summary>
    public const double ValueTolerance = 0.05;

    /// <summary>
    /// What share of a height map's samples have to lie outside a texture's trained scale
    /// before it is reported.
    ///
    /// The range a model trained over is the extremes of the textures in the training set, so
    /// any measurement of the same material may stand some share of its samples outside it.
    /// What is reported is a share well beyond that.
    /// </summary>
    public const double MinHeightShare = 0.05;

    /// <summary>
    /// How far past the trained scale's outside share a measurement's may be before the
    /// export is flagged.
    ///
    /// The trained share is the share of the training exports' samples that lay outside the
    /// scale, so only a decisively larger share is a measurement unlike the exports the model
    /// was trained over.
    /// </summary>
    public const double HeightShareFactor = 1.5;

    /// <summary>A numeric feature's trained range, in the unit the model reasons over, keyed to
    /// the metric the measurements carry it under.</summary>
    public static List<NumericInputRange> NumericRanges(
        IReadOnlyList<string> metricIds,
        Func<string, string> label,
        IEnumerable<float[]> values)
    {
        // The minimum starts at +infinity and the maximum at -infinity, so the first finite value
        // sets both.
        double[] min = [.. Enumerable.Repeat(double.PositiveInfinity, metricIds.Count)];
        double[] max = [.. Enumerable.Repeat(double.NegativeInfinity, metricIds.Count)];

        foreach (float[] row in values)
        {
            // A row of the wrong width is skipped whole, because its positions would not line up
            // with metricIds.
            if (row is null || row.Length != metricIds.Count)
            {
                continue;
            }

            // A feature that could not be resolved is NaN, and is left out rather than making
            // the range NaN. A feature with no finite value at all is dropped below.
            for (int index = 0; index < row.Length; index++)
            {
                if (float.IsFinite(row[index]))
                {
                    min[index] = Math.Min(min[index], row[index]);
                    max[index] = Math.Max(max[index], row[index]);
                }
            }
        }

        // A metric whose minimum is still infinite saw no finite value, so it is left out of the
        // ranges.
        return [.. metricIds
            .Select((metricId, index) => (Metric: metricId, Index: index))
            .Where(input => double.IsFinite(min[input.Index]))
            .Select(input => new NumericInputRange
            {
                MetricId = input.Metric,
                Label = label(input.Metric),
                Min = min[input.Index],
                Max = max[input.Index]
            })];
    }

    /// <summary>
    /// The cautions for one measurement, in the order the singular ranges then the per-texture
    /// shares are reported.
    /// </summary>
    public static List<string> Warnings(
        PredictionModel model,
        float[]? numeric,
        IReadOnlyDictionary<string, double>? heightOutside,
        Func<string, string> sourceLabel)
    {
        var warnings = new List<string>();

        // A vector whose length differs from the model's metric list is skipped entirely rather
        // than matched by position.
        if (numeric is not null && numeric.Length == model.NumericMetricIds.Count)
        {
            for (int index = 0; index < numeric.Length; index++)
            {
                float value = numeric[index];
                if (!float.IsFinite(value))
                {
                    continue;
                }

                NumericInputRange? range = model.NumericRanges
                    .FirstOrDefault(range => range.MetricId == model.NumericMetricIds[index]);
                if (range is null)
                {
                    continue;
                }

                // The tolerance is measured against the trained span, because that is the
                // scale the value is out of: proportionate to how much the metric varies
                // across the training set rather than to the size of the value.
                //
                // A range of a single figure has no span, so its tolerance is a share of the
                // value itself, and never less than a small fixed floor.
                double span = range.Max - range.Min;
                // For example, a range of 2 to 4 allows 1.9 to 4.1. A single-figure range of 10
                // allows 9.5 to 10.5, and a single-figure range of 0 allows ±1e-9.
                double tolerance = span > 0
                    ? span * ValueTolerance
                    : Math.Max(Math.Abs(range.Max) * ValueTolerance, 1e-9);
                if (value < range.Min - tolerance || value > range.Max + tolerance)
                {
                    warnings.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0} {1:G4} outside the trained {2:G4} to {3:G4}",
                        string.IsNullOrEmpty(range.Label) ? range.MetricId : range.Label,
                        value,
                        range.Min,
                        range.Max));
                }
            }
        }

        if (heightOutside is not null)
        {
            foreach (HeightmapScaleRange scale in model.HeightScales)
            {
                // The threshold is the larger of 5 % and 1.5 times the trained share. A trained
                // share of 10 % flags only above 15 %, and a trained share of 1 % flags only above
                // 5 %. Scales missing from heightOutside are skipped.
                if (heightOutside.TryGetValue(scale.SourceId, out double share) && share > Math.Max(MinHeightShare, HeightShareFactor * scale.MaxOutsideShare))
                {
                    warnings.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0}: {1:0} % of the heights outside the trained {2:G4} to {3:G4}",
                        sourceLabel(scale.SourceId),
                        share * 100,
                        scale.Min,
                        scale.Max));
                }
            }
        }

        return warnings;
    }
}

/// <summary>
/// How much of a height map lies outside a trained scale, measured against the plotted
/// samples rather than the raw file.
///
/// Every plotted sample is counted, so the outliers the test exists to catch are not missed.
/// </summary>
public sealed class HeightScaleCheck
{
    public ConcurrentDictionary<string, double> OutsideShare { get; } = new();

    public static double MeasureOutside(GlossPlot3DData plot, HeightmapScaleRange scale)
    {
        // An empty height map counts as nothing outside rather than dividing by zero.
        if (plot.HeightData.Length == 0)
        {
            return 0;
        }

        int outside = 0;
        foreach (float height in plot.HeightData)
        {
            // The bounds are inclusive. A NaN height fails both tests and is not counted as
            // outside.
            if (height < scale.Min || height > scale.Max)
            {
                outside++;
            }
        }

        return (double)outside / plot.HeightData.Length;
    }
}
