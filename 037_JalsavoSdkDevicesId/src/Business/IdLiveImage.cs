using SkiaSharp;
using Jalsavo.Sdk.Devices.Business.Helpers;

namespace Jalsavo.Sdk.Devices.Id.Business;

/// <summary>
/// Mode-independent preview transform. The scale factor downsamples the
/// frame; the MIME type selects PNG or JPEG output.
/// </summary>
public static class IdLiveImage
{
    public const string Png = "image/png";
    public const string Jpeg = "image/jpeg";

    /// <summary>
    /// Live image options: scale factor, output MIME type and encoder quality.
    /// </summary>
    public sealed record Settings(double ScaleFactor, string MimeType, double Quality)
    {
        public static readonly Settings Default = new(1.0, Png, 0.85);

        /// <summary>Normalise raw options, with invalid ones silently falling back.</summary>
        public static Settings From(double? scaleFactor, string? mimeType, double? quality) => new(
            scaleFactor is > 0 and <= 1 ? scaleFactor.Value : Default.ScaleFactor,
            string.Equals(mimeType, Jpeg, StringComparison.OrdinalIgnoreCase) ? Jpeg : Png,
            quality is > 0 and <= 1 ? quality.Value : Default.Quality);

        /// <summary>Applies caller options, with unspecified fields keeping this setting.</summary>
        public Settings With(double? scaleFactor, string? mimeType, double? quality) => From(
            scaleFactor ?? ScaleFactor,
            string.IsNullOrEmpty(mimeType) ? MimeType : mimeType,
            quality ?? Quality);
    }

    /// <summary>
    /// Example: 1001 at 0.5 gives 501 (500.5 rounds to the even 500 under banker's rounding; it
    /// gives 500). The result is at least 1 so a tiny scale never yields a zero-size image.
    /// </summary>
    public static int Scaled(int size, double scaleFactor) =>
        scaleFactor == 1 ? size : Math.Max(1, (int)Math.Round(size * scaleFactor));

    /// <summary>
    /// Unscaled PNG stays on the lossless 16-bit path; otherwise the second
    /// byte of each 16-bit sample goes into an 8-bit gray intermediate that is
    /// resized when needed and encoded.
    /// </summary>
    public static (byte[] Data, string Mime) Encode(
        byte[] pixels,
        int width,
        int height,
        Settings settings)
    {
        var jpeg = settings.MimeType == Jpeg;
        // Only unscaled PNG keeps the full 16-bit depth; JPEG or any resize drops to 8 bits.
        if (!jpeg && settings.ScaleFactor == 1)
            return (PngEncoder.EncodeGray16(pixels, width, height), Png);

        using var source = new SKBitmap(
            new SKImageInfo(width, height, SKColorType.Gray8, SKAlphaType.Opaque));
        // Rows are copied separately because RowBytes may exceed width through padding.
        var row = new byte[width];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
                row[x] = pixels[2 * (y * width + x) + 1];
            System.Runtime.InteropServices.Marshal.Copy(
                row,
                0,
                source.GetPixels() + y * source.RowBytes,
                width);
        }
        using var scaled = settings.ScaleFactor == 1
            ? null
            : source.Resize(
                new SKImageInfo(
                    Scaled(width, settings.ScaleFactor),
                    Scaled(height, settings.ScaleFactor),
                    SKColorType.Gray8,
                    SKAlphaType.Opaque),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        // Quality 0.85 becomes 85; the clamp keeps the encoder argument within 1 to 100.
        using var encoded = (scaled ?? source).Encode(
            jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png,
            Math.Clamp((int)Math.Round(settings.Quality * 100), 1, 100));
        return (encoded.ToArray(), jpeg ? Jpeg : Png);
    }
}
