namespace BlueHaze.Core;

/// <summary>Result of a σ(φs) fit: σ = DC + a·cos2 + b·sin2 (+ optional c·cos + d·sin).</summary>
public sealed record AnalyserFitResult(
    double MaxAngleDeg,   // angle maximising transmission (mod 180)
    double MinAngleDeg,   // crossing (mod 180, MaxAngleDeg+90)
    double Mean,          // DC = <σ>
    double Amplitude,     // modulation amplitude √(a²+b²)
    double Dolp,          // |Q+iU|/σ̄ — the degree of polarisation (our headline number)
    double OncePerTurn,   // √(c²+d²) — non-zero if the analyser axis isn't tangential
    double ResidualRms,   // goodness of fit
    double AngleUncertaintyDeg);

/// <summary>
/// Fit a polariser/analyser rotation sweep.  As a function of position angle φs the
/// analyser signal is
///
///     σ(φs) = I¯ · (1 + DoLP · cos 2(φs − φR))
///
/// where φR is the polarisation angle R.  Equivalently, with Q̂ = DoLP·cos2φR,
/// Û = DoLP·sin2φR:
///
///     σ(φs) = I¯ + I¯·Q̂·cos2φs + I¯·Û·sin2φs
///
/// which is the linear model  σ = a + b·cos2φs + d·sin2φs  with
///     a = I¯,  b = I¯·Q̂,  d = I¯·Û.
/// Then DoLP = √(b²+d²)/a and φR = ½·atan2(d, b).  When the once-per-turn terms
/// (cos φs and sin φs columns) are included, the magnitude of their coefficients
/// is reported as a measure of axis misalignment.
///
/// Angles are in DEGREES throughout.
/// </summary>
public static class AnalyserFit
{
    public static AnalyserFitResult Fit(
        IReadOnlyList<double> anglesDeg,
        IReadOnlyList<double> intensity,
        bool oncePerTurn = false)
    {
        double[] Basis(double deg)
        {
            double rad = deg * Math.PI / 180.0;
            return oncePerTurn
                ? new[] { 1.0, Math.Cos(2.0 * rad), Math.Sin(2.0 * rad), Math.Cos(rad), Math.Sin(rad) }
                : new[] { 1.0, Math.Cos(2.0 * rad), Math.Sin(2.0 * rad) };
        }

        int numPoints = anglesDeg.Count;
        // The constant term plus one cos/sin pair per harmonic, so 3 or 5 unknowns; one spare
        // point keeps the residual degrees of freedom at least 1.
        int basisDim = oncePerTurn ? 5 : 3;
        if (numPoints < basisDim + 1 || intensity.Count != numPoints)
            throw new ArgumentException($"Need at least {basisDim+1} angle/intensity pairs.");

        // Normal equations AᵀA x = Aᵀb, solved by Gauss-Jordan.
        var matrix = new double[basisDim, basisDim];
        var rhs = new double[basisDim];
        // Accumulates AᵀA and Aᵀb point by point, so no design matrix of numPoints rows is ever
        // built.
        for (int i = 0; i < numPoints; i++)
        {
            var mathBasis = Basis(anglesDeg[i]);
            for (int r = 0; r < basisDim; r++)
            {
                for (int c = 0; c < basisDim; c++)
                    matrix[r, c] += mathBasis[r] * mathBasis[c];
                rhs[r] += mathBasis[r] * intensity[i];
           }
        }
        double[] x = Solve(matrix, rhs);

        double q = x[1], u = x[2];     // coefficients of cos2φ and sin2φ
        // Despite the name this is the modulation amplitude √(q²+u²), not an angle; it feeds
        // Amplitude, the DoLP numerator and the uncertainty. E.g. q=3, u=4 gives 5.
        double angleR = (Math.Sqrt(q * q + u * u));
        var once = oncePerTurn ? Math.Sqrt(x[3] * x[3] + x[4] * x[4]) : 0.0;
        // R = ½·atan2(u, q), in degrees, folded into [0, 180).
        double angleR0 = 0.5 * Math.Atan2(x[2], x[1]) * 180.0 / Math.PI;
        // C# % keeps the sign of the dividend, so -30 % 180 is -30; adding 180 and taking % again
        // maps it to 150.
        angleR0 = ((angleR0 % 180.0) + 180.0) % 180.0;

        // RMS residual after fitting.
        double resid = 0.0;
        for (int i = 0; i < numPoints; i++)
        {
            double[] bint = Basis(anglesDeg[i]);
            double prediction = intensity[i];
            for (int k = 0; k < basisDim; k++) prediction -= x[k] * bint[k];
            resid += prediction * prediction;
        }
        // Divides by points minus unknowns; with exactly basisDim+1 points that is 1, and Max
        // guards the divisor from reaching zero.
        var rms = Math.Sqrt(resid / Math.Max(1, numPoints - basisDim));

        // Uncertainty on the angle from the residual relative to the modulation amplitude.
        var aErr = angleR > 0 ? 0.5 * Math.Sqrt(resid / Math.Max(1, numPoints - basisDim)) / (angleR * Math.Sqrt(numPoints / 2.0)) * 180.0 / Math.PI : double.NaN;

        // DoLP is NaN unless the fitted mean is positive, since a zero or negative DC has no
        // meaningful ratio.
        return new AnalyserFitResult(angleR0, (angleR0 + 90.0) % 180.0, x[0], angleR, x[0] > 0 ? angleR / x[0] : double.NaN, once!, rms, aErr);
    }

    /// <summary>Gauss-Jordan elimination with partial pivoting on the augmented matrix.</summary>
    private static double[] Solve(double[,] a, double[] b)
    {
        int basisDim = b.Length;
        var m = new double[basisDim, basisDim + 1];
        for (int r = 0; r < basisDim; r++)
        {
            for (int c = 0; c < basisDim; c++) m[r, c] = a[r, c];
            m[r, basisDim] = b[r];
        }
        for (int col = 0; col < basisDim; col++)
        {
            int piv = col;
            for (int r = col + 1; r < basisDim; r++)
                if (Math.Abs(m[r, col]) > Math.Abs(m[piv, col])) piv = r;
            // Swaps the whole augmented row, including the right-hand side, so the pivot row
            // carries its own value.
            for (int c = 0; c <= basisDim; c++) (m[col, c], m[piv, c]) = (m[piv, c], m[col, c]);
            for (int r = 0; r < basisDim; r++)
            {
                if (r == col) continue;
                // No zero check: a singular system, e.g. every angle equal, divides by zero here
                // and yields Infinity or NaN coefficients instead of throwing.
                double f = m[r, col] / m[col, col];
                for (int c = col; c <= basisDim; c++) m[r, c] -= f * m[col, c];
            }
        }
        var x = new double[basisDim];
        // After full Gauss-Jordan each row has a single nonzero on the diagonal, so no
        // back-substitution is needed.
        for (int r = 0; r < basisDim; r++) x[r] = m[r, basisDim] / m[r, r];
        return x;
    }
}
