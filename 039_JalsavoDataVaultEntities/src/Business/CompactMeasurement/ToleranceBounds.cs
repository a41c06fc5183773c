using System;

namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// Computes the absolute band edges of a <see cref="ToleranceValue"/>. The stored
/// offsets are centred: lower edges subtract and upper edges add. A result that is
/// non-finite, zero or outside the range handled by <see cref="decimal"/> is returned
/// as is; any other result is rounded through <see cref="decimal"/>.
/// </summary>
public static class ToleranceBounds
{
    /// <summary>Gets the lower-error band edge for the supplied centre and offset.</summary>
    public static double Lower(double centre, double offset) => Shift(centre, -offset);

    /// <summary>Gets the upper-error band edge for the supplied centre and offset.</summary>
    public static double Upper(double centre, double offset) => Shift(centre, offset);

    /// <summary>Gets the warning-lower band edge.</summary>
    public static double WarningLowerBound(this ToleranceValue tolerance) => Lower(tolerance.Value, tolerance.WarningLower);

    /// <summary>Gets the warning-upper band edge.</summary>
    public static double WarningUpperBound(this ToleranceValue tolerance) => Upper(tolerance.Value, tolerance.WarningUpper);

    /// <summary>Gets the error-lower band edge.</summary>
    public static double ErrorLowerBound(this ToleranceValue tolerance) => Lower(tolerance.Value, tolerance.ErrorLower);

    /// <summary>Gets the error-upper band edge.</summary>
    public static double ErrorUpperBound(this ToleranceValue tolerance) => Upper(tolerance.Value, tolerance.ErrorUpper);

    /// <summary>
    /// Applies a signed offset to the centre, so a lower edge passes the offset negated. For
    /// example, centre 10.0 with offset 0.3 gives an upper edge of 10.3 and a lower edge of 9.7.
    /// </summary>
    private static double Shift(double centre, double offset)
    {
        double result = centre + offset;

        // Values outside this window skip the decimal step, because converting an infinity, a NaN
        // or a magnitude beyond decimal's range to decimal would throw.
        if (!double.IsFinite(result) || result == 0d || Math.Abs(result) >= 1e15 || Math.Abs(result) < 1e-12)
        {
            return result;
        }

        // The round trip through decimal keeps at most about 15 significant digits, so a binary
        // sum like 0.1 + 0.2 returns as 0.3.
        return (double)(decimal)result;
    }
}
