/*
 * Converts an interleaved 8-bit sRGB image to linear luminance, collapses a luminance image into a
 * one-dimensional mean profile along rows or columns, and fits a Gaussian peak on a constant
 * baseline to derive gloss indices. Analyze is the entry point: it resolves Auto by comparing the
 * luminance range of both profiles, builds the chosen profile, then runs the damped Gauss–Newton
 * fit. The fit works on a four-element parameter array ordered baseline, peak height, peak
 * position, sigma, which InitialGuess seeds and Model, Cost and NormalEquations all read in that
 * order. Masked pixels are dropped while profiling, and NaN profile entries are skipped by the fit
 * and by the integrals.
 */
using Jalsavo.SolneLia.Business.Lustre.Models;

namespace Jalsavo.SolneLia.Business.Lustre;

/// <summary>
/// 1-D analysis of a lustre: Gaussian specular peak on a constant diffuse baseline, with the
/// Reich &amp; Robbins and Wortmann gloss indices.
/// </summary>
public static class LustreProfileCalculations
{
    /// <summary>Minimum coefficient of determination below which the fit is rejected.</summary>
    public const double MinimumFitQuality = 0.9;
    /// <summary>
    /// Caps the outer fitting loop; hitting the cap without a tiny relative improvement leaves
    /// Converged false, which makes HasSpecularBand false.
    /// </summary>
    private const int MaximumIterations = 200;

    /// <summary>
    /// Fills <paramref name="luminance"/> with linear luminance from an interleaved 8-bit sRGB image
    /// (3 bytes per pixel).
    /// </summary>
    public static void LinearLuminanceSrgb24(ReadOnlySpan<byte> pixels, Span<float> luminance)
    {
        if (pixels.Length % 3 != 0)
        {
            throw new ArgumentException("Pixel data length must be a multiple of 3.", nameof(pixels));
        }

        if (luminance.Length != pixels.Length / 3)
        {
            throw new ArgumentException("Destination span must hold exactly one value per pixel.", nameof(luminance));
        }

        // The 256-entry table does the power curve once per byte value instead of once per channel
        // per pixel; results are scaled back to 0–255, so output stays on that range in linear
        // light.
        var linear = new float[256];
        for (var v = 0; v < 256; v++)
        {
            linear[v] = (float)(SrgbToLinear(v / 255.0) * 255.0);
        }

        var p = 0;
        for (var i = 0; i < luminance.Length; i++)
        {
            // The weights sum to 1, so a white pixel (255,255,255) gives 255 and black gives 0.
            luminance[i] = (0.299f * linear[pixels[p]]) + (0.587f * linear[pixels[p + 1]]) + (0.114f * linear[pixels[p + 2]]);
            p += 3;
        }
    }

    /// <summary>IEC 61966-2-1 sRGB to linear conversion on a 0…1 range.</summary>
    public static double SrgbToLinear(double encoded) =>
        encoded <= 0.04045 ? encoded / 12.92 : Math.Pow((encoded + 0.055) / 1.055, 2.4);

    /// <summary>
    /// Mean luminance along the analysis direction; one value per row (vertical scan) or column
    /// (horizontal scan), counting only pixels whose mask byte is above 127 (all pixels when the
    /// mask is empty). Empty leading and trailing lines are trimmed; empty lines in between are NaN.
    /// </summary>
    public static double[] Profile(ReadOnlySpan<float> luminance, int width, int height, ReadOnlySpan<byte> mask, LustreProfileDirection direction)
    {
        if (direction == LustreProfileDirection.Auto)
        {
            throw new ArgumentException("Resolve the direction before taking the profile.", nameof(direction));
        }

        ValidateImage(luminance, width, height, mask);
        // Vertical yields one value per row, so the profile runs top to bottom; Horizontal yields
        // one per column.
        var across = direction == LustreProfileDirection.Vertical ? height : width;
        var sums = new double[across];
        var counts = new long[across];
        for (var row = 0; row < height; row++)
        {
            for (var col = 0; col < width; col++)
            {
                // Pixels are row-major, matching the luminance and mask layout that ValidateImage
                // checks.
                var index = (row * width) + col;
                if (!mask.IsEmpty && mask[index] <= 127)
                {
                    continue;
                }

                var line = direction == LustreProfileDirection.Vertical ? row : col;
                sums[line] += luminance[index];
                counts[line]++;
            }
        }

        // Trimming example: counts [0,0,3,0,5,0] give first 2 and last 4, so the profile is [mean,
        // NaN, mean] with position 0 mapped to row or column 2.
        var first = Array.FindIndex(counts, count => count > 0L);
        if (first < 0)
        {
            // An entirely masked image gives an empty profile, which the fit rejects for having
            // fewer than five points.
            return [];
        }

        var last = Array.FindLastIndex(counts, count => count > 0L);
        var profile = new double[last - first + 1];
        for (var i = first; i <= last; i++)
        {
            profile[i - first] = counts[i] > 0L ? sums[i] / counts[i] : double.NaN;
        }

        return profile;
    }

    /// <summary>
    /// Resolves <see cref="LustreProfileDirection.Auto"/> to the direction with the widest luminance
    /// range; ties resolve to <see cref="LustreProfileDirection.Vertical"/>.
    /// </summary>
    public static LustreProfileDirection ResolveDirection(
        ReadOnlySpan<float> luminance,
        int width,
        int height,
        ReadOnlySpan<byte> mask,
        LustreProfileDirection direction)
    {
        if (direction != LustreProfileDirection.Auto)
        {
            return direction;
        }

        // Each call to Profile also validates the image, so bad dimensions throw here even when
        // Auto is requested.
        var vertical = Range(Profile(luminance, width, height, mask, LustreProfileDirection.Vertical));
        var horizontal = Range(Profile(luminance, width, height, mask, LustreProfileDirection.Horizontal));
        // Equal ranges, including two empty profiles whose range is 0, keep Vertical.
        return horizontal > vertical ? LustreProfileDirection.Horizontal : LustreProfileDirection.Vertical;
    }

    /// <summary>
    /// Nonlinear least squares (damped Gauss–Newton) for a Gaussian peak on a constant baseline,
    /// seeded from robust estimates. NaN entries of the profile are skipped.
    /// </summary>
    public static LustreProfileFit FitPeakOnBaseline(ReadOnlySpan<double> profile)
    {
        // Positions keep the original profile index, so gaps left by NaN entries stay gaps along
        // the x axis rather than being closed up.
        var positions = new List<double>(profile.Length);
        var values = new List<double>(profile.Length);
        for (var i = 0; i < profile.Length; i++)
        {
            if (!double.IsNaN(profile[i]))
            {
                positions.Add(i);
                values.Add(profile[i]);
            }
        }

        // With fewer than five points the four-parameter fit is not attempted; the NaN parameters
        // then make every HasSpecularBand comparison false.
        if (values.Count < 5)
        {
            return new LustreProfileFit(double.NaN, double.NaN, double.NaN, double.NaN, 0, false);
        }

        var p = InitialGuess(positions, values);
        var cost = Cost(p, positions, values);
        var lambda = 1e-3;
        var converged = false;
        for (var iteration = 0; iteration < MaximumIterations && !converged; iteration++)
        {
            var (normal, gradient) = NormalEquations(p, positions, values);
            var improved = false;
            // Levenberg–Marquardt style inner loop: lambda grows tenfold after each rejected or
            // unsolvable step, and reaching 1e12 without a lower cost ends the fit as converged.
            while (lambda < 1e12)
            {
                var damped = (double[,])normal.Clone();
                for (var i = 0; i < 4; i++)
                {
                    // Damping scales with each diagonal entry so parameters of different magnitude
                    // are damped alike; the 1e-12 floor still damps a zero diagonal.
                    damped[i, i] += lambda * Math.Max(normal[i, i], 1e-12);
                }

                // Gradient holds J·residual with J the model derivatives, so solving (JᵀJ +
                // damping)·step = Jᵀr moves the parameters toward lower squared error.
                var step = Solve(damped, gradient);
                if (step is null)
                {
                    lambda *= 10;
                    continue;
                }

                var candidate = new[] { p[0] + step[0], p[1] + step[1], p[2] + step[2], p[3] + step[3] };
                // The model uses only sigma squared, so the sign of sigma is irrelevant and is
                // dropped; the 0.25 floor keeps the divisions by sigma squared in NormalEquations
                // away from zero.
                candidate[3] = Math.Max(Math.Abs(candidate[3]), 0.25);
                var candidateCost = Cost(candidate, positions, values);
                if (candidateCost < cost)
                {
                    // The 1e-300 floor only keeps the denominator nonzero.
                    var relative = (cost - candidateCost) / Math.Max(cost, 1e-300);
                    p = candidate;
                    cost = candidateCost;
                    // A successful step relaxes damping tenfold, so later steps behave more like
                    // plain Gauss–Newton.
                    lambda = Math.Max(lambda / 10, 1e-12);
                    improved = true;
                    converged = relative < 1e-10;
                    break;
                }

                lambda *= 10;
            }

            if (!improved)
            {
                converged = true;
            }
        }

        return new LustreProfileFit(p[0], p[1], p[2], p[3], FitQuality(cost, values), converged);
    }

    /// <summary>
    /// Full analysis: profile, fit and derived glossiness quantities. Mask bytes above 127 mark
    /// the pixels to include; an empty mask includes every pixel. Widths and integrals are in
    /// profile units (pixels).
    /// </summary>
    public static LustreProfileResult Analyze(
        ReadOnlySpan<float> luminance,
        int width,
        int height,
        ReadOnlySpan<byte> mask = default,
        LustreProfileDirection direction = LustreProfileDirection.Auto)
    {
        var resolved = ResolveDirection(luminance, width, height, mask, direction);
        var profile = Profile(luminance, width, height, mask, resolved);
        var fit = FitPeakOnBaseline(profile);

        // Length counts only non-NaN positions, so it is the number of profiled lines with data,
        // not the trimmed array length.
        var length = 0;
        var specularIntegral = 0d;
        for (var i = 0; i < profile.Length; i++)
        {
            if (!double.IsNaN(profile[i]))
            {
                length++;
                var offset = i - fit.PeakPosition;
                // The specular area is a discrete sum of the fitted Gaussian at each valid
                // position, not its closed-form integral, so a peak near an end contributes only
                // the part inside the profile.
                specularIntegral += fit.PeakHeight * Math.Exp(-(offset * offset) / (2 * fit.Sigma * fit.Sigma));
            }
        }

        var specularWidth = fit.HalfWidth;
        // Example: diffuse level 50 over 100 valid positions gives 5000.
        var diffuseIntegral = fit.DiffuseLevel * length;
        // Comparisons against NaN are false, so a rejected or non-finite fit never reports a
        // specular band.
        var hasSpecular = fit.Converged &&
            fit.PeakHeight > 0 &&
            fit.DiffuseLevel > 0 &&
            fit.FitQuality >= MinimumFitQuality &&
            fit.Sigma >= 0.5 &&
            specularWidth < length &&
            fit.PeakPosition >= 0 &&
            fit.PeakPosition <= profile.Length - 1;

        return new LustreProfileResult
        {
            Direction = resolved,
            Profile = profile,
            ProfileLength = length,
            Fit = fit,
            HasSpecularBand = hasSpecular,
            SpecularWidth = specularWidth,
            SpecularIntegral = specularIntegral,
            DiffuseIntegral = diffuseIntegral,
            ReichRobbins = diffuseIntegral > 0 && specularWidth > 0 ? specularIntegral / (diffuseIntegral * specularWidth) : double.NaN,
            PeakToDiffuse = fit.DiffuseLevel > 0 ? fit.PeakHeight / fit.DiffuseLevel : double.NaN,
            GlossIndexWortmann = diffuseIntegral + specularIntegral > 0 ? specularIntegral / (diffuseIntegral + specularIntegral) : double.NaN,
        };
    }

    private static void ValidateImage(ReadOnlySpan<float> luminance, int width, int height, ReadOnlySpan<byte> mask)
    {
        // Shared by both profile directions; width and height must be positive and match the
        // luminance length exactly.
        if (width <= 0 || height <= 0 || luminance.Length != width * height)
        {
            throw new ArgumentException("The luminance image must hold Width × Height values.", nameof(luminance));
        }

        if (!mask.IsEmpty && mask.Length != luminance.Length)
        {
            throw new ArgumentException("The mask must hold one byte per pixel.", nameof(mask));
        }
    }

    private static double Range(double[] profile)
    {
        var minimum = double.PositiveInfinity;
        var maximum = double.NegativeInfinity;
        foreach (var value in profile)
        {
            if (!double.IsNaN(value))
            {
                minimum = Math.Min(minimum, value);
                maximum = Math.Max(maximum, value);
            }
        }

        // With no finite values minimum stays +∞ and maximum −∞, so the range is 0.
        return maximum >= minimum ? maximum - minimum : 0;
    }

    private static double[] InitialGuess(List<double> positions, List<double> values)
    {
        var sorted = values.ToArray();
        Array.Sort(sorted);
        // The lower-quartile value seeds the baseline; with 8 values it is sorted[2], which stays
        // near the diffuse level even when the peak covers many points.
        var diffuse = sorted[sorted.Length / 4];
        var peak = 0;
        // Strict comparison keeps the first index of the maximum when several values tie.
        for (var i = 1; i < values.Count; i++)
        {
            if (values[i] > values[peak])
            {
                peak = i;
            }
        }

        var height = values[peak] - diffuse;
        var half = diffuse + (height / 2);
        var left = peak;
        // Walking outward until a value is at or below half height brackets the peak's full width
        // at half maximum in list indices.
        while (left > 0 && values[left] > half)
        {
            left--;
        }

        var right = peak;
        while (right < values.Count - 1 && values[right] > half)
        {
            right++;
        }

        // Dividing the half-maximum width by 2√(2 ln 2) ≈ 2.3548 converts it to sigma; a width of
        // 10 gives about 4.25, and widths below 1 count as 1, with sigma floored at 0.5.
        var sigma = Math.Max(Math.Max(positions[right] - positions[left], 1) / (2 * Math.Sqrt(2 * Math.Log(2))), 0.5);
        return [diffuse, height, positions[peak], sigma];
    }

    /// <summary>
    /// Gauss is returned separately because NormalEquations reuses it in the height, position and
    /// sigma derivatives.
    /// </summary>
    private static double Model(double[] p, double x, out double gauss)
    {
        var offset = x - p[2];
        gauss = Math.Exp(-(offset * offset) / (2 * p[3] * p[3]));
        return p[0] + (p[1] * gauss);
    }

    /// <summary>
    /// Sum of squared residuals; both the step-acceptance test and FitQuality use this value.
    /// </summary>
    private static double Cost(double[] p, List<double> positions, List<double> values)
    {
        var sum = 0d;
        for (var i = 0; i < values.Count; i++)
        {
            var residual = values[i] - Model(p, positions[i], out _);
            sum += residual * residual;
        }

        return sum;
    }

    private static (double[,] Normal, double[] Gradient) NormalEquations(double[] p, List<double> positions, List<double> values)
    {
        var normal = new double[4, 4];
        var gradient = new double[4];
        for (var i = 0; i < values.Count; i++)
        {
            var x = positions[i];
            var residual = values[i] - Model(p, x, out var gauss);
            var offset = x - p[2];
            var sigmaSquared = p[3] * p[3];
            // Partial derivatives of the model with respect to baseline, height, position and
            // sigma, in parameter order.
            var derivative = new[]
            {
                1d,
                gauss,
                p[1] * gauss * offset / sigmaSquared,
                p[1] * gauss * offset * offset / (sigmaSquared * p[3]),
            };

            for (var row = 0; row < 4; row++)
            {
                gradient[row] += derivative[row] * residual;
                for (var column = 0; column < 4; column++)
                {
                    // Accumulates JᵀJ, the Gauss–Newton approximation to the Hessian of the cost.
                    normal[row, column] += derivative[row] * derivative[column];
                }
            }
        }

        return (normal, gradient);
    }

    private static double[]? Solve(double[,] matrix, double[] vector)
    {
        // Gaussian elimination with partial pivoting; 4×4, no library dependency.
        var a = (double[,])matrix.Clone();
        var b = (double[])vector.Clone();
        for (var pivot = 0; pivot < 4; pivot++)
        {
            var best = pivot;
            for (var row = pivot + 1; row < 4; row++)
            {
                if (Math.Abs(a[row, pivot]) > Math.Abs(a[best, pivot]))
                {
                    best = row;
                }
            }

            // A near-zero pivot returns null, which the caller treats like a rejected step and
            // raises lambda.
            if (Math.Abs(a[best, pivot]) < 1e-300)
            {
                return null;
            }

            if (best != pivot)
            {
                for (var column = 0; column < 4; column++)
                {
                    (a[pivot, column], a[best, column]) = (a[best, column], a[pivot, column]);
                }

                (b[pivot], b[best]) = (b[best], b[pivot]);
            }

            for (var row = pivot + 1; row < 4; row++)
            {
                var factor = a[row, pivot] / a[pivot, pivot];
                for (var column = pivot; column < 4; column++)
                {
                    a[row, column] -= factor * a[pivot, column];
                }

                b[row] -= factor * b[pivot];
            }
        }

        var x = new double[4];
        // Back substitution on the upper-triangular system left by elimination.
        for (var row = 3; row >= 0; row--)
        {
            var sum = b[row];
            for (var column = row + 1; column < 4; column++)
            {
                sum -= a[row, column] * x[column];
            }

            x[row] = sum / a[row, row];
        }

        return x;
    }

    private static double FitQuality(double residualSum, List<double> values)
    {
        var mean = 0d;
        foreach (var value in values)
        {
            mean += value;
        }

        mean /= values.Count;
        var total = 0d;
        foreach (var value in values)
        {
            total += (value - mean) * (value - mean);
        }

        // Coefficient of determination, 1 − SSres/SStot; a constant profile has no variance and
        // scores 0, which falls below MinimumFitQuality.
        return total > 0 ? 1 - (residualSum / total) : 0;
    }
}
