/*
 * Turns interleaved 8-bit pixels into one BT.601 luminance value per pixel, or into per-channel
 * means, and then summarises a luminance span as a LustreResult. Analyze reads the luminance span
 * in three passes: the first finds sum, min and max, the second finds the centered moments around
 * the finished mean, and the third classifies samples against thresholds and fills the histogram.
 * A sorted copy of the span supplies the percentiles through PercentileSorted. An empty span skips
 * all passes and gets a NaN result from EmptyResult, which still carries the threshold list and
 * bin layout.
 */
namespace Jalsavo.SolneLia.Business.Lustre;

using System;
using Jalsavo.SolneLia.Business.Lustre.Models;

/// <summary>Pure image calculations behind the Lustre specular-highlight analysis.</summary>
/// <remarks>
/// Luminance is the BT.601 weighting of the analysed channels. The mean and the moments of the
/// luminance distribution accumulate in <see cref="double"/>.
/// </remarks>
public static class LustreCalculations
{
    /// <summary>The default highlight thresholds.</summary>
    public static readonly double[] DefaultHighlightThresholds = [150, 180, 200];

    /// <summary>The luminance at or above which a pixel counts as clipped.</summary>
    public const double SaturationLuminance = 254;

    /// <summary>
    /// BT.601 weighted luminance of an interleaved 8-bit image.
    /// <c>Y = 0.299·R + 0.587·G + 0.114·B</c>, expressed in terms of the three channel byte offsets
    /// within each pixel.
    /// </summary>
    /// <param name="pixels">The pixel data; its length must be a positive multiple of <paramref name="bytesPerPixel"/>.</param>
    /// <param name="bytesPerPixel">Bytes per pixel (3 for 24-bit formats, 4 for 32-bit formats).</param>
    /// <param name="redOffset">Byte offset of red within a pixel (0 RGB, 2 BGR).</param>
    /// <param name="greenOffset">Byte offset of green within a pixel (1 RGB, 1 BGR).</param>
    /// <param name="blueOffset">Byte offset of blue within a pixel (2 RGB, 0 BGR).</param>
    /// <param name="luminance">Destination with one value per pixel.</param>
    public static void Bt601Luminance(
        ReadOnlySpan<byte> pixels,
        int bytesPerPixel,
        int redOffset,
        int greenOffset,
        int blueOffset,
        Span<float> luminance)
    {
        // The bytesPerPixel check short-circuits before the modulo, so a zero divisor is never
        // reached. Empty pixel data passes this check and yields an empty destination.
        if (bytesPerPixel <= 0 || pixels.Length % bytesPerPixel != 0)
            throw new ArgumentException("Pixel data length must be a positive multiple of bytesPerPixel.", nameof(pixels));
        // Offsets inside the pixel, together with a length that is a whole multiple of
        // bytesPerPixel, keep every index + offset read inside the span. Offsets may coincide;
        // that is not rejected.
        if (redOffset < 0 || redOffset >= bytesPerPixel || greenOffset < 0 || greenOffset >= bytesPerPixel
            || blueOffset < 0 || blueOffset >= bytesPerPixel)
            throw new ArgumentException("Channel offsets must lie within a pixel.", nameof(bytesPerPixel));

        var pixels_count = pixels.Length / bytesPerPixel;
        if (luminance.Length != pixels_count)
            throw new ArgumentException("Destination span must hold exactly one value per pixel.", nameof(luminance));

        // pixel indexes the destination, and index is the first byte of that pixel. With 4 bytes
        // per pixel, pixel 2 starts at byte 8.
        for (int pixel = 0, index = 0; pixel < pixels_count; pixel++, index += bytesPerPixel)
        {
            // The weights sum to 1, so a grey pixel of 200,200,200 gives about 200 and pure white
            // gives about 255, which reaches SaturationLuminance.
            luminance[pixel] = 0.299f * pixels[index + redOffset]
                               + 0.587f * pixels[index + greenOffset]
                               + 0.114f * pixels[index + blueOffset];
        }
    }

    /// <summary>As <see cref="Bt601Luminance"/> for row-major RGB24.</summary>
    public static void Bt601LuminanceRgb24(ReadOnlySpan<byte> pixels, Span<float> luminance)
        => Bt601Luminance(pixels, 3, redOffset: 0, greenOffset: 1, blueOffset: 2, luminance);

    /// <summary>As <see cref="Bt601Luminance"/> for row-major BGR24.</summary>
    public static void Bt601LuminanceBgr24(ReadOnlySpan<byte> pixels, Span<float> luminance)
        => Bt601Luminance(pixels, 3, redOffset: 2, greenOffset: 1, blueOffset: 0, luminance);

    /// <summary>Mean value of each colour channel of an interleaved 8-bit image.</summary>
    /// <returns>(red, green, blue) means; NaN for an empty image.</returns>
    public static RgbChannelMeans ChannelMeans(
        ReadOnlySpan<byte> pixels,
        int bytesPerPixel,
        int redOffset,
        int greenOffset,
        int blueOffset)
    {
        // Same validation as Bt601Luminance, so both methods accept exactly the same pixel
        // layouts.
        if (bytesPerPixel <= 0 || pixels.Length % bytesPerPixel != 0)
            throw new ArgumentException("Pixel data length must be a positive multiple of bytesPerPixel.", nameof(pixels));
        if (redOffset < 0 || redOffset >= bytesPerPixel || greenOffset < 0 || greenOffset >= bytesPerPixel
            || blueOffset < 0 || blueOffset >= bytesPerPixel)
            throw new ArgumentException("Channel offsets must lie within a pixel.", nameof(bytesPerPixel));

        var pixels_count = pixels.Length / bytesPerPixel;
        // Returns NaN instead of dividing by a zero pixel count.
        if (pixels_count == 0)
            return new RgbChannelMeans(double.NaN, double.NaN, double.NaN);

        // Double sums of byte values cannot realistically overflow for any image size a span can
        // hold.
        double red_sum = 0, green_sum = 0, blue_sum = 0;
        for (int index = 0; index < pixels.Length; index += bytesPerPixel)
        {
            red_sum += pixels[index + redOffset];
            green_sum += pixels[index + greenOffset];
            blue_sum += pixels[index + blueOffset];
        }

        // Two RGB pixels (10,20,30) and (30,40,50) give means (20,30,40).
        return new RgbChannelMeans(red_sum / pixels_count, green_sum / pixels_count, blue_sum / pixels_count);
    }

    /// <summary>
    /// Histogram statistics of a luminance image without mutating that image.
    /// </summary>
    public static LustreResult Analyze(
        ReadOnlySpan<float> luminance,
        double specularSigmaFactor = 2d,
        ReadOnlySpan<double> highlightThresholds = default,
        int histogramBins = 32,
        double histogramRangeMax = 256d)
    {
        // A positive bin count and range keep binWidth finite and positive for the bin index
        // arithmetic below.
        if (histogramBins <= 0)
            throw new ArgumentOutOfRangeException(nameof(histogramBins), "At least one histogram bin is required.");
        if (histogramRangeMax <= 0d)
            throw new ArgumentOutOfRangeException(nameof(histogramRangeMax), "The histogram range must be positive.");

        // An empty or default span selects the shared default array without copying it. Caller
        // thresholds are copied, so the result does not depend on the caller's memory.
        var thresholds = highlightThresholds.IsEmpty ? DefaultHighlightThresholds : highlightThresholds.ToArray();
        // Computed before the empty check so that an empty result still reports the bin layout.
        var histoCentres = HistogramBinCentres(histogramBins, histogramRangeMax);
        var pixelsCount = luminance.Length;

        if (pixelsCount == 0)
            return EmptyResult(thresholds, histoCentres, histogramBins);

        // First pass: mean, min, max.
        double minL = double.PositiveInfinity, maxL = double.NegativeInfinity, sum = 0;
        foreach (var luminanceSample in luminance)
        {
            sum += luminanceSample;
            if (luminanceSample < minL) minL = luminanceSample;
            if (luminanceSample > maxL) maxL = luminanceSample;
        }

        var mean = sum / pixelsCount;

        // Second pass: centered moments.
        double variation2 = 0, variation3 = 0, variation4 = 0;
        // Centered moments need the final mean, which is why this is a separate pass.
        foreach (var luminanceSample in luminance)
        {
            var centered = luminanceSample - mean;
            var centered2 = centered * centered;
            variation2 += centered2;
            variation3 += centered2 * centered;
            variation4 += centered2 * centered2;
        }

        // Divides by n, not n−1, so these are population moments.
        variation2 /= pixelsCount;
        variation3 /= pixelsCount;
        variation4 /= pixelsCount;

        var std = Math.Sqrt(variation2);
        // A constant image has zero variance, so skewness and kurtosis fall back to 0 instead of
        // dividing by zero. The −3 makes a normal distribution score 0.
        var skewness = variation2 > 0 ? variation3 / (variation2 * std) : 0;
        var kurtosis = variation2 > 0 ? variation4 / (variation2 * variation2) - 3d : 0;
        var cv = mean > 0 ? std / mean : 0;
        // With min 50 and max 150, contrast is 100/200 = 0.5. An all-zero image gives 0.
        var michelsonContrast = maxL + minL > 0 ? (maxL - minL) / (maxL + minL) : 0;

        // With mean 100, std 20 and the default factor 2, samples above 140 count as specular.
        var specularThreshold = mean + specularSigmaFactor * std;
        double specularSum = 0, diffuseSum = 0;
        long specularCount = 0, diffuseCount = 0, saturatedCount = 0;
        var highlightCounts = new long[thresholds.Length];
        var histogram = new long[histogramBins];
        long histogramTotal = 0;
        var binWidth = histogramRangeMax / histogramBins;

        // Each test below is independent, so one sample can add to several counters.
        foreach (var luminanceSample in luminance)
        {
            if (luminanceSample > specularThreshold)
            {
                specularSum += luminanceSample;
                specularCount++;
            }

            if (luminanceSample <= mean)
            {
                diffuseSum += luminanceSample;
                diffuseCount++;
            }

            if (luminanceSample >= SaturationLuminance)
                saturatedCount++;

            // The comparison is strict: a sample equal to a threshold is not counted for it.
            for (int th = 0; th < thresholds.Length; th++)
            {
                if (luminanceSample > thresholds[th])
                    highlightCounts[th]++;
            }

            // Samples outside 0..histogramRangeMax are left out of both the histogram and
            // histogramTotal, but are still counted in every other statistic.
            if (luminanceSample >= 0 && luminanceSample <= histogramRangeMax)
            {
                // With 32 bins over 256, binWidth is 8, so sample 100 falls in bin 12. A sample of
                // exactly 256 computes bin 32 and is clamped to the last bin, 31.
                var bin = (int)(luminanceSample / binWidth);
                if (bin >= histogramBins) bin = histogramBins - 1;
                histogram[bin]++;
                histogramTotal++;
            }
        }

        // With no specular samples the mean is 0. If no sample is at or below the mean, the
        // divisor falls back to 1, so the ratio equals the specular mean.
        var specularMean = specularCount > 0 ? specularSum / specularCount : 0;
        var diffuseMean = diffuseCount > 0 ? diffuseSum / diffuseCount : 1d;
        var sdRatio = diffuseMean > 0 ? specularMean / diffuseMean : 0;

        // Sorts a copy, so the caller's luminance span is never reordered.
        var sorted = luminance.ToArray();
        Array.Sort(sorted);
        var p50 = PercentileSorted(sorted, 50);
        var p95 = PercentileSorted(sorted, 95);
        // With p50 = 100 and p95 = 150, the gloss index is 50. A zero median gives 0.
        var glossIndex = p50 > 0 ? (p95 - p50) / p50 * 100d : 0;

        var thresholdResults = new HighlightThresholdResult[thresholds.Length];
        for (int th = 0; th < thresholds.Length; th++)
            thresholdResults[th] = new HighlightThresholdResult(thresholds[th], highlightCounts[th] * 100d / pixelsCount);

        var percentages = new double[histogramBins];
        // When no sample is in range, every percentage stays 0 rather than becoming NaN from
        // dividing by zero.
        if (histogramTotal > 0)
        {
            for (int binIndex = 0; binIndex < histogramBins; binIndex++)
                percentages[binIndex] = histogram[binIndex] * 100d / histogramTotal;
        }

        return new LustreResult
        {
            PixelCount = pixelsCount,
            MeanLuminance = mean,
            StdLuminance = std,
            MinLuminance = minL,
            MaxLuminance = maxL,
            P50Luminance = p50,
            P95Luminance = p95,
            Cv = cv,
            Skewness = skewness,
            Kurtosis = kurtosis,
            MichelsonContrast = michelsonContrast,
            SpecularLuminanceThreshold = specularThreshold,
            SpecularMeanLuminance = specularMean,
            DiffuseMeanLuminance = diffuseMean,
            SdRatio = sdRatio,
            SpecularPixelPercent = specularCount * 100d / pixelsCount,
            GlossIndex = glossIndex,
            HighlightThresholds = thresholdResults,
            SaturatedPixelPercent = saturatedCount * 100d / pixelsCount,
            HistogramBinCentres = histoCentres,
            HistogramPercentages = percentages
        };
    }

    /// <summary>Linear-interpolation percentile of an ascending-sorted range.</summary>
    /// <param name="sortedValues">Ascending; NaN is returned when empty.</param>
    /// <param name="percentile">0-100.</param>
    public static double PercentileSorted(ReadOnlySpan<float> sortedValues, double percentile)
    {
        if (percentile is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(percentile), "Percentile must be within 0..100.");

        var length = sortedValues.Length;
        if (length == 0)
            return double.NaN;

        // For 5 values at the 95th percentile, the index is 4 × 0.95 = 3.8, giving values[3] + 0.8
        // × (values[4] − values[3]).
        var fractionalIndex = (length - 1) * percentile / 100.0;
        var lowIndex = (int)Math.Floor(fractionalIndex);
        var fraction = fractionalIndex - lowIndex;

        // The 100th percentile, or a single value, gives lowIndex = length − 1; returning early
        // avoids reading values[lowIndex + 1] past the end.
        if (lowIndex >= length - 1)
            return sortedValues[length - 1];

        return sortedValues[lowIndex] + fraction * (sortedValues[lowIndex + 1] - sortedValues[lowIndex]);
    }

    private static double[] HistogramBinCentres(int bins, double rangeMax)
    {
        var centres = new double[bins];
        var width = rangeMax / bins;
        for (int binIndex = 0; binIndex < bins; binIndex++)
            centres[binIndex] = (binIndex + 0.5) * width;
        return centres;
    }

    /// <summary>
    /// Keeps the thresholds and bin centres but marks every statistic NaN. The histogram
    /// percentages are a zero-filled array of the requested length.
    /// </summary>
    private static LustreResult EmptyResult(double[] thresholds, double[] binCentres, int histogramBins)
    {
        var thresholdResults = new HighlightThresholdResult[thresholds.Length];
        for (int th = 0; th < thresholds.Length; th++)
            thresholdResults[th] = new HighlightThresholdResult(thresholds[th], double.NaN);

        return new LustreResult
        {
            PixelCount = 0,
            MeanLuminance = double.NaN,
            StdLuminance = double.NaN,
            MinLuminance = double.NaN,
            MaxLuminance = double.NaN,
            P50Luminance = double.NaN,
            P95Luminance = double.NaN,
            Cv = double.NaN,
            Skewness = double.NaN,
            Kurtosis = double.NaN,
            MichelsonContrast = double.NaN,
            SpecularLuminanceThreshold = double.NaN,
            SpecularMeanLuminance = double.NaN,
            DiffuseMeanLuminance = double.NaN,
            SdRatio = double.NaN,
            SpecularPixelPercent = double.NaN,
            GlossIndex = double.NaN,
            HighlightThresholds = thresholdResults,
            SaturatedPixelPercent = double.NaN,
            HistogramBinCentres = binCentres,
            HistogramPercentages = new double[histogramBins]
        };
    }
}
