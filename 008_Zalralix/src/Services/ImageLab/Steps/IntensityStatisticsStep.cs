/*
 * Converts the RGB24 input to BT.601 luminance, optionally keeps only the pixels the chosen mask
 * layer covers, and reports descriptive statistics of what remains. The unsorted values feed the
 * mean and standard deviation, while a sorted copy supplies the extremes and percentiles. An empty
 * selection only warns and reports nothing.
 */
using Zalralix.ImageLab;
using Jalsavo.SolneLia.Business.Lustre;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Reports descriptive statistics of the greyscale image, optionally restricted
/// to the ROI: mean, standard deviation, extremes and the usual percentiles.
/// </summary>
public sealed class IntensityStatisticsStep : ImageLabStep
{
    public const string StepTypeId = "intensity-statistics";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Intensity statistics";
    public override string Icon => "chart-column";

    /// <summary>
    /// Optionally restricts the measurement to a layer, such as the active ROI.
    /// </summary>
    [StepParameter("Restrict to", Editor = StepParameterEditor.Layer, Layers = LayerKind.Mask,
        Optional = true)]
    public LayerReference Region { get; set; } = LayerReference.Automatic;

    public override void Execute(StepContext context)
    {
        var luminance = new float[context.Width * context.Height];
        LustreCalculations.Bt601LuminanceRgb24(context.InputRgb24, luminance);

        MaskRegion? mask = context.Region(Region);
        // A pixel is kept only when the mask value at the same index exceeds 127, so a mask value
        // of 128 keeps it and 127 drops it.
        float[] values = mask is null
            ? luminance
            : luminance.Where((_, index) => mask.Values[index] > 127).ToArray();

        if (values.Length == 0)
        {
            context.Warn("The selected region contains no pixels.");
            return;
        }

        // Sorting a copy leaves the unsorted values untouched, even when they are the luminance
        // buffer itself. Sorted first and last elements give the minimum and maximum.
        float[] sorted = (float[])values.Clone();
        Array.Sort(sorted);

        double sum = 0;
        foreach (float value in values)
        {
            sum += value;
        }
        double mean = sum / values.Length;
        double squares = 0;
        foreach (float value in values)
        {
            double delta = value - mean;
            squares += delta * delta;
        }
        // Dividing by the count rather than count minus one gives the population deviation; values
        // 0 and 2 give mean 1 and deviation 1.
        double std = Math.Sqrt(squares / values.Length);

        // Coverage only means something when a region restricted the population.
        if (mask is not null)
        {
            // Coverage is the kept share of all pixels; for example, 2500 kept of 10000 reports 25
            // %.
            context.Report("intensity.coverage", "Measured pixels",
                values.Length * 100.0 / luminance.Length, "%");
        }
        context.Report(new ImageLabMetric("intensity.mean", "Mean intensity", mean));
        context.Report(new ImageLabMetric("intensity.std", "Std deviation", std));
        context.Report(new ImageLabMetric("intensity.min", "Minimum", sorted[0]));
        context.Report(new ImageLabMetric("intensity.max", "Maximum", sorted[^1]));
        context.Report(new ImageLabMetric("intensity.p5", "P5",
            LustreCalculations.PercentileSorted(sorted, 5)));
        context.Report(new ImageLabMetric("intensity.p50", "P50 (median)",
            LustreCalculations.PercentileSorted(sorted, 50)));
        context.Report(new ImageLabMetric("intensity.p95", "P95",
            LustreCalculations.PercentileSorted(sorted, 95)));
    }
}
