/*
 * Computes surface roughness parameters from height samples held in spans. The profile methods
 * treat a span as one line of samples, and the grid methods treat it as row-major data in which
 * sample (x, y) sits at index y * dimX + x. The methods share no state. Rejected input gives NaN,
 * -1 or false instead of throwing. The statistics subtract only the mean, not any tilt, so callers
 * that want tilt-free values run LevelProfile or LevelSurface first; those two rewrite the span in
 * place.
 */
using System;

namespace Jalsavo.SolneLia.Business;

public static class SurfaceCalculations
{
    #region Parameters: Profile

    /// <summary>
    /// Peak-to-valley range over the whole span, found in one pass. An empty span returns NaN; with
    /// a single sample the result is 0.
    /// </summary>
    public static double RtTotalProfileHeight(ReadOnlySpan<double> heightValues)
    {
        if (heightValues.Length <= 0) return double.NaN;

        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;
        foreach (double v in heightValues)
        {
            if (v < min) min = v;
            if (v > max) max = v;
        }

        return max - min;
    }

    /// <summary>
    /// Applies the profile Ra to each row of the grid, using that row's own mean, and then averages
    /// the row results. The row mean removes each row's offset but not its tilt.
    /// </summary>
    public static double RaXProfile(ReadOnlySpan<double> heightValues, int dimX, int dimY)
    {
        // The length check guards every index used below, and the dimension checks keep the
        // divisions away from zero.
        if (heightValues.Length != dimX * dimY || dimX <= 0 || dimY <= 0) return double.NaN;

        double sumRa = 0;
        for (int y = 0; y < dimY; ++y)
        {
            double mean = 0;
            int baseIdx = y * dimX;
            for (int x = 0; x < dimX; ++x) mean += heightValues[baseIdx + x];
            mean /= dimX;

            double lineRa = 0;
            for (int x = 0; x < dimX; ++x) lineRa += Math.Abs(heightValues[baseIdx + x] - mean);
            lineRa /= dimX;

            sumRa += lineRa;
        }
        sumRa /= dimY;

        return sumRa;
    }

    /// <summary>
    /// Same scheme as RaXProfile, but over columns. The column samples are dimX apart in memory, so
    /// y * dimX + x walks down one column.
    /// </summary>
    public static double RaYProfile(ReadOnlySpan<double> heightValues, int dimX, int dimY)
    {
        if (heightValues.Length != dimX * dimY || dimX <= 0 || dimY <= 0) return double.NaN;

        double sumRa = 0;
        for (int x = 0; x < dimX; ++x)
        {
            double mean = 0;
            for (int y = 0; y < dimY; ++y) mean += heightValues[y * dimX + x];
            mean /= dimY;

            double lineRa = 0;
            for (int y = 0; y < dimY; ++y) lineRa += Math.Abs(heightValues[y * dimX + x] - mean);
            lineRa /= dimY;

            sumRa += lineRa;
        }
        sumRa /= dimX;

        return sumRa;
    }

    /// <summary>
    /// Cuts the profile into nSplit consecutive sections, takes the peak-to-valley range of each
    /// and averages them.
    /// </summary>
    public static double RzProfile(ReadOnlySpan<double> heightValues, int nSplit)
    {
        int length = heightValues.Length;
        // Requiring nSplit <= length gives every section at least one sample.
        if (length == 0 || nSplit <= 0 || nSplit > length) return double.NaN;

        int portion = length / nSplit;
        if (portion == 0) return double.NaN;

        double sumRz = 0;
        for (int k = 0; k < nSplit; ++k)
        {
            int start = k * portion;
            // The last section absorbs the remainder. For example, length 10 with nSplit 3 gives
            // portion 3 and the sections [0,3), [3,6) and [6,10).
            int end = (k == nSplit - 1) ? length : start + portion;

            double localMin = double.PositiveInfinity;
            double localMax = double.NegativeInfinity;
            for (int i = start; i < end; ++i)
            {
                double v = heightValues[i];
                if (v < localMin) localMin = v;
                if (v > localMax) localMax = v;
            }
            sumRz += localMax - localMin;
        }

        return sumRz / nSplit;
    }

    /// <summary>
    /// Fits a least-squares line to the samples and subtracts it in place, so that both the mean
    /// and the slope of the result are zero.
    /// </summary>
    public static bool LevelProfile(Span<double> heightValues)
    {
        int length = heightValues.Length;
        if (length == 0) return false;

        // The indices are centred on their mean. With the centring, the intercept of the fitted
        // line is just the mean height, and only the slope needs solving.
        double meanX = (length - 1) / 2.0;
        double mean = 0;
        foreach (double v in heightValues) mean += v;
        mean /= length;

        double numerator = 0, denominator = 0;
        for (int i = 0; i < length; ++i)
        {
            double dx = i - meanX;
            numerator += dx * (heightValues[i] - mean);
            denominator += dx * dx;
        }

        // A single sample makes the denominator 0. The slope then falls back to 0, and only the
        // mean is removed.
        double slope = denominator > 0 ? numerator / denominator : 0;

        for (int i = 0; i < length; ++i) heightValues[i] -= mean + slope * (i - meanX);
        return true;
    }

    public static double RaProfile(ReadOnlySpan<double> heightValues)
    {
        int length = heightValues.Length;
        if (length == 0) return double.NaN;

        double mean = 0;
        foreach (double v in heightValues) mean += v;
        mean /= length;

        double sum = 0;
        foreach (double v in heightValues) sum += Math.Abs(v - mean);

        return sum / length;
    }

    /// <summary>
    /// Root-mean-square deviation from the mean, which is the population form divided by length
    /// rather than length - 1.
    /// </summary>
    public static double RqProfile(ReadOnlySpan<double> heightValues)
    {
        int length = heightValues.Length;
        if (length == 0) return double.NaN;

        double mean = 0;
        foreach (double v in heightValues) mean += v;
        mean /= length;

        double sumSq = 0;
        foreach (double v in heightValues)
        {
            double d = v - mean;
            sumSq += d * d;
        }

        return Math.Sqrt(sumSq / length);
    }

    /// <summary>
    /// Mean spacing between successive upward crossings of the mean line, converted to physical
    /// units by spacing. At least two such crossings are needed; otherwise the result is NaN.
    /// </summary>
    public static double RSmProfile(ReadOnlySpan<double> heightValues, double spacing)
    {
        int length = heightValues.Length;
        if (length < 3 || spacing <= 0) return double.NaN;

        double mean = 0;
        foreach (double v in heightValues) mean += v;
        mean /= length;

        double? previousCrossing = null;
        double distSum = 0;
        int crossings = 0;

        for (int i = 1; i < length; ++i)
        {
            double prev = heightValues[i - 1] - mean;
            double cur = heightValues[i] - mean;
            // Only steps that go from below the mean to at or above it count. Downward crossings
            // and steps that stay on one side are skipped.
            if (prev >= 0 || cur < 0) continue;

            // Linear interpolation of where the step meets zero. For example, prev = -1 and cur =
            // 3 give (i - 1) + 0.25.
            double position = (i - 1) + prev / (prev - cur);
            if (previousCrossing is { } previous)
            {
                distSum += position - previous;
                crossings++;
            }
            previousCrossing = position;
        }

        if (crossings <= 0) return double.NaN;
        return (distSum / crossings) * spacing;
    }

    /// <summary>
    /// Splits the profile in the same way as RzProfile but returns the largest section range
    /// instead of the average. maxRz starts at 0 because no range can be negative.
    /// </summary>
    public static double RmaxProfile(ReadOnlySpan<double> heightValues, int nSplit)
    {
        int length = heightValues.Length;
        if (length == 0 || nSplit <= 0 || nSplit > length) return double.NaN;

        int portion = length / nSplit;
        double maxRz = 0;
        for (int k = 0; k < nSplit; ++k)
        {
            int start = k * portion;
            int end = (k == nSplit - 1) ? length : start + portion;

            double localMin = double.PositiveInfinity;
            double localMax = double.NegativeInfinity;
            for (int i = start; i < end; ++i)
            {
                double v = heightValues[i];
                if (v < localMin) localMin = v;
                if (v > localMax) localMax = v;
            }
            double rz = localMax - localMin;
            maxRz = Math.Max(maxRz, rz);
        }

        return maxRz;
    }

    /// <summary>
    /// Counts the excursions that rise above mean + countLevel after having dropped below mean -
    /// countLevel. The band between the two levels suppresses noise.
    /// </summary>
    public static int PeakCountProfile(ReadOnlySpan<double> heightValues, double countLevel)
    {
        int length = heightValues.Length;
        if (length < 3 || countLevel <= 0) return -1;

        double mean = 0;
        foreach (double v in heightValues) mean += v;
        mean /= length;

        int peaks = 0;
        bool below = false;
        foreach (double v in heightValues)
        {
            double d = v - mean;
            // A sample inside the band leaves the below flag unchanged, so a peak is still counted
            // after the profile lingers in the band.
            if (d < -countLevel)
            {
                below = true;
                continue;
            }
            // Clearing the flag means that a run of high samples counts once. A first excursion
            // above the band, with no dip before it, is not counted.
            if (d > countLevel && below)
            {
                peaks++;
                below = false;
            }
        }

        return peaks;
    }

    #endregion

    #region Parameters: Surface

    /// <summary>
    /// Fits a least-squares plane to the grid and subtracts it in place. It returns false and
    /// leaves the span untouched when the dimensions do not match its length.
    /// </summary>
    public static bool LevelSurface(Span<double> heightValues, int dimX, int dimY)
    {
        if (dimX <= 0 || dimY <= 0 || heightValues.Length != dimX * dimY) return false;

        double meanX = (dimX - 1) / 2.0;
        double meanY = (dimY - 1) / 2.0;

        double mean = 0;
        foreach (double v in heightValues) mean += v;
        mean /= heightValues.Length;

        // On a full regular grid with centred coordinates, the sum of dx * dy is 0. The x and y
        // slopes therefore decouple and can be solved as two independent one-dimensional fits.
        double sumDx = 0, sumDy = 0, sumDxx = 0, sumDyy = 0;
        for (int y = 0; y < dimY; ++y)
        {
            double dy = y - meanY;
            for (int x = 0; x < dimX; ++x)
            {
                double dx = x - meanX;
                double value = heightValues[y * dimX + x] - mean;
                sumDx += dx * value;
                sumDy += dy * value;
                sumDxx += dx * dx;
                sumDyy += dy * dy;
            }
        }

        // A single column or row makes the matching denominator 0, and that slope is then taken as
        // 0.
        double slopeX = sumDxx > 0 ? sumDx / sumDxx : 0;
        double slopeY = sumDyy > 0 ? sumDy / sumDyy : 0;

        for (int y = 0; y < dimY; ++y)
            for (int x = 0; x < dimX; ++x)
                heightValues[y * dimX + x] -= mean + slopeX * (x - meanX) + slopeY * (y - meanY);

        return true;
    }

    // Sa == Ra (Arithmetical Mean Height)
    public static double SaArithmeticalMeanHeight(ReadOnlySpan<double> heightValues) => RaProfile(heightValues);

    // Sq == Rq
    public static double SqRootMeanSquareHeight(ReadOnlySpan<double> heightValues) => RqProfile(heightValues);

    /// <summary>
    /// Third standardised moment, with population normalisation. It is positive when the heights
    /// lean toward high peaks.
    /// </summary>
    public static double SskSkewness(ReadOnlySpan<double> heightValues)
    {
        int length = heightValues.Length;
        if (length == 0) return double.NaN;

        double mean = 0;
        foreach (double v in heightValues) mean += v;
        mean /= length;

        double sumSq = 0, sumCubed = 0;
        foreach (double v in heightValues)
        {
            double d = v - mean;
            sumSq += d * d;
            sumCubed += d * d * d;
        }

        double rms = Math.Sqrt(sumSq / length);
        // Constant input has zero spread, and the ratio is undefined, so the method returns NaN.
        if (rms <= 0) return double.NaN;

        return (sumCubed / length) / (rms * rms * rms);
    }

    /// <summary>
    /// Fourth standardised moment, without subtracting 3, so normally distributed heights give
    /// about 3. Constant input returns NaN.
    /// </summary>
    public static double SkuKurtosis(ReadOnlySpan<double> heightValues)
    {
        int length = heightValues.Length;
        if (length == 0) return double.NaN;

        double mean = 0;
        foreach (double v in heightValues) mean += v;
        mean /= length;

        double sumSq = 0, sumFourth = 0;
        foreach (double v in heightValues)
        {
            double d = v - mean;
            double sq = d * d;
            sumSq += sq;
            sumFourth += sq * sq;
        }

        double variance = sumSq / length;
        if (variance <= 0) return double.NaN;

        return (sumFourth / length) / (variance * variance);
    }

    /// <summary>
    /// Height of the highest sample above the mean plane, not above the lowest sample.
    /// </summary>
    public static double SpMaximumPeakHeight(ReadOnlySpan<double> heightValues)
    {
        int length = heightValues.Length;
        if (length == 0) return double.NaN;

        double mean = 0;
        foreach (double v in heightValues) mean += v;
        mean /= length;

        double max = double.NegativeInfinity;
        foreach (double v in heightValues) if (v > max) max = v;

        return max - mean;
    }

    public static double SvMaximumValleyDepth(ReadOnlySpan<double> heightValues)
    {
        int length = heightValues.Length;
        if (length == 0) return double.NaN;

        double mean = 0;
        foreach (double v in heightValues) mean += v;
        mean /= length;

        double min = double.PositiveInfinity;
        foreach (double v in heightValues) if (v < min) min = v;

        return mean - min;
    }

    // Sz == Rt
    public static double SzMaximumHeight(ReadOnlySpan<double> heightValues) => RtTotalProfileHeight(heightValues);

    /// <summary>
    /// RMS of the local slope magnitude. Interior points use central differences over two spacings,
    /// and border points use one-sided differences, so every point contributes. Requiring at least
    /// 2 samples per axis guarantees that a neighbour exists.
    /// </summary>
    public static double SdqRootMeanSquareGradient(ReadOnlySpan<double> heightValues, int dimX, int dimY,
        double spacingX, double spacingY)
    {
        if (dimX < 2 || dimY < 2 || heightValues.Length != dimX * dimY || spacingX <= 0 || spacingY <= 0)
            return double.NaN;

        double sumSq = 0;
        for (int y = 0; y < dimY; ++y)
        {
            int rowBase = y * dimX;
            for (int x = 0; x < dimX; ++x)
            {
                double dZdX;
                if (x == 0)
                    dZdX = (heightValues[rowBase + 1] - heightValues[rowBase]) / spacingX;
                else if (x == dimX - 1)
                    dZdX = (heightValues[rowBase + x] - heightValues[rowBase + x - 1]) / spacingX;
                else
                    dZdX = (heightValues[rowBase + x + 1] - heightValues[rowBase + x - 1]) / (2 * spacingX);

                double dZdY;
                // Row 0 has rowBase 0, so this takes the sample in row 1 minus the sample in row
                // 0.
                if (y == 0)
                    dZdY = (heightValues[dimX + x] - heightValues[x]) / spacingY;
                else if (y == dimY - 1)
                    dZdY = (heightValues[rowBase + x] - heightValues[rowBase - dimX + x]) / spacingY;
                else
                    dZdY = (heightValues[rowBase + dimX + x] - heightValues[rowBase - dimX + x]) / (2 * spacingY);

                sumSq += dZdX * dZdX + dZdY * dZdY;
            }
        }

        return Math.Sqrt(sumSq / (dimX * dimY));
    }

    /// <summary>
    /// Relative excess of the developed surface area over the flat projected area. A flat grid
    /// gives 0, and rougher grids give larger values.
    /// </summary>
    public static double SdrDevelopedInterfacialAreaRatio(ReadOnlySpan<double> heightValues, int dimX, int dimY,
        double spacingX, double spacingY)
    {
        if (dimX < 2 || dimY < 2 || heightValues.Length != dimX * dimY || spacingX <= 0 || spacingY <= 0)
            return double.NaN;

        double developedArea = 0;
        for (int y = 0; y < dimY - 1; ++y)
        {
            int rowBase = y * dimX;
            for (int x = 0; x < dimX - 1; ++x)
            {
                double z00 = heightValues[rowBase + x];
                double z01 = heightValues[rowBase + x + 1];
                double z10 = heightValues[rowBase + dimX + x];
                double z11 = heightValues[rowBase + dimX + x + 1];

                // These four values are the slanted lengths of the cell's edges: two along x and
                // two along y. Each one comes from the planar spacing and the height step along
                // that edge.
                double triangleArea1 = Math.Sqrt(spacingX * spacingX + (z00 - z01) * (z00 - z01));
                double triangleArea2 = Math.Sqrt(spacingX * spacingX + (z10 - z11) * (z10 - z11));
                double triangleArea3 = Math.Sqrt(spacingY * spacingY + (z00 - z10) * (z00 - z10));
                double triangleArea4 = Math.Sqrt(spacingY * spacingY + (z01 - z11) * (z01 - z11));

                // The cell area is approximated as (mean x-edge length) × (mean y-edge length).
                // For a flat cell this is exactly spacingX * spacingY.
                developedArea += 0.25 * (triangleArea1 + triangleArea2) * (triangleArea3 + triangleArea4);
            }
        }

        double planarArea = (dimX - 1) * spacingX * (dimY - 1) * spacingY;
        return (developedArea - planarArea) / planarArea;
    }

    #endregion
}
