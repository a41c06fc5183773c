/*
 * Serves on-demand snapshots of the live-view frames that the image socket caches. GetImage reads
 * the spec or aspec cache under its lock, decodes the raw frame, optionally rescales it and
 * encodes it as PNG or JPEG. Frames older than 10 seconds, or a caller's staleOverride, are
 * replaced by a black placeholder crossed in red. The placeholder is sized from the last known
 * frame and goes through the same scale-and-encode steps.
 */
using Jalsavo.SeltaVex.Extensions;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Ioc;
using Jalsavo.SeltaVex.Services.Processes;
using System.Net.Sockets;
using Jalsavo.SeltaVex.Services.Network;
using SkiaSharp;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

public partial class AesthetixKernelCommunications
{
    /// <summary>
    /// The caller owns the returned bitmap and must dispose it. The two diagonals form a red X
    /// across the whole image.
    /// </summary>
    private SKBitmap CreateStaleImagePlaceholder(int width, int height)
    {
        var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);

        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Black);

        using var paint = new SKPaint
        {
            Color = SKColors.Red,
            StrokeWidth = 5f,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke
        };

        canvas.DrawLine(0, 0, width, height, paint);
        canvas.DrawLine(width, 0, 0, height, paint);

        return bitmap;
    }
    /// <summary>
    /// Unknown source keys, no cached frame yet, a failed decode and a failed resize all return an
    /// empty byte array instead of throwing.
    /// </summary>
    public (byte[] ImageData, string MimeType) GetImage(
        string sourceKey,
        string mimeType,
        double scaleFactor,
        double? quality,
        bool staleOverride = false)
    {
        // A null MIME type becomes PNG. Anything other than image/jpeg or image/jpg is also
        // encoded as PNG below.
        var normalizedMimeType = mimeType?.ToLowerInvariant() ?? "image/png";

        // The kernel sends live-view frames as raw camera frames behind a small
        // packed header (see AesthetixImageCodec), which are cached here so each
        // snapshot request can re-encode them on demand.
        byte[] lastFrame;
        DateTimeOffset lastUpdateTime;
        int imageWidth;
        int imageHeight;

        // Only the array reference and its metadata are copied under the lock, and decoding
        // happens outside it. The caching code only replaces the stored reference and does not
        // write into the array.
        if (sourceKey.Equals("aspec", StringComparison.InvariantCultureIgnoreCase))
        {
            lock (_aspecLock)
            {
                lastFrame = _aspecImageLastFrame;
                lastUpdateTime = _aspecImageLastUpdateTime;
                imageWidth = _aspecImageWidth;
                imageHeight = _aspecImageHeight;
            }
        }
        else if (sourceKey.Equals("spec", StringComparison.InvariantCultureIgnoreCase))
        {
            lock (_specLock)
            {
                lastFrame = _specImageLastFrame;
                lastUpdateTime = _specImageLastUpdateTime;
                imageWidth = _specImageWidth;
                imageHeight = _specImageHeight;
            }
        }
        else
        {
            // The MIME type returned here is the lower-cased request, not necessarily image/png or
            // image/jpeg.
            return ([], normalizedMimeType);
        }

        if (lastFrame is null)
            return ([], normalizedMimeType);

        // Example: a frame stored 12 seconds ago gives an age of 12000 ms, which is above 10000,
        // so the placeholder is returned even though a frame exists.
        var age = (DateTimeOffset.UtcNow - lastUpdateTime).TotalMilliseconds;
        if (age > 10_000)
            staleOverride = true;

        if (staleOverride)
            return GenerateStaleImage(imageWidth, imageHeight, scaleFactor, quality, normalizedMimeType);


        using var sourceBitmap = AesthetixImageCodec.Decode(lastFrame);
        if (sourceBitmap is null)
        {
            RLog.Warning("Live view frame for {sourceKey} could not be decoded.", sourceKey);
            return ([], normalizedMimeType);
        }

        // Scale factors within 0.001 of 1 are treated as 1 and skip resampling.
        var needsResize = Math.Abs(scaleFactor - 1.0) >= 0.001;
        var bitmapToEncode = sourceBitmap;

        if (needsResize)
        {
            // Sizes are truncated: a 1280×960 frame becomes 640×480 at 0.5 and 426×319 at 0.333.
            var newWidth = (int)(sourceBitmap.Width * scaleFactor);
            var newHeight = (int)(sourceBitmap.Height * scaleFactor);
            var resizeInfo = new SKImageInfo(newWidth, newHeight, SKColorType.Bgra8888, SKAlphaType.Premul);

            var resized = sourceBitmap.Resize(resizeInfo, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            if (resized is null)
                return ([], normalizedMimeType);
            bitmapToEncode = resized;
        }

        try
        {
            using var image = SKImage.FromBitmap(bitmapToEncode);
            // JPEG quality is the 0–1 quality times 100, clamped to 1–100, with 85 when none is
            // given. So 0.75 gives 75, 1.5 gives 100 and 0 gives 1.
            using var data = normalizedMimeType == "image/jpeg" || normalizedMimeType == "image/jpg"
                ? image.Encode(SKEncodedImageFormat.Jpeg, quality is null ? 85 : (int)Math.Clamp(quality.Value * 100, 1, 100))
                : image.Encode(SKEncodedImageFormat.Png, 100);

            var contentType = normalizedMimeType == "image/jpg" || normalizedMimeType == "image/jpeg"
                ? "image/jpeg" : "image/png";

            return (data.ToArray(), contentType);
        }
        finally
        {
            // Only a resized copy is disposed here; the decoded source is disposed by its using
            // declaration.
            if (needsResize && !ReferenceEquals(bitmapToEncode, sourceBitmap))
            {
                bitmapToEncode.Dispose();
            }
        }
    }

    private (byte[] ImageData, string MimeType) GenerateStaleImage(
        int imageWidth,
        int imageHeight,
        double scaleFactor,
        double? quality,
        string targetMimeType)
    {
        // When a stored size is not positive, the placeholder falls back to 640×480.
        var baseWidth = imageWidth > 0 ? imageWidth : 640;
        var baseHeight = imageHeight > 0 ? imageHeight : 480;

        using var placeholder = CreateStaleImagePlaceholder(baseWidth, baseHeight);

        var needsResize = Math.Abs(scaleFactor - 1.0) >= 0.001;
        var bitmapToEncode = placeholder;

        if (needsResize)
        {
            var newWidth = (int)(baseWidth * scaleFactor);
            var newHeight = (int)(baseHeight * scaleFactor);
            var resizeInfo = new SKImageInfo(newWidth, newHeight, SKColorType.Bgra8888, SKAlphaType.Premul);

            var resized = placeholder.Resize(resizeInfo, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            if (resized is null)
                return ([], targetMimeType);

            bitmapToEncode = resized;
        }

        try
        {
            using var image = SKImage.FromBitmap(bitmapToEncode);
            using var data = targetMimeType == "image/jpeg" || targetMimeType == "image/jpg"
                ? image.Encode(SKEncodedImageFormat.Jpeg, quality is null ? 85 : (int)Math.Clamp(quality.Value * 100, 1, 100))
                : image.Encode(SKEncodedImageFormat.Png, 100);

            // Same mapping as in GetImage: both JPEG spellings report image/jpeg, and everything
            // else reports image/png.
            var contentType = targetMimeType == "image/jpg" ? "image/jpeg" :
                             targetMimeType == "image/jpeg" ? "image/jpeg" : "image/png";

            return (data.ToArray(), contentType);
        }
        finally
        {
            if (needsResize && !ReferenceEquals(bitmapToEncode, placeholder))
            {
                bitmapToEncode.Dispose();
            }
        }
    }
}
