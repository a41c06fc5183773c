using System.Collections.Generic;
using System.Linq;

namespace Zalralix.Services.InlineMonitor;

/// <summary>
/// Absolute warning and error limits for one monitored value. Any bound may be
/// unset.
/// </summary>
public sealed record InlineLimits(
    double? ErrorLower = null,
    double? WarningLower = null,
    double? WarningUpper = null,
    double? ErrorUpper = null)
{
    public static readonly InlineLimits None = new();

    public bool IsEmpty => ErrorLower == null && WarningLower == null && WarningUpper == null && ErrorUpper == null;

    /// <summary>Classifies a monitored value against the limits.</summary>
    public InlineSeverity Classify(double value)
    {
        // Comparisons against an unset bound are always false in C#, so an unset bound never
        // triggers; error bounds are checked first so they win over warning bounds.
        if (value < ErrorLower || value > ErrorUpper)
        {
            return InlineSeverity.Error;
        }

        if (value < WarningLower || value > WarningUpper)
        {
            return InlineSeverity.Warning;
        }

        // A value inside all bounds rates Ok only when at least one bound is set; with no bounds
        // at all it stays Neutral.
        return IsEmpty ? InlineSeverity.Neutral : InlineSeverity.Ok;
    }

    /// <summary>The stricter combination of the given limits: the highest lower and
    /// the lowest upper bounds. Unset bounds do not loosen a set one.</summary>
    public static InlineLimits Strictest(IEnumerable<InlineLimits> limits)
    {
        var list = limits.ToList();
        // A single set is returned unchanged; an empty sequence falls through and yields all-unset
        // limits, since Max and Min of nullable values skip nulls.
        if (list.Count == 1)
        {
            return list[0];
        }

        double? highestLower = list.Max(entry => entry.ErrorLower);
        double? lowestUpper = list.Min(entry => entry.ErrorUpper);
        // A missing warning bound falls back to the error bound, e.g. sets (error 1, warning 2)
        // and (error 3) give inner lower 3, which equals the error lower and is therefore dropped.
        double? innerLower = list.Max(entry => entry.WarningLower ?? entry.ErrorLower);
        double? innerUpper = list.Min(entry => entry.WarningUpper ?? entry.ErrorUpper);

        return new InlineLimits(
            highestLower,
            innerLower > highestLower || (highestLower == null && innerLower != null) ? innerLower : null,
            innerUpper < lowestUpper || (lowestUpper == null && innerUpper != null) ? innerUpper : null,
            lowestUpper);
    }

    /// <summary>Multiplies all set bounds by a factor.</summary>
    public InlineLimits Scale(double factor) => factor == 1.0
        ? this
        : new InlineLimits(ErrorLower * factor, WarningLower * factor, WarningUpper * factor, ErrorUpper * factor);

    /// <summary>Inverse of <see cref="Scale"/>.</summary>
    public InlineLimits Unscale(double factor) => factor == 1.0
        ? this
        : new InlineLimits(ErrorLower / factor, WarningLower / factor, WarningUpper / factor, ErrorUpper / factor);

    /// <summary>All set bounds in ascending order, deduplicated.</summary>
    public IReadOnlyList<double> Bounds() =>
        new double?[] { ErrorLower, WarningLower, WarningUpper, ErrorUpper }
            .OfType<double>()
            .Distinct()
            .Order()
            .ToList();
}
