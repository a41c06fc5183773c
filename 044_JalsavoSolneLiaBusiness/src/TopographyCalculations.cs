/*
 * Computes areal texture measures from height samples. Two functions work on heights sorted from
 * highest to lowest: one samples the material ratio curve, and the other fits a line through its
 * flattest section to get core depth, peak and valley heights and two material ratios. Two others
 * use the 2D FFT: one builds a circular autocorrelation to measure decay length, direction and
 * repeat spacing, and the other applies a Gaussian band filter. Flat arrays are row-major, index y
 * * dimX + x.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Jalsavo.SolneLia.Business.Tams;
using Jalsavo.SolneLia.Business.Tams.Models;
using MathNet.Numerics;

namespace Jalsavo.SolneLia.Business;

public static class TopographyCalculations
{
    /// <summary>
    /// Directions cover a half turn in steps of 180 / 36 = 5 degrees; the autocorrelation of real
    /// data is symmetric, so the other half would repeat them.
    /// </summary>
    private const int AngleBins = 36;
    /// <summary>
    /// Minimum normalized autocorrelation a secondary peak needs before it is reported as a repeat
    /// length.
    /// </summary>
    private const double RepeatPeakThreshold = 0.3;

    public static (double Material, double Height)[] MaterialRatioCurve(
        ReadOnlySpan<double> heightValues, int sampleCount = 200)
    {
        int n = heightValues.Length;
        if (n < 2 || sampleCount < 2)
        {
            return Array.Empty<(double, double)>();
        }

        double[] sorted = SortDescending(heightValues);
        var curve = new (double Material, double Height)[sampleCount];
        for (int k = 0; k < sampleCount; k++)
        {
            // Material steps evenly from 0 to 1, and height is interpolated linearly between
            // neighbouring sorted values. Example: 5 heights and 3 samples give positions 0, 2 and
            // 4; with 4 heights the middle sample sits at 1.5, the mean of sorted[1] and
            // sorted[2].
            double material = k / (double)(sampleCount - 1);
            double position = material * (n - 1);
            int lowerIndex = (int)position;
            double fraction = position - lowerIndex;
            double height = lowerIndex >= n - 1
                ? sorted[n - 1]
                : sorted[lowerIndex] * (1 - fraction) + sorted[lowerIndex + 1] * fraction;
            curve[k] = (material, height);
        }
        return curve;
    }

    public static FunctionalParameters? ComputeFunctionalParameters(ReadOnlySpan<double> heightValues)
    {
        int n = heightValues.Length;
        if (n < 10)
        {
            return null;
        }

        double[] sorted = SortDescending(heightValues);

        // Picks the window of 40% of the samples with the smallest height drop, the flattest part
        // of the curve. With n = 10 the window spans 4 steps and starts at 0 to 5; ties keep the
        // earliest start.
        int plateauLength = Math.Max(2, (int)Math.Round(0.4 * n));
        int plateauStart = 0;
        double minSpread = double.PositiveInfinity;
        for (int i = 0; i + plateauLength < n; i++)
        {
            double spread = sorted[i] - sorted[i + plateauLength];
            if (spread < minSpread)
            {
                minSpread = spread;
                plateauStart = i;
            }
        }

        // The start never exceeds n - 1 - plateauLength, so the fit always uses plateauLength + 1
        // points, with x the material ratio index / (n - 1).
        int fitCount = Math.Min(plateauLength + 1, n - plateauStart);
        double sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
        for (int i = 0; i < fitCount; i++)
        {
            double x = (plateauStart + i) / (double)(n - 1);
            double y = sorted[plateauStart + i];
            sumX += x;
            sumY += y;
            sumXX += x * x;
            sumXY += x * y;
        }
        // Least-squares slope; because the heights are sorted descending, it is zero or negative.
        double slope = fitCount * sumXX - sumX * sumX != 0
            ? (fitCount * sumXY - sumX * sumY) / (fitCount * sumXX - sumX * sumX)
            : 0;
        // The line at material 0 and 1 gives the upper and lower core heights, so c equals -slope.
        double interceptUpper = (sumY - slope * sumX) / fitCount;
        double interceptLower = interceptUpper + slope;
        double c = interceptUpper - interceptLower;

        // Counts heights strictly above the upper line and those at or above the lower line.
        int upperCount = 0, lowerCount = 0;
        foreach (double v in sorted)
        {
            if (v > interceptUpper) upperCount++;
            if (v >= interceptLower) lowerCount++;
        }
        double mr1aa = upperCount / (double)n;
        double mr2 = lowerCount / (double)n;

        // Mean excess above the upper line and mean shortfall below the lower one.
        double upperAreaSum = 0, lowerAreaSum = 0;
        for (int i = 0; i < n; i++)
        {
            double upper = sorted[i] - interceptUpper;
            if (upper > 0) upperAreaSum += upper / n;
            double lower = interceptLower - sorted[i];
            if (lower > 0) lowerAreaSum += lower / n;
        }

        // Each area becomes the height of a triangle with that area over the peak or valley width:
        // 2 * area / base. A zero base gives 0.
        double hk1 = mr1aa > 0 ? 2 * upperAreaSum / mr1aa : 0;
        double hk2 = mr2 < 1 ? 2 * lowerAreaSum / (1 - mr2) : 0;

        // Positional order maps c, hk1, hk2, mr1aa and mr2 to Sk, Spk, Svk, Smr1 and Smr2.
        return new FunctionalParameters(c, hk1, hk2, mr1aa, mr2);
    }

    private static double[] SortDescending(ReadOnlySpan<double> heightValues)
    {
        var sorted = heightValues.ToArray();
        Array.Sort(sorted);
        Array.Reverse(sorted);
        return sorted;
    }

    public static SpatialParameters? ComputeSpatialParameters(
        ReadOnlySpan<double> heightValues, int dimX, int dimY, double spacingX, double spacingY, double threshold = 0.2)
    {
        // A grid under 8 in either axis, a length mismatch or a non-positive spacing gives null.
        if (dimX < 8 || dimY < 8 || heightValues.Length != dimX * dimY || spacingX <= 0 || spacingY <= 0)
        {
            return null;
        }

        // Removing the mean clears the zero-frequency term, so the autocorrelation describes
        // deviations only.
        double meanHeight = 0;
        foreach (double v in heightValues)
        {
            meanHeight += v;
        }
        meanHeight /= heightValues.Length;

        var data = new Complex32[dimX, dimY];
        for (int y = 0; y < dimY; y++)
        {
            for (int x = 0; x < dimX; x++)
            {
                data[x, y] = new Complex32((float)(heightValues[y * dimX + x] - meanHeight), 0.0f);
            }
        }

        // Squaring each spectral magnitude and transforming back follows the Wiener-Khinchin
        // relation; data is then read as the circular autocorrelation, with zero lag at [0, 0].
        FourierTransform.PerformForward2DFFT(data, dimX, dimY);
        for (int y = 0; y < dimY; y++)
        {
            for (int x = 0; x < dimX; x++)
            {
                float magSq = data[x, y].MagnitudeSquared;
                data[x, y] = new Complex32(magSq, 0.0f);
            }
        }
        FourierTransform.PerformInverse2DFFT(data, dimX, dimY);

        float zeroLag = data[0, 0].Real;
        // Zero lag is the total variance; a flat surface has none.
        if (zeroLag <= 0)
        {
            return null;
        }

        // Radii run to half the shorter physical side, in steps of half the finer spacing. For
        // example, 64 × 32 samples at spacing 1 and 2 give maxLag 32 and step 0.5.
        double maxLag = Math.Min(dimX * spacingX, dimY * spacingY) / 2;
        double pStep = Math.Min(spacingX, spacingY) / 2;

        var decay = new double[AngleBins];
        var decayTruncated = new bool[AngleBins];
        for (int angleIndex = 0; angleIndex < AngleBins; angleIndex++)
        {
            double angle = Math.PI * angleIndex / AngleBins;
            double cosA = Math.Cos(angle), sinA = Math.Sin(angle);
            // Each direction starts at maxLag, marked truncated, and records the first radius
            // where the normalized value falls below threshold. With a positive threshold, lags
            // outside SampleAcf's range read as 0 and also end the search.
            decay[angleIndex] = maxLag;
            decayTruncated[angleIndex] = true;
            for (double p = pStep; p <= maxLag; p += pStep)
            {
                double lagX = p * cosA / spacingX;
                double lagY = p * sinA / spacingY;
                double acf = SampleAcf(data, dimX, dimY, zeroLag, lagX, lagY);
                if (acf < threshold)
                {
                    decay[angleIndex] = p;
                    decayTruncated[angleIndex] = false;
                    break;
                }
            }
        }

        int fastestIndex = 0, slowestIndex = 0;
        for (int i = 1; i < AngleBins; i++)
        {
            if (decay[i] < decay[fastestIndex]) fastestIndex = i;
            if (decay[i] > decay[slowestIndex]) slowestIndex = i;
        }

        // A fastest direction that never dropped below threshold gives no usable length.
        if (decayTruncated[fastestIndex])
        {
            return null;
        }

        // Str is shortest over longest decay, at most 1; the direction is the slowest bin in
        // degrees, so bin 9 gives 45.
        double sx = decay[fastestIndex];
        double str = sx / decay[slowestIndex];
        double std = 180.0 * slowestIndex / AngleBins;

        double? repeatLength = null;
        double repeatAngle = Math.PI * fastestIndex / AngleBins;
        double cosA2 = Math.Cos(repeatAngle), sinA2 = Math.Sin(repeatAngle);
        // Walks the fastest direction again from the value 1 at zero lag. Once the autocorrelation
        // first rises, later samples are tracked for the highest peak and its lag.
        double previous = 1.0;
        bool pastMain = true;
        double bestPeak = 0;
        double bestPeakLag = 0;
        for (double p = pStep; p <= maxLag; p += pStep)
        {
            double lagX = p * cosA2 / spacingX;
            double lagY = p * sinA2 / spacingY;
            double acf = SampleAcf(data, dimX, dimY, zeroLag, lagX, lagY);
            if (pastMain)
            {
                if (acf > previous)
                {
                    pastMain = false;
                }
            }
            else if (acf > bestPeak)
            {
                bestPeak = acf;
                bestPeakLag = p;
            }
            previous = acf;
        }
        if (bestPeak >= RepeatPeakThreshold)
        {
            repeatLength = bestPeakLag;
        }

        return new SpatialParameters(sx, str, std, repeatLength, decay);
    }

    public static double[]? BandFilterSurface(
        ReadOnlySpan<double> heightValues, int dimX, int dimY, double spacing,
        double? shortCutoff, double? longCutoff)
    {
        if (dimX < 8 || dimY < 8 || heightValues.Length != dimX * dimY || spacing <= 0
            || (shortCutoff is null && longCutoff is null))
        {
            return null;
        }

        var data = new Complex32[dimX, dimY];
        for (int y = 0; y < dimY; y++)
        {
            for (int x = 0; x < dimX; x++)
            {
                data[x, y] = new Complex32((float)heightValues[y * dimX + x], 0.0f);
            }
        }

        FourierTransform.PerformForward2DFFT(data, dimX, dimY);

        double[][] wavelength = new[]
        {
            new double[dimX],
            new double[dimY]
        };
        Filtering.ComputeWavelengths(wavelength, dimX, dimY);
        int[] nptValues = { dimX, dimY };

        // Both cutoffs give band-pass, shortCutoff alone gives high-pass and longCutoff alone
        // gives low-pass. The earlier check ensures longCutoff has a value in the last branch.
        if (shortCutoff is not null && longCutoff is not null)
        {
            Filtering.Field2DGaussFilteringBis(data, wavelength, nptValues, shortCutoff.Value, longCutoff.Value, spacing, "bpf");
        }
        else if (shortCutoff is not null)
        {
            Filtering.Field2DGaussFilteringBis(data, wavelength, nptValues, shortCutoff.Value, 0, spacing, "hpf");
        }
        else
        {
            Filtering.Field2DGaussFilteringBis(data, wavelength, nptValues, 0, longCutoff!.Value, spacing, "lpf");
        }

        FourierTransform.PerformInverse2DFFT(data, dimX, dimY);

        // Scales by 1 / (dimX * dimY), e.g. 1 / 4096 for 64 × 64, and keeps only the real part.
        double normFactor = 1.0 / ((double)dimX * dimY);
        var result = new double[dimX * dimY];
        for (int y = 0; y < dimY; y++)
        {
            for (int x = 0; x < dimX; x++)
            {
                result[y * dimX + x] = data[x, y].Real * normFactor;
            }
        }
        return result;
    }

    private static double SampleAcf(Complex32[,] acf, int dimX, int dimY, float zeroLag, double lagX, double lagY)
    {
        // Rounds lags to the nearest sample, with midpoints going to even. Magnitudes beyond dimX
        // / 2 - 1 or dimY / 2 - 1 return 0. Negative lags wrap around, e.g. -3 with dimX 64 reads
        // index 61.
        int intX = (int)Math.Round(lagX);
        int intY = (int)Math.Round(lagY);
        if (Math.Abs(intX) > dimX / 2 - 1 || Math.Abs(intY) > dimY / 2 - 1)
        {
            return 0;
        }
        if (intX < 0)
        {
            intX += dimX;
        }
        if (intY < 0)
        {
            intY += dimY;
        }
        return acf[intX, intY].Real / zeroLag;
    }

    public sealed record FunctionalParameters(double Sk, double Spk, double Svk, double Smr1, double Smr2);

    /// <summary>
    /// DecayByAngle holds one decay length per bin, with index i at i * 5 degrees.
    /// </summary>
    public sealed record SpatialParameters(
        double Sal,
        double Str,
        double StdDegrees,
        double? RepeatLength,
        IReadOnlyList<double> DecayByAngle);
}
