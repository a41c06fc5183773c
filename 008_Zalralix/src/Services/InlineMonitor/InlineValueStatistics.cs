/*
 * Accumulates a stream of samples checked against a set of limits. It keeps every value, a running
 * mean and sum of squared deviations, the minimum and maximum, and counts of the warnings and
 * errors that Limits.Classify reports. ChangeLimits reclassifies the retained values, so the
 * counts follow the current limits. Recent and Histogram read the stored list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalralix.Services.InlineMonitor;

public sealed class InlineValueStatistics
{
    /// <summary>
    /// Samples are never trimmed, so memory grows with Count. The full list is needed for Recent,
    /// Histogram and ChangeLimits.
    /// </summary>
    private readonly List<double> _values = [];
    private double _mean;
    private double _squaredDeviations;

    public InlineValueStatistics(InlineLimits limits) => Limits = limits;

    public InlineLimits Limits { get; private set; }
    public int Count => _values.Count;
    public int Warnings { get; private set; }
    public int Errors { get; private set; }
    public double? Latest => _values.Count > 0 ? _values[^1] : null;
    public double? Minimum { get; private set; }
    public double? Maximum { get; private set; }
    public double? Mean => _values.Count > 0 ? _mean : null;

    /// <summary>
    /// This is the sample (n-1) deviation, and Max guards against small negative rounding. For the
    /// values 2, 4 and 6 the squared deviations total 8, 8/2 = 4, and the result is 2.
    /// </summary>
    public double? StandardDeviation =>
        _values.Count > 1 ? Math.Sqrt(Math.Max(0d, _squaredDeviations / (_values.Count - 1))) : null;

    public InlineSeverity LatestSeverity => Latest is { } value ? Limits.Classify(value) : InlineSeverity.Neutral;

    public void Add(double value)
    {
        // The value must be added first, because the mean update divides by the new count.
        _values.Add(value);

        // Welford's update uses the old mean in delta and the new mean in the second factor. For
        // 2, 4, 6 the mean goes 2, 3, 4 and the squared deviations go 0, 2, 8.
        var delta = value - _mean;
        _mean += delta / _values.Count;
        _squaredDeviations += delta * (value - _mean);

        Minimum = Minimum is { } minimum ? Math.Min(minimum, value) : value;
        Maximum = Maximum is { } maximum ? Math.Max(maximum, value) : value;

        Tally(Limits.Classify(value));
    }

    /// <summary>Applies new limits to the retained samples, so warning counts follow them.</summary>
    public void ChangeLimits(InlineLimits newLimits)
    {
        // Only the counters are rebuilt. Minimum, Maximum and the mean do not depend on the
        // limits.
        Limits = newLimits;
        Warnings = 0;
        Errors = 0;

        foreach (var value in _values)
            Tally(Limits.Classify(value));
    }

    /// <summary>The most recent samples, oldest first.</summary>
    public IReadOnlyList<double> Recent(int count) =>
        _values.Count > count ? _values.GetRange(_values.Count - count, count) : _values.ToList();

    /// <summary>
    /// An equal-width histogram.
    /// </summary>
    public IReadOnlyList<InlineHistogramBin> Histogram(int binCount, int? lastCount = null)
    {
        // When lastCount is given, only the newest samples are binned, but the range still
        // stretches to the limits.
        var values = lastCount is { } count ? Recent(count) : _values;
        if (values.Count == 0 || binCount < 1)
            return [];

        // The limits bound where the interesting part of the scale is, so the bins span them as well.
        var low = Math.Min(values.Min(), Limits.Bounds().DefaultIfEmpty(double.MaxValue).Min());
        var high = Math.Max(values.Max(), Limits.Bounds().DefaultIfEmpty(double.MinValue).Max());

        // This handles a range of zero width. If every value is 10 and no limit lies outside it,
        // the bins run from 9.9 to 10.1. If low is 0, the range runs from -0.5 to 0.5.
        if (high <= low)
        {
            var spread = Math.Abs(low) > 0 ? Math.Abs(low) * 0.01 : 0.5d;
            low -= spread;
            high += spread;
        }

        var width = (high - low) / binCount;
        var counts = new int[binCount];
        foreach (var value in values)
        {
            // A value equal to high gives index binCount, and the clamp puts it in the last bin.
            var index = (int)Math.Floor((value - low) / width);
            counts[Math.Clamp(index, 0, binCount - 1)]++;
        }

        return Enumerable.Range(0, binCount)
            .Select(index => new InlineHistogramBin(low + index * width, low + (index + 1) * width, counts[index]))
            .ToList();
    }

    /// <summary>
    /// Any severity other than Warning or Error is not counted.
    /// </summary>
    private void Tally(InlineSeverity severity)
    {
        switch (severity)
        {
            case InlineSeverity.Warning:
                Warnings++;
                break;
            case InlineSeverity.Error:
                Errors++;
                break;
        }
    }
}
