/*
 * Reduces a spectral cube to measurement tuples: one for the whole image, and, when the image is
 * at least four pixels each way, one for each of sixteen grid cells. Build lays out the regions,
 * and Summarise reads the cube once, line by line. In that pass it sums the per-band statistics
 * for every region, fills an RGB raster and bins values into a preview. BuildTuple then turns each
 * region's mean and deviation into components. Regions are numbered in the order Summarise indexes
 * its cells, so the two must stay in step.
 */
namespace Jalsavo.AppearanceElements.Porters.Devices.Envi;

using Cxf.Base.Colorimetry;
using DataVault.Entities.Business.Measurements;
using DataVault.Entities.Business.Meta;
using DataVault.Entities.Business.Tuples;

/// <summary>
/// Builds the result for a spectral image. The measurement is the whole cube (one
/// pixel is a single spectrum, so mean reflectance is a faithful average - never
/// false colour) with the colour image and a searchable band-index preview cube
/// attached, plus one child tuple per 4 x 4 region that is reduced to its mean
/// spectrum and colour, since one pixel is noise and a whole image flattens features.
/// </summary>
public static class SpectralImageTuples
{
    /// <summary>
    /// Cells per side of the region grid; the loops in Build and the cell index in Summarise both
    /// depend on it.
    /// </summary>
    public const int GridSize = 4;

    /// <summary>
    /// Illuminant and observer for the Lab values; the per-pixel image in Build uses the 2°
    /// observer instead of this one.
    /// </summary>
    private const StandardIlluminant Illuminant = StandardIlluminant.D65;
    private const StandardObserver Observer = StandardObserver.Deg10;

    /// <returns>One tuple per region: the whole cube first, then the 4 x 4 regions.</returns>
    public static IReadOnlyList<MeasurementComponentMetaTuple> Build(ISpectralCube cube, SpectralImageInfo info, string sourceId)
    {
        // Both colour objects are null when the wavelengths do not pass CoversVisible. The image
        // then falls back to false colour and no Lab values are produced.
        SpectralColour? colour = SpectralColour.CoversVisible(cube.Wavelengths) ? new SpectralColour(cube.Wavelengths, Illuminant, StandardObserver.Deg2) : null;
        SpectralColour? measureColour = colour is null ? null : new SpectralColour(cube.Wavelengths, Illuminant, Observer);

        bool turn = info.TurnClockwise;
        // A clockwise turn swaps the axes, so image columns come from cube lines and image rows
        // from samples.
        int imageColumns = turn ? cube.Lines : cube.Samples;
        int imageRows = turn ? cube.Samples : cube.Lines;

        // Region 0 is the whole image; regions 1..16 are the 4 x 4 overlay, numbered
        // row by row in the user's picture (header order when not turned).
        List<Region> regions = [new Region(sourceId, "whole image", 0, 0, imageColumns, imageRows)];
        // Integer division leaves a remainder, which the last row and column absorb. For example,
        // 1030 columns give cells 257 wide, and the last one is 1030 - 771 = 259 wide.
        int cellWidth = imageColumns / GridSize;
        int cellHeight = imageRows / GridSize;
        // With fewer than four columns or rows a cell would be zero wide, so only the whole-image
        // region is produced.
        bool grid = cellWidth > 0 && cellHeight > 0;
        if (grid)
        {
            for (int row = 0; row < GridSize; row++)
            {
                for (int column = 0; column < GridSize; column++)
                {
                    int x0 = column * cellWidth;
                    int y0 = row * cellHeight;
                    // Regions are appended row by row, so region index 1 + row * 4 + column
                    // matches the cell index computed in Summarise.
                    regions.Add(new Region($"{sourceId}:r{row + 1}c{column + 1}", $"row {row + 1}, column {column + 1}", x0, y0, column == GridSize - 1 ? imageColumns - x0 : cellWidth, row == GridSize - 1 ? imageRows - y0 : cellHeight));
                }
            }
        }

        // Zero cell sizes tell Summarise to skip per-cell accumulation; regionCount is 1 or 17.
        Summary summary = Summarise(cube, turn, grid ? cellWidth : 0, grid ? cellHeight : 0, regions.Count, colour, measureColour);

        // Only the whole-image tuple (index 0) gets the preview cube; every tuple gets the shared
        // RGB image, cropped to its region.
        return regions.Select((region, index) => BuildTuple(cube, info, region, summary.Means[index], summary.Deviations[index], summary.Image, index == 0 ? summary.Preview : null, measureColour)).ToList();
    }

    private static Summary Summarise(ISpectralCube cube, bool turn, int cellWidth, int cellHeight, int regionCount, SpectralColour? colour, SpectralColour? measureColour)
    {
        int samples = cube.Samples;
        int bands = cube.Bands;
        int imageColumns = turn ? cube.Lines : samples;
        int imageRows = turn ? samples : cube.Lines;

        // Per region and band: the sum, the count of finite values and the sum of squares. Counts
        // are kept per band because non-finite values are skipped band by band.
        double[][] sum = Enumerable.Range(0, regionCount).Select(_ => new double[bands]).ToArray();
        long[][] counts = Enumerable.Range(0, regionCount).Select(_ => new long[bands]).ToArray();
        double[][] square = Enumerable.Range(0, regionCount).Select(_ => new double[bands]).ToArray();

        // A cube of full size is too large to build in one piece, so the preview is
        // made from bin x bin areas anyway (its job is to be small and easy to
        // search). Bins are chosen so the preview is at most 256 pixels across and
        // holds about four million values at most; small images get binning 1 - one
        // value per pixel.
        int binning = Math.Max(1, Math.Max((Math.Max(imageColumns, imageRows) + 255) / 256, (int)Math.Ceiling(Math.Sqrt((double)imageColumns * imageRows * bands / 4_000_000.0))));
        // Ceiling division covers the partial bin at the edge. For example, 1000 x 800 pixels with
        // 200 bands give binning max(4, ceil(sqrt(40)) = 7) = 7. That makes a 143 x 115 preview
        // holding 3,289,000 values.
        int previewWidth = (imageColumns + binning - 1) / binning;
        int previewHeight = (imageRows + binning - 1) / binning;
        float[] previewSum = new float[previewWidth * previewHeight * bands];
        int[] previewCount = new int[previewWidth * previewHeight * bands];
        // Row-major RGB in the image's own orientation, three bytes per pixel.
        byte[] pixels = new byte[imageColumns * imageRows * 3];

        // The false colour image takes the bands at three quarters, half and a quarter
        // of the band range, whatever the cube's name says (a hypercube may be
        // labelled red/green/blue yet span 400-720 nm).
        int[] stretchBands = [bands * 3 / 4, bands / 2, bands / 4];
        // In false colour every pixel is stored as it comes and stretched from the
        // whole image at the end; in true colour the composite is known the moment
        // the line has been read, so it is stored directly.
        float[]? falseColour = colour is null ? new float[imageColumns * imageRows * 3] : null;
        // One line holds every band: band b's samples start at b * samples.
        float[] line = new float[bands * samples];
        var weights = colour?.Weights();

        for (int lineIndex = 0; lineIndex < cube.Lines; lineIndex++)
        {
            cube.ReadLine(lineIndex, line);
            for (int sample = 0; sample < samples; sample++)
            {
                int column = turn ? cube.Lines - 1 - lineIndex : sample;
                int row = turn ? sample : lineIndex;
                // The Min clamp sends remainder pixels beyond 4 * cellHeight or 4 * cellWidth into
                // the last cell. For example, row 1029 with cellHeight 257 gives 1029 / 257 = 4,
                // clamped to 3. A value of -1 means there is no grid.
                int cell = cellWidth > 0 ? 1 + Math.Min(row / cellHeight, GridSize - 1) * GridSize + Math.Min(column / cellWidth, GridSize - 1) : -1;

                double[] wholeSum = sum[0];
                long[] wholeCount = counts[0];
                double[] wholeSquare = square[0];
                double[]? cellSum = cell > 0 ? sum[cell] : null;
                long[]? cellCount = cell > 0 ? counts[cell] : null;
                double[]? cellSquare = cell > 0 ? square[cell] : null;
                // Start of this pixel's bin in the preview, which has bands values per bin.
                int previewOffset = ((row / binning) * previewWidth + (column / binning)) * bands;

                for (int band = 0; band < bands; band++)
                {
                    float value = line[band * samples + sample];   // each band's samples are contiguous within the line
                    // NaN and infinite values are left out of every sum and count, so means and
                    // deviations are taken over finite samples only.
                    if (!float.IsFinite(value)) continue;
                    wholeSum[band] += value;
                    wholeCount[band]++;
                    wholeSquare[band] += (double)value * value;
                    previewSum[previewOffset + band] += value;
                    previewCount[previewOffset + band]++;
                    if (cellSum is not null)
                    {
                        cellSum[band] += value;
                        cellCount![band]++;
                        cellSquare![band] += (double)value * value;
                    }
                }

                // Same pixel numbering as RgbImage and the falseColour buffer.
                int offset = (row * imageColumns + column) * 3;
                if (weights.HasValue)
                {
                    (double[] xb, double[] yb, double[] zb, int[] bandIndices) = weights.Value;
                    double x = 0;
                    double y = 0;
                    double z = 0;
                    for (int nb = 0; nb < bandIndices.Length; nb++)
                    {
                        // Only the bands listed by the weights contribute; a non-finite band
                        // simply adds nothing to X, Y or Z.
                        float reflectance = line[bandIndices[nb] * samples + sample];
                        if (!float.IsFinite(reflectance)) continue;
                        x += reflectance * xb[bandIndices[nb]];
                        y += reflectance * yb[bandIndices[nb]];
                        z += reflectance * zb[bandIndices[nb]];
                    }
                    (byte red, byte green, byte blue) = SpectralColour.ToSrgb((x, y, z));
                    pixels[offset] = red; pixels[offset + 1] = green; pixels[offset + 2] = blue;
                }
                else
                {
                    // Raw band values for the red, green and blue channels; they become bytes only
                    // after the whole image is known.
                    for (int channel = 0; channel < 3; channel++)
                        falseColour![offset + channel] = line[stretchBands[channel] * samples + sample];
                }
            }
        }

        // The stretch needs percentiles over all pixels, so it can only run after the loop.
        if (falseColour is not null) StretchFalseColour(falseColour, pixels);

        // A band with no finite values in a region gets a NaN mean, which BuildTuple later drops
        // from the spectrum.
        double[][] means = sum.Select((regionSum, r) => regionSum.Select((value, b) => counts[r][b] > 0 ? value / counts[r][b] : double.NaN).ToArray()).ToArray();
        // Unbiased sample standard deviation (n - 1): var = (sumSq - n*mean^2)/(n-1).
        // NaN when the band had fewer than two samples.
        double[][] deviations = square.Select((regionSquare, r) => regionSquare.Select((value, b) =>
        {
            long n = counts[r][b];
            if (n <= 1) return double.NaN;
            double mean = means[r][b];
            // For example, values 1, 2 and 3 give a sum of squares of 14, n * mean² of 12, and
            // variance 2 / 2 = 1. The Max(0) guards against small negative results from rounding.
            double variance = (value - n * mean * mean) / (n - 1);
            return Math.Sqrt(Math.Max(0, variance));
        }).ToArray()).ToArray();

        return new Summary(means, deviations, new RgbImage(imageColumns, imageRows, pixels), Preview(imageColumns, imageRows, binning, previewWidth, previewHeight, bands, cube.Wavelengths, previewSum, previewCount, pixels, measureColour));
    }

    private static SpectralPreviewCube Preview(int width, int height, int binning, int previewWidth, int previewHeight, int bands, double[] wavelengths, float[] sums, int[] counts, byte[] pixels, SpectralColour? colour)
    {
        int pixelCount = previewWidth * previewHeight;
        float[] reflectance = new float[pixelCount * bands];
        // Each bin-and-band average is over its finite values only; a bin with none for a band is
        // NaN.
        for (int i = 0; i < reflectance.Length; i++)
            reflectance[i] = counts[i] > 0 ? sums[i] / counts[i] : float.NaN;

        long[] rgbSums = new long[pixelCount * 3];
        int[] rgbCounts = new int[pixelCount];
        // RGB is averaged from the full-resolution pixels rather than recomputed from the binned
        // spectrum. The integer division below truncates the average.
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                int cell = (row / binning) * previewWidth + (column / binning);
                int offset = (row * width + column) * 3;
                rgbSums[cell * 3] += pixels[offset];
                rgbSums[cell * 3 + 1] += pixels[offset + 1];
                rgbSums[cell * 3 + 2] += pixels[offset + 2];
                rgbCounts[cell]++;
            }
        }

        byte[] rgb = new byte[pixelCount * 3];
        float[] lab = new float[pixelCount * 3];
        double[] spectrum = new double[bands];
        for (int i = 0; i < pixelCount; i++)
        {
            for (int channel = 0; channel < 3; channel++)
                rgb[i * 3 + channel] = rgbCounts[i] > 0 ? (byte)(rgbSums[i * 3 + channel] / rgbCounts[i]) : (byte)0;

            // Without colour conditions there is no Lab value; the reader shows that as empty.
            if (colour is null)
                lab[i * 3] = lab[i * 3 + 1] = lab[i * 3 + 2] = float.NaN;
            else
            {
                for (int band = 0; band < bands; band++)
                    spectrum[band] = reflectance[i * bands + band];
                // Lab comes from the bin's mean spectrum with the measurement observer, not from
                // the averaged RGB.
                CieLab measured = colour.Lab(spectrum);
                lab[i * 3] = (float)measured.L;
                lab[i * 3 + 1] = (float)measured.A;
                lab[i * 3 + 2] = (float)measured.B;
            }
        }

        return new SpectralPreviewCube
        {
            Width = previewWidth,
            Height = previewHeight,
            Binning = binning,
            Wavelengths = wavelengths.Length == bands ? wavelengths : Enumerable.Range(1, bands).Select(band => (double)band).ToArray(),
            Reflectance = reflectance,
            Lab = lab,
            Rgb = rgb
        };
    }

    /// <summary>
    /// Values and pixels share the interleaved layout, so index i maps to the same pixel and
    /// channel in both.
    /// </summary>
    private static void StretchFalseColour(float[] values, byte[] pixels)
    {
        // Per channel: 1% - 99% of the finite band instances, clamped.
        for (int channel = 0; channel < 3; channel++)
        {
            float[] finite = Enumerable.Range(0, values.Length / 3).Select(i => values[i * 3 + channel]).Where(float.IsFinite).OrderBy(value => value).ToArray();
            // Percentiles are taken by index into the sorted finite values. For example, with 1000
            // values low is element 10 and high is element 990.
            float low = finite.Length > 0 ? finite[(int)(finite.Length * 0.01)] : 0f;
            float high = finite.Length > 0 ? finite[(int)(finite.Length * 0.99)] : 1f;
            // A flat or empty channel uses a range of 1, which avoids dividing by zero.
            float range = high > low ? high - low : 1f;
            for (int i = channel; i < values.Length; i += 3)
                pixels[i] = float.IsFinite(values[i]) ? (byte)Math.Clamp((values[i] - low) / range * 255f, 0f, 255f) : (byte)0;
        }
    }

    private static MeasurementComponentMetaTuple BuildTuple(ISpectralCube cube, SpectralImageInfo info, Region area, double[] mean, double[] deviation, RgbImage rgb, SpectralPreviewCube? preview, SpectralColour? colour)
    {
        List<MeasurementComponent> components = [];
        DateTimeOffset? timestamp = info.Timestamp;

        void Attribute(string metricId, object? value)
        {
            // Null values and empty strings add no component, so missing header fields simply
            // leave their metric out.
            if (value is null or "") return;
            components.Add(new MeasurementComponent
            {
                Type = MeasurementTypes.Single,
                SourceIdentifier = metricId,
                Name = metricId,
                SourceTimestamp = timestamp,
                Data = new SingleMeasurementData { Value = value }
            });
        }

        // Bands without a finite mean are left out of the spectrum.
        double[] wavelengths = cube.Wavelengths.Length == cube.Bands ? cube.Wavelengths : Enumerable.Range(1, cube.Bands).Select(band => (double)band).ToArray();
        // The spectrum, wavelength and deviation lists are all filtered by this one band list, so
        // they stay the same length and aligned.
        List<int> bands = Enumerable.Range(0, cube.Bands).Where(band => double.IsFinite(mean[band])).ToList();
        // Means are multiplied by 100 and rounded to 4 decimals.
        Attribute("SPECTRUM", bands.Select(band => Math.Round(mean[band] * 100, 4)).ToList());
        Attribute("SPECTRUM_WAVELENGTHS", bands.Select(band => wavelengths[band]).ToList());
        // A band with a finite mean but fewer than two samples has a NaN deviation and is written
        // as 0.
        Attribute("HSI_SPECTRUM_STD", bands.Select(band => double.IsFinite(deviation[band]) ? Math.Round(deviation[band] * 100, 4) : 0.0).ToList());
        if (colour is not null)
        {
            CieLab lab = colour.Lab(mean);
            Attribute("LAB_L", Math.Round(lab.L, 3));
            Attribute("LAB_A", Math.Round(lab.A, 3));
            Attribute("LAB_B", Math.Round(lab.B, 3));
            Attribute("HSI_COLOUR_CONDITIONS", "D65/10°, 400–780 nm");
        }
        Attribute("DT0001", timestamp?.LocalDateTime);
        Attribute("Str0001", info.Serial);
        Attribute("HSI_SENSOR", info.Sensor);
        Attribute("HSI_FIRMWARE", info.Firmware);
        Attribute("HSI_MODE", info.RecordingMode);
        Attribute("HSI_INTEGRATION_TIME", info.IntegrationTime);
        Attribute("HSI_REGION", area.Label);
        Attribute("HSI_REGION_X", area.X0);
        Attribute("HSI_REGION_Y", area.Y0);
        Attribute("HSI_REGION_WIDTH", area.Width);
        Attribute("HSI_REGION_HEIGHT", area.Height);
        Attribute("HSI_SAMPLES", cube.Samples);
        Attribute("HSI_LINES", cube.Lines);
        Attribute("HSI_BANDS", cube.Bands);
        // The wavelength array here is the fallback when needed, so it is empty only when the cube
        // has zero bands.
        Attribute("HSI_WAVELENGTH_MIN", wavelengths.Length == 0 ? null : wavelengths.Min());
        Attribute("HSI_WAVELENGTH_MAX", wavelengths.Length == 0 ? null : wavelengths.Max());
        Attribute("HSI_REFLECTANCE_SOURCE", info.ReflectanceSource);

        components.Add(new MeasurementComponent
        {
            Type = MeasurementTypes.Image,
            SourceIdentifier = "HSI_IMAGE",
            Name = "colour image",
            SourceTimestamp = timestamp,
            Data = new FileBinaryData
            {
                FileIdentifier = null,
                Filename = $"{info.Name}_{(area.Label == "whole image" ? "image" : $"x{area.X0}_y{area.Y0}")}.png",
                BinaryData = rgb.Crop(area.X0, area.Y0, area.Width, area.Height),
                MimeType = "image/png"
            }
        });

        // Only the whole-image tuple passes a preview, so the cube is written once per image.
        if (preview is not null)
        {
            components.Add(new MeasurementComponent
            {
                Type = MeasurementTypes.Image,
                SourceIdentifier = "HSI_PREVIEW_CUBE",
                Name = "spectral preview cube",
                SourceTimestamp = timestamp,
                Data = new FileBinaryData
                {
                    FileIdentifier = null,
                    Filename = $"{info.Name}.omxhsi",
                    BinaryData = preview.Write(),
                    MimeType = "application/x-zalralix-spectral-preview"
                }
            });
        }

        return new MeasurementComponentMetaTuple
        {
            Meta = new MeasurementMeta
            {
                SourceIdentifier = area.Id,
                SourceTimestamp = timestamp,
                Name = area.Label == "whole image" ? info.Name : $"{info.Name} ({area.Label})",
                GroupIdentifier = info.Name,
                GroupLabel = info.Name,
                ModuleName = info.Sensor,
                ModuleIdentifier = info.Serial,
                Comments = info.Comment
            },
            Component = new MeasurementComponent
            {
                Type = MeasurementTypes.Complex,
                SourceIdentifier = area.Id,
                SourceTimestamp = timestamp,
                Name = area.Label == "whole image" ? info.Name : $"{info.Name} ({area.Label})",
                Components = components
            }
        };
    }

    /// <summary>Rectangle of the (possibly turned) image a result is the mean of.</summary>
    private sealed record Region(string Id, string Label, int X0, int Y0, int Width, int Height);

    /// <summary>
    /// Means and Deviations are indexed by region, in the same order as the region list in Build.
    /// </summary>
    private sealed record Summary(double[][] Means, double[][] Deviations, RgbImage Image, SpectralPreviewCube? Preview);

    /// <summary>Band-interleaved-by-pixel RGB, sharing the image's pixel numbering.</summary>
    private sealed class RgbImage(int width, int height, byte[] pixels)
    {
        public byte[] Crop(int x0, int y0, int cropWidth, int cropHeight)
        {
            // The whole-image case encodes the buffer directly, with no copy.
            if (x0 == 0 && y0 == 0 && cropWidth == width && cropHeight == height)
                return PngEncoder.EncodeRgb(width, height, pixels);
            byte[] crop = new byte[cropWidth * cropHeight * 3];
            for (int row = 0; row < cropHeight; row++)
                Array.Copy(pixels, ((y0 + row) * width + x0) * 3, crop, row * cropWidth * 3, cropWidth * 3);
            return PngEncoder.EncodeRgb(cropWidth, cropHeight, crop);
        }
    }
}
