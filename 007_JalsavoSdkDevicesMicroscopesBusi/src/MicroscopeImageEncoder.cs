using Jalsavo.SolneLia.Imaging.Business;
using Jalsavo.Sdk.Devices.Microscopes.Business.Cameras;
using Jalsavo.Sdk.Devices.Microscopes.Business.Settings;

namespace Jalsavo.Sdk.Devices.Microscopes.Business;

/// <summary>
///     Turns a captured frame into the bytes handed to the caller, applying scaling, orientation and
///     encoding.
/// </summary>
internal static class MicroscopeImageEncoder
{
    #region Encode

    /// <summary>
    ///     Encodes a frame.
    /// </summary>
    /// <param name="frame"> The captured frame. </param>
    /// <param name="orientation"> The orientation to apply. </param>
    /// <param name="mimeType"> The MIME type to encode to. </param>
    /// <param name="scaleFactor"> Relative scaling (1.0 = unchanged). </param>
    /// <param name="quality"> Encoder quality, 0.0-1.0. </param>
    /// <returns> The encoded image and its final dimensions. </returns>
    public static EncodedImage Encode(CameraFrame frame, ImageOrientation orientation, string mimeType = "image/png", double scaleFactor = 1.0, double quality = 0.85)
    {
        using OpenCvSharp.Mat source = ImagingMats.FromBgr24(frame.Bgr24, frame.Width, frame.Height);
        using OpenCvSharp.Mat oriented = ApplyOrientation(source, orientation);
        using OpenCvSharp.Mat scaled = ApplyScale(oriented, scaleFactor);

        (string extension, OpenCvSharp.ImageEncodingParam[] parameters) = ResolveEncoding(mimeType, quality);

        // The extension passed here, not the MIME type, selects the OpenCV encoder.
        OpenCvSharp.Cv2.ImEncode(extension, scaled, out byte[] data, parameters);

        // The MIME type is normalised again so the reported type matches what ResolveEncoding
        // chose, including the PNG fallback.
        return new EncodedImage(data, NormalizeMimeType(mimeType), scaled.Width, scaled.Height);
    } // Encode

    #endregion

    #region Helper Methods

    /// <summary>
    ///     Applies mirroring and rotation, returning a new mat (the source is not modified).
    /// </summary>
    /// <param name="source"> The image to orient. </param>
    /// <param name="orientation"> The orientation to apply. </param>
    /// <returns> A new, correctly oriented mat. </returns>
    private static OpenCvSharp.Mat ApplyOrientation(OpenCvSharp.Mat source, ImageOrientation orientation)
    {
        // Cloned even when unchanged so the caller can always dispose the result independently of
        // the source.
        if (orientation.IsIdentity)
            return source.Clone();

        OpenCvSharp.Mat result = source.Clone();

        if (orientation.FlipHorizontal || orientation.FlipVertical)
        {
            OpenCvSharp.FlipMode flipMode;

            // OpenCV names the flip by axis: FlipMode.Y mirrors about the vertical axis, which is
            // a left/right mirror, and FlipMode.X mirrors top/bottom.
            switch (orientation.FlipHorizontal, orientation.FlipVertical)
            {
                case (true, true):   flipMode = OpenCvSharp.FlipMode.XY;    break;
                case (true, false):  flipMode = OpenCvSharp.FlipMode.Y;     break;
                // Only reached for vertical-only, because the enclosing check excludes the case
                // where neither flag is set.
                default:             flipMode = OpenCvSharp.FlipMode.X;     break;
            } // switch

            OpenCvSharp.Mat flipped = new();
            OpenCvSharp.Cv2.Flip(result, flipped, flipMode);
            // Each intermediate mat is disposed once replaced, so only the returned mat stays
            // alive.
            result.Dispose();
            result = flipped;
        } // if

        // Flips are applied before rotation; swapping the order changes the result whenever both
        // are set. Rotations other than right angles throw here, after the flip has already been
        // made.
        int rotation = ImageOrientation.NormalizeRotation(orientation.Rotation);

        if (rotation != 0)
        {
            OpenCvSharp.RotateFlags rotateFlags = rotation switch
            {
                90  => OpenCvSharp.RotateFlags.Rotate90Clockwise,
                180 => OpenCvSharp.RotateFlags.Rotate180,
                _   => OpenCvSharp.RotateFlags.Rotate90Counterclockwise
            };

            OpenCvSharp.Mat rotated = new();

            OpenCvSharp.Cv2.Rotate(result, rotated, rotateFlags);
            result.Dispose();

            result = rotated;
        } // if

        return result;
    } // ApplyOrientation

    /// <summary>
    ///     Applies scaling, returning a new mat (a factor of 1.0 returns a clone).
    /// </summary>
    /// <param name="source"> The image to resize. </param>
    /// <param name="scaleFactor"> Relative scaling; values &lt;= 0 or 1 leave the image unchanged. </param>
    /// <returns> A new mat at the requested scale. </returns>
    private static OpenCvSharp.Mat ApplyScale(OpenCvSharp.Mat source, double scaleFactor)
    {
        // Zero or negative factors are treated as no scaling instead of being rejected.
        if (scaleFactor <= 0 || scaleFactor == 1.0)
            return source.Clone();

        // Rounded and kept at least 1 pixel, e.g. 640 × 0.001 = 0.64 rounds to 1, so tiny factors
        // still give a valid size.
        int width = Math.Max(1, (int)Math.Round(source.Width * scaleFactor));
        int height = Math.Max(1, (int)Math.Round(source.Height * scaleFactor));
        OpenCvSharp.Mat resized = new();

        // Shrink with area averaging (avoids aliasing); enlarge with bilinear.
        OpenCvSharp.InterpolationFlags interpolation = scaleFactor < 1.0 ? OpenCvSharp.InterpolationFlags.Area : OpenCvSharp.InterpolationFlags.Linear;

        OpenCvSharp.Cv2.Resize(source, resized, new OpenCvSharp.Size(width, height), 0, 0, interpolation);

        return resized;
    } // ApplyScale

    /// <summary>
    ///     Works out the file extension and encoder parameters for a MIME type.
    /// </summary>
    /// <param name="mimeType"> Requested MIME type. </param>
    /// <param name="quality"> Encoder quality, 0.0-1.0. </param>
    /// <returns> The file extension and the matching encoding parameters. </returns>
    private static (string Extension, OpenCvSharp.ImageEncodingParam[] Parameters) ResolveEncoding(string mimeType, double quality)
    {
        // Quality is clamped to 0.1–1.0, then scaled to the encoder's 0–100 range, e.g. 0.85
        // becomes 85 and 0.05 becomes 10.
        int clampedQuality = (int)Math.Round(Math.Clamp(quality, 0.1, 1.0) * 100);

        switch (NormalizeMimeType(mimeType))
        {
            case "image/jpeg":
                return (".jpg", new[] { new OpenCvSharp.ImageEncodingParam(OpenCvSharp.ImwriteFlags.JpegQuality, clampedQuality) });

            case "image/webp":
                return (".webp", new[] { new OpenCvSharp.ImageEncodingParam(OpenCvSharp.ImwriteFlags.WebPQuality, clampedQuality) });

            case "image/bmp":
                return (".bmp", []);

            default:
                // Every unrecognised type lands here as PNG; a compression level affects size and
                // speed, not image quality.
                return (".png", new[] { new OpenCvSharp.ImageEncodingParam(OpenCvSharp.ImwriteFlags.PngCompression, 3) });
        } // switch
    } // ResolveEncoding

    /// <summary>
    ///     Normalises a MIME type to one of the canonical keys, falling back to PNG.
    /// </summary>
    /// <param name="mimeType"> Requested MIME type. </param>
    /// <returns> A canonical MIME type. </returns>
    public static string NormalizeMimeType(string? mimeType)
    {
        // Matching is trimmed and case-insensitive; null, empty or unknown input becomes
        // "image/png".
        return mimeType?.Trim().ToLowerInvariant() switch
        {
            "image/jpeg" or "image/jpg" or "jpeg" or "jpg" => "image/jpeg",
            "image/webp" or "webp"                          => "image/webp",
            "image/bmp" or "bmp"                            => "image/bmp",
            _                                               => "image/png"
        };
    } // NormalizeMimeType

    /// <summary>
    ///     Encoded image bytes plus the final (post scale/orientation) dimensions.
    /// </summary>
    /// <param name="Data"> The encoded bytes. </param>
    /// <param name="MimeType"> The MIME type that was produced. </param>
    /// <param name="Width"> The width after transformation. </param>
    /// <param name="Height"> The height after transformation. </param>
    public sealed record EncodedImage(byte[] Data, string MimeType, int Width, int Height);

    #endregion
} // MicroscopeImageEncoder
