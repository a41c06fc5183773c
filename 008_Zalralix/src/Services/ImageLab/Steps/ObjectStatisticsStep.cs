using System.ComponentModel;
using System.Text.Json.Serialization;
using Zalralix.ImageLab;
using Jalsavo.SolneLia.Business.Particles;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Averages the layer of values under the numbered objects up to one figure per
/// object and reports how many objects there are, their mean and the spread
/// between them, and how the objects' values are distributed.
/// </summary>
[StepLayers(Input = LayerKind.Labels, Output = LayerOutput.None)]
public sealed class ObjectStatisticsStep : ImageLabStep
{
    /// <summary>The step's type id.</summary>
    public const string StepTypeId = "object-statistics";

    /// <inheritdoc />
    public override string TypeId => StepTypeId;

    /// <inheritdoc />
    public override string DisplayName => "Per-object statistics";

    /// <inheritdoc />
    public override string Icon => "chart-scatter";

    /// <summary>
    /// The layer whose values are measured; a colour layer is measured by its
    /// brightness. Any numeric layer can be chosen.
    /// </summary>
    [StepParameter("Measure", Editor = StepParameterEditor.Layer, Layers = LayerKind.Image | LayerKind.Raw)]
    public LayerReference Source { get; set; } = LayerReference.Automatic;

    /// <summary>How many bars the distribution of the object values is counted into.</summary>
    [StepParameter("Distribution bins", Min = 5, Max = 100)]
    public int HistogramBins { get; set; } = 20;

    /// <inheritdoc />
    public override void Execute(StepContext context)
    {
        int[]? numbers = context.Input.Labels;
        // Label 0 is background, so a zero label count means there is nothing to average.
        if (numbers is null || context.Input.LabelCount == 0)
        {
            context.Warn("There are no numbered objects to measure; add a step that numbers them first.");
            return;
        }

        (float[]? values, string valueLabel, string? valueUnit) = Values(context.Layer(Source, LayerKind.Image | LayerKind.Raw), context);
        if (values is null)
        {
            context.Warn("The layer to measure has no values.");
            return;
        }

        int count = context.Input.LabelCount;
        // Arrays are sized count + 1 so a label can be used directly as the index; slot 0 stays
        // unused.
        var sum = new double[count + 1];
        var size = new int[count + 1];
        for (int index = 0; index < numbers.Length; index++)
        {
            int label = numbers[index];
            // Background and any label outside 1..count are skipped so they cannot index past the
            // arrays.
            if (label <= 0 || label > count) continue;
            // Assumes values and labels share a pixel order and values is at least as long as
            // numbers.
            sum[label] += values[index];
            size[label]++;
        }

        var averages = new List<double>(count);
        var sizes = new List<double>(count);
        for (int label = 1; label <= count; label++)
        {
            // A label with no pixels is left out entirely, so the later statistics cover only
            // objects that were seen.
            if (size[label] == 0) continue;
            averages.Add(sum[label] / size[label]);
            sizes.Add(size[label]);
        }

        if (averages.Count == 0)
        {
            context.Warn("No object covers a single pixel of the measured layer.");
            return;
        }

        double mean = averages.Average();
        // Population standard deviation: divides by the number of objects, not by one less, so a
        // single object gives a spread of 0.
        var spread = Math.Sqrt(averages.Sum(value => (value - mean) * (value - mean)) / averages.Count);

        context.Report("objects.measured", "Measured objects", averages.Count);
        context.Report("objects.meanValue", "Mean " + valueLabel + " per object", mean, valueUnit);
        context.Report("objects.valueSpread", "Spread of " + valueLabel + " between objects", spread, valueUnit);
        context.Report("objects.minValue", "Lowest object " + valueLabel, averages.Min(), valueUnit);
        context.Report("objects.maxValue", "Highest object " + valueLabel, averages.Max(), valueUnit);
        context.Report("objects.meanSize", "Mean object size", sizes.Average(), "px");

        ParticleStatistics.HistogramBins distribution =
            ParticleStatistics.Histogram(averages, Math.Clamp(HistogramBins, 5, 100));
        context.AddHistogram(
            "objects.values",
            char.ToUpperInvariant(valueLabel[0]) + valueLabel[1..] + " per object",
            valueUnit ?? "",
            distribution.Edges,
            distribution.Counts);
    }

    /// <summary>
    /// The layer's numeric field, or brightness for a colour layer. Colour
    /// layers carry no number of their own.
    /// </summary>
    private static (float[]? Values, string Label, string? Unit) Values(ImageLayer? source, StepContext context)
    {
        // A value layer supplies its own field directly; with no label it is called "value".
        if (source is { Kind: LayerKind.Raw, Values: { } field })
            return (field, source.ValueLabel?.ToLowerInvariant() ?? "value", null);

        if (source is { Kind: LayerKind.Image, Rgb24: { } rgb })
        {
            // The buffer is sized from the context's dimensions, which the colour layer is assumed
            // to match.
            var brightness = new float[context.Width * context.Height];
            Jalsavo.SolneLia.Business.Lustre.LustreCalculations.Bt601LuminanceRgb24(rgb, brightness);
            return (brightness, "brightness", null);
        }

        return (null, "value", null);
    }
}
