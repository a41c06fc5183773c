namespace Zalralix.Services.Ai.Analysis;

/// <param name="Count">Number of values.</param>
public sealed record Distribution(
    int Count,
    double Mean,
    double StandardDeviation,
    double Min,
    double Q1,
    double Median,
    double Q3,
    double Max)
{
    /// <summary>Difference between the smallest and the largest value.</summary>
    public double Range => Max - Min;

    /// <summary>Interquartile range — the width of the middle 50 percent.</summary>
    public double InterquartileRange => Q3 - Q1;

    /// <summary>Coefficient of variation as a percentage; null on a zero mean.</summary>
    public double? CoefficientOfVariation
        => Math.Abs(Mean) < 1e-12 ? null : StandardDeviation / Math.Abs(Mean) * 100d;
}

/// <summary>One histogram bar.</summary>
public sealed record HistogramBin(double From, double To, int Count);

/// <summary>A linear fit with its coefficient of determination.</summary>
public sealed record LinearFit(double Slope, double Intercept, double RSquared, int Count);
