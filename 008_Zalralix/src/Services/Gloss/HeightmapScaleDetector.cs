using Jalsavo.DataVault.Entities.Business.Training;

namespace Zalralix.Services.Gloss;

// Topographical-gloss class scaling: the 0.5th/99.5th percentile band of the heightmap samples, rounded outward.
public static class HeightmapScaleDetector
{
    public const double LowerQuantile = .005;
    public const double UpperQuantile = .995;
    public const int SamplesPerImage = 10000;

    // Sample of one heightmap: up to ~10k strided values (stride chosen not to divide the column count), finite only.
    public static float[] Sample(GlossPlot3DData plot)
    {
        var data = plot.HeightData;
        if (data.Length == 0)
        {
            return Array.Empty<float>();
        }
        // The stride aims for about SamplesPerImage values. For example, 1,000,000 values give a
        // step of 100.
        var step = Math.Max(1, data.Length / SamplesPerImage);
        // A step that divides the column count would always land on the same columns, so it is
        // raised until it does not.
        while (step > 1 && plot.Columns > 0 && plot.Columns % step == 0)
        {
            step++;
        }
        var samples = new List<float>(data.Length / step + 1);
        for (var i = 0; i < data.Length; i += step)
        {
            if (float.IsFinite(data[i]))
            {
                samples.Add(data[i]);
            }
        }
        return samples.ToArray();
    }

    public static HeightmapScaleRange? Range(string? sourceId, IEnumerable<float[]> samples)
    {
        var values = samples.SelectMany(sample => sample).ToArray();
        if (values.Length < 2)
        {
            return null;
        }
        Array.Sort(values);
        // Nearest-rank quantiles on the sorted pool. With 10001 values, the indices are 50 and
        // 9950.
        double low = values[(int)Math.Round(LowerQuantile * (values.Length - 1))];
        double high = values[(int)Math.Round(UpperQuantile * (values.Length - 1))];
        // A flat or nearly flat band, or one with equal percentiles, falls back to the full
        // minimum and maximum. If those are also equal, IsValid decides.
        if (!(high > low))
        {
            low = values[0];
            high = values[^1];
        }
        var range = new HeightmapScaleRange { SourceId = sourceId, Min = RoundOutward(low, false), Max = RoundOutward(high, true) };
        return range.IsValid ? range : null;
    }

    // Keep 3 significant digits, stepping outward so the rounded bound never lies inside the data.
    public static double RoundOutward(double value, bool up)
    {
        if (value == 0 || !double.IsFinite(value))
        {
            return value;
        }
        // Scales the value to three integer digits. For example, 0.012345 gives exponent -4 and
        // scaled 123.45, which rounds up to 0.0124 or down to 0.0123.
        var exponent = (int)Math.Floor(Math.Log10(Math.Abs(value))) - 2;
        var scaled = value / Math.Pow(10, exponent);
        var rounded = up ? Math.Ceiling(scaled) : Math.Floor(scaled);
        // Dividing by a positive power of ten, rather than multiplying by a negative one, avoids
        // results like 0.012300000000000001.
        return exponent >= 0 ? rounded * Math.Pow(10, exponent) : rounded / Math.Pow(10, -exponent);
    }
}
