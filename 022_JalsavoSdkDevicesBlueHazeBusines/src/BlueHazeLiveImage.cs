/*
 * Turns a frame into a viewable image plus readout figures, and produces a matching overlay
 * sidecar. Render counts a histogram of the pixel values, picks stretch bounds from it, and fills
 * a full-size BGRA bitmap row by row in parallel. It then chooses an analysis square, measures it,
 * and optionally downscales before encoding. Overlay scales that square with the same Scaled rule,
 * so its coordinates line up with the encoded image. Settings clamps caller options to valid
 * values before either step uses them.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using BlueHaze.Core;
using SkiaSharp;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business;

/// <summary>
/// Converts one raw spatial frame into a display image and JSON overlay description.
/// </summary>
public static class BlueHazeLiveImage
{
    public const string Png = "image/png";
    public const string Jpeg = "image/jpeg";
    public const string OverlayGroup = "Analysis area";

    private static readonly JsonSerializerOptions OverlayJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public sealed record Settings(double ScaleFactor, string MimeType, double Quality)
    {
        public static readonly Settings Default = new(1, Png, 0.85);

        /// <summary>
        /// Out-of-range or null scale and quality fall back to the defaults, and any type other
        /// than a case-insensitive JPEG match becomes PNG, so From(1.5, "IMAGE/JPEG", null) yields
        /// (1, Jpeg, 0.85).
        /// </summary>
        public static Settings From(double? scaleFactor, string mimeType, double? quality) => new(
            scaleFactor is > 0 and <= 1 ? scaleFactor.Value : Default.ScaleFactor,
            string.Equals(mimeType, Jpeg, StringComparison.OrdinalIgnoreCase) ? Jpeg : Png,
            quality is > 0 and <= 1 ? quality.Value : Default.Quality);

        /// <summary>
        /// Null or empty arguments keep the current values, and the merged result goes back through
        /// From, so it is validated again.
        /// </summary>
        public Settings With(double? scaleFactor, string mimeType, double? quality) =>
            From(scaleFactor ?? ScaleFactor, string.IsNullOrEmpty(mimeType) ? MimeType : mimeType, quality ?? Quality);
    }

    /// <summary>
    /// A factor of exactly 1 returns the size unchanged; otherwise the result is rounded with a
    /// floor of 1, e.g. 640 at 0.33 gives 211 and 1 at 0.1 gives 1.
    /// </summary>
    public static int Scaled(int size, double scaleFactor) => scaleFactor == 1 ? size : Math.Max(1, (int)Math.Round(size * scaleFactor));

    public sealed record Rendered(byte[] Data, string MimeType, Roi Roi, BlueHazeLiveReadout Readout);

    /// <summary>
    /// Produces an auto-stretched PNG or JPEG in one output-size pass.
    /// </summary>
    /// <param name="autoStretch">When false the image is the plain 16-bit to 8-bit conversion.</param>
    public static Rendered Render(Frame frame, Settings settings, bool autoStretch = true)
    {
        // The histogram has one bin per value from 0 to MaxValue, with larger pixels clamped into
        // the top bin; the top two values count as saturated.
        var full = frame.MaxValue;
        var saturatedLevel = full - 1;
        var histogram = new int[full + 1];
        var measuredMax = 0;
        var saturated = 0;
        foreach (var value in frame.Pixels)
        {
            var clamped = Math.Min((int)value, full);
            histogram[clamped]++;
            measuredMax = Math.Max(measuredMax, clamped);
            if (clamped >= saturatedLevel) saturated++;
        }

        // Stretch between the 0.5% and 99.5% points of the histogram.
        var total = (long)frame.Pixels.Length;
        // The cumulative count sets low at the first value reaching 0.5% of pixels and high at the
        // first reaching 99.5%; for 1000 pixels that is counts 5 and 995. With autoStretch off the
        // loop never runs, leaving 0 to full.
        long running = 0;
        var low = 0;
        var high = full;
        var lowFound = !autoStretch;
        for (var value = 0; autoStretch && value <= full; value++)
        {
            running += histogram[value];
            if (!lowFound && running >= 0.005 * total) { low = value; lowFound = true; }
            if (running >= 0.995 * total) { high = value; break; }
        }
        // This keeps the divisor positive: a frame that is all 300 gives low = high = 300, so high
        // becomes 301.
        if (high <= low) high = low + 1;

        var lookup = new byte[full + 1];
        for (var value = 0; value <= full; value++)
        {
            // For example, with low 100 and high 1100, the value 600 maps to 127.5 and is
            // truncated to 127; values outside the range clamp to 0 or 255.
            lookup[value] = (byte)Math.Clamp((value - low) * 255d / (high - low), 0, 255);
        }

        var width = frame.Width;
        var height = frame.Height;
        var pixels = frame.Pixels;

        using var source = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        var target = source.GetPixels();
        var rowBytes = source.RowBytes;

        // Saturated pixels are painted red; all others are grey through the stretch lookup.
        System.Threading.Tasks.Parallel.For(0, height, () => new byte[width * 4], (y, _, row) =>
        {
            var sourceRow = y * width;
            for (var x = 0; x < width; x++)
            {
                var value = Math.Min((int)pixels[sourceRow + x], full);
                var offset = x * 4;
                if (value >= saturatedLevel)
                {
                    // The bytes are in BGRA order, so offset + 2 is red.
                    row[offset] = 0;
                    row[offset + 1] = 0;
                    row[offset + 2] = 255;
                }
                else
                {
                    var b = lookup[value];
                    row[offset] = b;
                    row[offset + 1] = b;
                    row[offset + 2] = b;
                }
                row[offset + 3] = 255;
            }
            Marshal.Copy(row, 0, target + y * rowBytes, width * 4);
            return row;
        }, _ => { });

        // When FindPatch returns nothing, a centred square with side min(width, height) / 4 is
        // used, and the readout records which case applied.
        var patch = Roi.FindPatch(frame, 0.7);
        var roi = patch ?? Roi.Centred(width, height, Math.Min(width, height) / 4);
        var readout = Readout(frame, roi, patch != null, measuredMax, saturated);

        var encodeJpeg = settings.MimeType == Jpeg;
        // Resizing is skipped at a factor of exactly 1 and the full-size bitmap is encoded
        // directly.
        using var resized = settings.ScaleFactor == 1 ? null : source.Resize(new SKImageInfo(
            Scaled(width, settings.ScaleFactor), Scaled(height, settings.ScaleFactor),
            SKColorType.Bgra8888, SKAlphaType.Opaque),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        using var image = (resized ?? source).Encode(encodeJpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png,
            Math.Clamp((int)Math.Round(settings.Quality * 100), 1, 100));
        return new Rendered(image.ToArray(), encodeJpeg ? Jpeg : Png, roi, readout);
    }

    /// <summary>
    /// The median is the sorted value at Length / 2, the upper middle for even counts. Gradient
    /// sums absolute differences to the right and lower neighbours, skipping them at frame edges.
    /// Stability is that sum per pixel as a percentage of the mean, e.g. 20 per pixel over a mean
    /// of 1000 gives 2, and it is 0 for a zero mean.
    /// </summary>
    private static BlueHazeLiveReadout Readout(Frame frame, Roi roi, bool patchFound,
        int max, int saturated)
    {
        var values = new ushort[roi.Size * roi.Size];
        var i = 0;
        double sum = 0;
        double gradient = 0;
        for (var y = roi.Y; y < roi.Y + roi.Size; y++)
        {
            for (var x = roi.X; x < roi.X + roi.Size; x++)
            {
                var value = frame[x, y];
                values[i++] = value;
                sum += value;
                if (x + 1 < frame.Width && y + 1 < frame.Height)
                {
                    gradient += Math.Abs(value - frame[x + 1, y]) + Math.Abs(value - frame[x, y + 1]);
                }
            }
        }
        Array.Sort(values);
        var mean = sum / values.Length;
        var stability = mean > 0 ? 100 * gradient / values.Length / mean : 0;
        return new BlueHazeLiveReadout(DateTimeOffset.UtcNow, frame.ExposureMs, frame.Gain,
            values[values.Length / 2], max, frame.MaxValue, (double)saturated / frame.Pixels.Length,
            stability, [roi.X, roi.Y, roi.Size], patchFound);
    }

    /// <summary>Returns a JSON sidecar describing the analysis area at the output scale.</summary>
    public static byte[] Overlay(string sourceKey, int frameWidth, int frameHeight, Roi? roi, double scaleFactor)
    {
        IReadOnlyList<OverlayShape> shapes;
        // The ROI is square, so Size gives both width and height, and a missing ROI produces an
        // empty shape list.
        if (roi is { } area)
        {
            shapes = [new OverlayShape("rect", Scaled(area.X, scaleFactor), Scaled(area.Y, scaleFactor),
                Scaled(area.Size, scaleFactor), Scaled(area.Size, scaleFactor), OverlayGroup, OverlayGroup)];
        }
        else
        {
            shapes = Array.Empty<OverlayShape>();
        }
        return JsonSerializer.SerializeToUtf8Bytes(new OverlayFile(
            sourceKey,
            frameWidth == 0 ? 0 : Scaled(frameWidth, scaleFactor),
            frameHeight == 0 ? 0 : Scaled(frameHeight, scaleFactor),
            shapes
        ), OverlayJson);
    }

    private sealed record OverlayFile(string Image, int Width, int Height,
        IReadOnlyList<OverlayShape> Shapes);

    private sealed record OverlayShape(string Kind, int X, int Y,
        int Width, int Height, string Group, string Label);
}
