using System;
using System.Collections.Generic;
using Zalralix.Services.InlineMonitor;

namespace Zalralix.Components.InlineMonitor;

/// <summary>
/// A picture of one monitored column: the latest parsed value, the severity against its
/// specification limits, the recent shape and the distribution.
/// </summary>
/// <param name="Latest">The newest parsed value; null when there is none.</param>
/// <param name="Severity">The latest value's severity against <paramref name="Limits"/>.</param>
/// <param name="Count">Parsed values currently retained.</param>
/// <param name="Warnings">Retained values inside the warning band.</param>
/// <param name="Errors">Retained values inside the error band.</param>
/// <param name="Mean">Mean of the retained values.</param>
/// <param name="StandardDeviation">Standard deviation of the retained values.</param>
/// <param name="Trend">The retained values, oldest first.</param>
/// <param name="Bins">A value histogram over the retained values.</param>
/// <param name="Limits">The specification limits, for the limit lines.</param>
public sealed record InlineValueSnapshot(
    double? Latest,
    InlineSeverity Severity,
    int Count,
    int Warnings,
    int Errors,
    double? Mean,
    double? StandardDeviation,
    IReadOnlyList<double> Trend,
    IReadOnlyList<InlineHistogramBin> Bins,
    InlineLimits Limits)
{
    /// <summary>A snapshot that holds no values yet.</summary>
    public static readonly InlineValueSnapshot Empty = new(
        null,
        InlineSeverity.Neutral,
        0,
        0,
        0,
        null,
        null,
        Array.Empty<double>(),
        Array.Empty<InlineHistogramBin>(),
        InlineLimits.None);
}
