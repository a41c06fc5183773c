using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalralix.Services.Ai.Analysis;

/// <summary>
/// Statistical primitives over measured values. Everything the AI may quote is computed
/// here, so a reported mean is a <c>Statistics.Describe</c> output rather than a number the
/// model asserted.
/// </summary>
/// <remarks>
/// Stateless and host-agnostic.
/// </remarks>
public static class Statistics
{
    /// <summary>KN-P301R00-001: D2 = 1.128 for subgroups of n = 2, the "how we will calculate it" basis.</summary>
    public const double D2 = 1.128;

    /// <summary>Describes a set of values.</summary>
    /// <remarks>Returns <c>null</c> for an empty set rather than fabricating an all-zero distribution.</remarks>
    public static Distribution? Describe(IReadOnlyCollection<double> values)
    {
        if (values.Count == 0)
            return null;

        // Sorting once lets the minimum, maximum and quartiles be read by position, as Quantile
        // requires.
        var sorted = values.OrderBy(v => v).ToArray();
        var mean = sorted.Average();

        return new Distribution(
            sorted.Length, mean, SampleStandardDeviation(sorted, mean),
            sorted[0], Quantile(sorted, 0.25), Quantile(sorted, 0.5), Quantile(sorted, 0.75), sorted[^1]);
    }

    /// <summary>Sample standard deviation (Bessel, n - 1). Zero below two values.</summary>
    public static double SampleStandardDeviation(IReadOnlyCollection<double> values, double mean) =>
        values.Count < 2
            ? 0
            : Math.Sqrt(values.Sum(value => (value - mean) * (value - mean)) / (values.Count - 1));

    /// <summary>
    /// Quantile of a pre-sorted sequence by linear interpolation between order statistics.
    /// </summary>
    public static double Quantile(IReadOnlyList<double> sorted, double probability)
    {
        if (sorted.Count == 1)
            return sorted[0];

        // Position runs from 0 to Count - 1. With 4 values and probability 0.5 it is 1.5, the
        // midpoint of the second and third values.
        var position = probability * (sorted.Count - 1);
        var lower = (int)Math.Floor(position);
        // At probability 1 the position is the last index, so upper is clamped to it and the
        // interpolation weight is zero.
        var upper = Math.Min(lower + 1, sorted.Count - 1);

        return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
    }

    /// <summary>Equal-width histogram bins.</summary>
    public static IReadOnlyList<HistogramBin> Histogram(IReadOnlyCollection<double> values, int? binCount = null)
    {
        if (values.Count == 0)
            return Array.Empty<HistogramBin>();

        var min = values.Min();
        var max = values.Max();
        // An explicit bin count is kept within 1 to 200. The default of √n is narrowed to 5 to 50,
        // so 100 values give 10 bins and 9 values give 5.
        var bins = Math.Clamp(binCount ?? (int)Math.Ceiling(Math.Sqrt(values.Count)), 1, 200);

        if (binCount is null)
            bins = Math.Clamp(bins, 5, 50);

        // A constant series would otherwise divide by zero width.
        if (max - min < 1e-12)
            return [new HistogramBin(min, max, values.Count)];

        var width = (max - min) / bins;
        var counts = new int[bins];

        foreach (var value in values)
        {
            // The maximum maps to exactly bins, so it is clamped into the last bin rather than
            // indexing past the array.
            counts[Math.Min(bins - 1, (int)((value - min) / width))]++;
        }

        return counts.Select((count, index) => new HistogramBin(min + index * width, min + (index + 1) * width, count)).ToList();
    }

    /// <summary>Pearson product-moment correlation. Null where undefined (no variance, or too few pairs).</summary>
    public static double? Correlation(IReadOnlyList<(double X, double Y)> pairs)
    {
        // Fewer than three pairs give null; two points would always correlate at ±1.
        if (pairs.Count < 3)
            return null;

        var meanX = pairs.Average(pair => pair.X);
        var meanY = pairs.Average(pair => pair.Y);
        double meanCovariance = 0, varianceX = 0, varianceY = 0;

        foreach (var (x, y) in pairs)
        {
            meanCovariance += (x - meanX) * (y - meanY);
            varianceX += (x - meanX) * (x - meanX);
            varianceY += (y - meanY) * (y - meanY);
        }

        // Sums below 1e-24 are treated as no variance, so rounding noise does not produce a
        // spurious ±1.
        return varianceX < 1e-24 || varianceY < 1e-24
            ? null
            : meanCovariance / Math.Sqrt(varianceX * varianceY);
    }

    /// <summary>
    /// Least-squares fit. Null where undefined (one pair, or no variance in X); a constant Y is
    /// reported with <c>RSquared = 1</c> except when X is also constant, where no slope exists.
    /// </summary>
    public static LinearFit? Fit(IReadOnlyList<(double X, double Y)> pairs)
    {
        if (pairs.Count < 2)
            return null;

        var meanX = pairs.Average(pair => pair.X);
        var meanY = pairs.Average(pair => pair.Y);
        var denominator = pairs.Sum(pair => (pair.X - meanX) * (pair.X - meanX));

        // X without spread has no defined slope.
        if (denominator < 1e-24)
            return null;

        var slope = pairs.Sum(pair => (pair.X - meanX) * (pair.Y - meanY)) / denominator;
        var intercept = meanY - slope * meanX;
        var total = pairs.Sum(pair => (pair.Y - meanY) * (pair.Y - meanY));
        var residual = pairs.Sum(pair => Math.Pow(pair.Y - (intercept + slope * pair.X), 2));

        // A constant Y is fitted exactly by a zero slope, so R² is reported as 1 instead of
        // dividing 0 by 0.
        return new LinearFit(slope, intercept, total < 1e-24 ? 1 : 1 - residual / total, pairs.Count);
    }

    /// <summary>
    /// KN-P301R00-001: capability against the given limits. Cp and Cpk use the within-subgroup
    /// sigma (moving range, d2 = 1.128); Pp and Ppk use the overall sample standard deviation.
    /// Cp and Pp need both limits and are null otherwise. Null for fewer than two values or
    /// when neither limit is given.
    /// </summary>
    public static Capability? ProcessCapability(IReadOnlyList<double> valuesInOrder, double? lower, double? upper)
    {
        // Capability needs at least two values for a spread and at least one limit.
        if (valuesInOrder.Count < 2 || (lower is null && upper is null))
            return null;

        var mean = valuesInOrder.Average();
        var overall = SampleStandardDeviation(valuesInOrder, mean);
        var movingRanges = valuesInOrder.Zip(valuesInOrder.Skip(1), (previous, next) => Math.Abs(next - previous)).ToList();
        // Within sigma is the mean moving range divided by D2. For 10, 12, 11 the ranges are 2 and
        // 1, so 1.5 / 1.128 ≈ 1.33. It stays null when every consecutive pair is equal, so Cp and
        // Cpk are null too.
        var within = movingRanges.Count > 0 && movingRanges.Average() > 0 ? movingRanges.Average() / D2 : (double?)null;

        int below = lower is null ? 0 : valuesInOrder.Count(value => value < lower);
        int above = upper is null ? 0 : valuesInOrder.Count(value => value > upper);
        // The expected share outside comes from the normal tails at the overall sigma. With mean
        // 10, sigma 1 and upper 13, z = 3 and 1 - Φ(3) ≈ 0.00135, about 1350 ppm. With zero spread
        // there is no normal model, so the observed share outside is used instead.
        var ppm = overall > 0
            ? ((lower is null ? 0 : NormalCdf((lower.Value - mean) / overall)) + (upper is null ? 0 : 1 - NormalCdf((upper.Value - mean) / overall))) * 1_000_000
            : (below + above) * 1_000_000.0 / valuesInOrder.Count;

        return new Capability(
            valuesInOrder.Count, mean, overall, within,
            Index(within, true), Index(within, false),
            Index(overall, true), Index(overall, false),
            below, above, ppm);

        // Cp/Pp divide the whole tolerance across six sigma; Cpk/Ppk take the weaker side.
        double? Index(double? sigma, bool potential)
        {
            // This rejects a null sigma as well as zero, so no index divides by zero.
            if (sigma is not > 0)
                return null;

            if (potential)
                return lower is null || upper is null ? null : (upper.Value - lower.Value) / (6 * sigma.Value);

            // A missing limit counts as infinite capability on that side, so Min returns the index
            // of the limit that is given.
            var upperIndex = upper is null ? double.PositiveInfinity : (upper.Value - mean) / (3 * sigma.Value);
            var lowerIndex = lower is null ? double.PositiveInfinity : (mean - lower.Value) / (3 * sigma.Value);
            return Math.Min(upperIndex, lowerIndex);
        }
    }

    /// <summary>Standard normal CDF (Abramowitz-Stegun 7.1.26, absolute error below 1.5e-7).</summary>
    public static double NormalCdf(double z)
    {
        // The approximation is for erf, so z is scaled by √2.
        var absolute = Math.Abs(z) / Math.Sqrt(2);
        var t = 1.0 / (1 + 0.3275911 * absolute);
        var polynomial = 1 - (((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t)
            * Math.Exp(-absolute * absolute);

        // Φ(-z) = 1 - Φ(z); the polynomial handles only the magnitude of z, and the sign picks the
        // side.
        return z >= 0 ? 0.5 * (1 + polynomial) : 0.5 * (1 - polynomial);
    }
}
