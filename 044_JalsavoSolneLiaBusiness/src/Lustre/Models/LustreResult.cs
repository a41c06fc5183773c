namespace Jalsavo.SolneLia.Business.Lustre.Models;

using System.Collections.Generic;

/// <summary>Histogram statistics of one luminance image; specular fields characterise the gloss effect.</summary>
public sealed record LustreResult
{
    /// <summary>
    /// Number of luminance samples analysed. When it is 0, every statistic is NaN and the histogram
    /// percentages are all zero.
    /// </summary>
    public required int PixelCount { get; init; }

    /// <summary>Global mean luminance.</summary>
    public required double MeanLuminance { get; init; }

    /// <summary>Global standard deviation (population).</summary>
    public required double StdLuminance { get; init; }

    /// <summary>
    /// Smallest luminance sample. This is NaN for an empty image.
    /// </summary>
    public required double MinLuminance { get; init; }

    /// <summary>
    /// Largest luminance sample. This is NaN for an empty image. Together with MinLuminance it
    /// gives MichelsonContrast, which is 0 when both are 0.
    /// </summary>
    public required double MaxLuminance { get; init; }

    /// <summary>Median luminance.</summary>
    public required double P50Luminance { get; init; }

    /// <summary>95th-percentile luminance.</summary>
    public required double P95Luminance { get; init; }

    /// <summary>Coefficient of variation <c>std / mean</c>.</summary>
    public required double Cv { get; init; }

    /// <summary>Skewness of the luminance distribution (<c>m3 / (var·std)</c>).</summary>
    public required double Skewness { get; init; }

    /// <summary>Excess kurtosis of the luminance distribution (<c>m4 / var^2 − 3</c>).</summary>
    public required double Kurtosis { get; init; }

    /// <summary>Michelson contrast <c>(max−min) / (max+min)</c>.</summary>
    public required double MichelsonContrast { get; init; }

    /// <summary>Threshold for specular pixels: <c>mean + k·std</c> with the requested sigma factor <c>k</c>.</summary>
    public required double SpecularLuminanceThreshold { get; init; }

    /// <summary>Mean luminance of specular pixels.</summary>
    public required double SpecularMeanLuminance { get; init; }

    /// <summary>Mean luminance of pixels at or below the global mean.</summary>
    public required double DiffuseMeanLuminance { get; init; }

    /// <summary>Specular-to-diffuse ratio <c>SpecularMeanLuminance / DiffuseMeanLuminance</c>.</summary>
    public required double SdRatio { get; init; }

    /// <summary>Percentage of pixels classified specular (<c>luminance &gt; SpecularLuminanceThreshold</c>).</summary>
    public required double SpecularPixelPercent { get; init; }

    /// <summary>Gloss index <c>(p95 − p50) / p50 × 100</c>.</summary>
    public required double GlossIndex { get; init; }

    /// <summary>Percentage of pixels above each requested highlight threshold, in input order.</summary>
    public required IReadOnlyList<HighlightThresholdResult> HighlightThresholds { get; init; }

    /// <summary>Percentage of pixels at or above <see cref="LustreCalculations.SaturationLuminance"/>.</summary>
    public required double SaturatedPixelPercent { get; init; }

    /// <summary>Centres of the fixed-range histogram bins, in luminance units.</summary>
    public required IReadOnlyList<double> HistogramBinCentres { get; init; }

    /// <summary>Histogram as percentages of in-range pixels.</summary>
    public required IReadOnlyList<double> HistogramPercentages { get; init; }
}

/// <summary>One (luminance threshold, percentage above it) pair — a point on the percent-above curve.</summary>
public readonly record struct HighlightThresholdResult(double Threshold, double PixelPercent);
