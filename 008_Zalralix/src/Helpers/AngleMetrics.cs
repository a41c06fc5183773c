namespace Zalralix.Helpers;

using System;
using System.Collections.Generic;
using System.Linq;
using Schema;

/// <summary>Angles wrap. Keeping them in one plane for a mean or for a spread must happen once, and the write-back must use the same rule rather than trim what it reads.</summary>
public static class AngleMetrics
{
    /// <summary>
    /// An angle counts only by its unit text; a null metric or unit is never an angle.
    /// </summary>
    public static bool Is(Metric? metric) =>
        IsUnit(metric?.Unit);

    public static bool IsUnit(string? unit) =>
        unit is "°" or "deg";

    /// <summary>The circular mean, in [0, 360).</summary>
    /// <remarks><para>When the samples cancel each other out around the circle, so that no direction can be read from them, the linear mean is used instead.</para>
    /// <para>The result is reduced into [0, 360), so that a value just below zero cannot come out as 360.</para></remarks>
    public static double Mean(IReadOnlyCollection<double> angles)
    {
        double sin = angles.Sum(angle => Math.Sin(angle * Math.PI / 180));
        double cos = angles.Sum(angle => Math.Cos(angle * Math.PI / 180));

        // Both sums near zero means the samples balance round the circle, as 0 and 180 do, and
        // Atan2 would return an arbitrary direction.
        if (Math.Abs(sin) < 1e-9 && Math.Abs(cos) < 1e-9)
        {
            return angles.Average();
        }

        double mean = Math.Atan2(sin, cos) * 180 / Math.PI;
        // Atan2 gives (-180, 180]; for example -10 becomes 350. The modulo keeps a tiny negative
        // such as -1e-15 from coming out as 360.
        return mean < 0 ? (mean + 360) % 360 : mean;
    }

    /// <summary>The value moved by whole turns until it sits within half a turn of <paramref name="centre" />, so arithmetic on it cannot step backwards across the 0/360 boundary.</summary>
    public static double Unwrap(double value, double centre) =>
        centre + Difference(value, centre);

    /// <summary>The signed distance from <paramref name="reference" />, reduced into (-180, 180] so that it cannot read the long way round across the 0/360 boundary.</summary>
    public static double Difference(double value, double reference)
    {
        // The C# remainder keeps the sign of the dividend, so this lies in (-360, 360) and still
        // needs folding; for example 350 against 10 gives 340, then -20.
        double difference = (value - reference) % 360;

        if (difference > 180)
        {
            return difference - 360;
        }

        // -180 maps to +180, keeping the upper end closed.
        return difference <= -180 ? difference + 360 : difference;
    }
}
