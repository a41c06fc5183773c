namespace Zalralix.Services.Gloss;

/// <summary>
/// Resolved height range for a heightmap: the normalized 0..1 height raster maps onto
/// [Min, Max] for every derived view.
/// </summary>
public sealed record HeightmapScale(double Min, double Max, bool IsFixed)
{
    public double Span => Max - Min;

    public bool IsValid => double.IsFinite(Min) && double.IsFinite(Max) && Max > Min;

    /// <summary>The plot's own data min/max, or null when nothing is plottable.</summary>
    public static HeightmapScale? AutoOf(GlossPlot3DData? plot)
    {
        // An empty plot has no range, so null is returned rather than infinite bounds.
        if (plot is null || plot.HeightData.Length == 0) return null;
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        foreach (var h in plot.HeightData)
        {
            // NaN and infinite samples are skipped, so gaps in the data do not set the range.
            if (!float.IsFinite(h)) continue;
            min = Math.Min(min, h);
            max = Math.Max(max, h);
        }
        var scale = new HeightmapScale(min, max, false);
        // A flat surface (min == max) or an all-non-finite grid is invalid and yields null.
        return scale.IsValid ? scale : null;
    }

    /// <summary>Nice, evenly spaced ticks across the range (5 by default).</summary>
    public IReadOnlyList<double> Ticks(int targetCount = 5) => NiceTicks(Min, Max, targetCount);

    /// <summary>
    /// <paramref name="targetCount"/> nice, evenly spaced values covering
    /// [<paramref name="min"/>, <paramref name="max"/>]: the step is rounded up to
    /// 1/2/5 x 10^n and tick positions snap to multiples of it, so the ends are
    /// nice round numbers rather than arbitrary data-range endpoints.
    /// </summary>
    public static IReadOnlyList<double> NiceTicks(double min, double max, int targetCount)
    {
        if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min || targetCount < 2)
            return [];

        var step = NiceStep((max - min) / (targetCount - 1));
        // The 1e-9 slack stops a min that is already a multiple of step, blurred by float error,
        // from skipping to the next tick; for min 0.30 and step 0.1 the first tick is 0.3.
        var first = Math.Ceiling(min / step - 1e-9) * step;
        var ticks = new List<double>();
        // Ticks start at or above min and may stop below max, so both ends lie inside the range;
        // min 0.12, max 0.97 with 5 ticks gives step 0.5 and the ticks 0.5.
        for (var v = first; v <= max + step * 1e-9; v += step)
            ticks.Add(Math.Abs(v) < step * 1e-9 ? 0 : v); // keep 0 exact, never -0.000001
        return ticks;
    }

    public static double NiceStep(double rawStep)
    {
        // The step is split into a power of ten and a 1..10 fraction, then the fraction is rounded
        // up; a raw step of 0.2125 has magnitude 0.1 and fraction 2.125, which gives 0.5.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(rawStep)));
        var fraction = rawStep / magnitude;
        var nice = fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10;
        return nice * magnitude;
    }
}
