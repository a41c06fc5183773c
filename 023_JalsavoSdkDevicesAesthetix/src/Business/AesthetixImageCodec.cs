using System.Runtime.InteropServices;
using SkiaSharp;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

/// <summary>
/// Converts the frames reaching the SDK into the formats the callers get their hands on:
/// PNG for still images, JPEG for in-situ snapshots, 32-bit float pixels for BRDF fitting.
///
/// A kernel frame is a 16-byte native-endian header of image height, width, channel count and bytes per pixel,
/// followed by the pixel data.
/// </summary>
internal static class AesthetixImageCodec
{
    /// <summary>
    /// The on-disk / streamed frame header: four native-endian 32-bit integers
    /// (height, width, channels, bytes per pixel) followed by the row-bottom-up pixel data.
    /// </summary>
    internal const int HeaderSize = 16;

    /// <summary>
    /// Quality shared by snapshot encoding and transcoding so both give the same JPEG output.
    /// </summary>
    internal const int JpegQuality = 90;

    /// <summary>
    /// Frame geometry reported by the kernel: dimensions plus the per-pixel layout.
    /// </summary>
    internal readonly record struct FrameInfo(int Height, int Width, int Channels, int BytesPerPixel)
    {
        public bool IsGray8 => Channels == 1 && BytesPerPixel == 1;
        public bool IsGray32Float => Channels == 1 && BytesPerPixel == 4;
        public bool IsBgr24 => Channels == 3 && BytesPerPixel == 1;
        /// <summary>
        /// Computed in int, so very large header values can overflow and yield a small or negative
        /// size.
        /// </summary>
        public int PixelDataSize => Height * Width * Channels * BytesPerPixel;
        public string Layout => $"{Width}x{Height}, {Channels} channel(s) of {BytesPerPixel} byte(s)";
    }

    internal static bool TryParseHeader(byte[] raw, out FrameInfo info)
    {
        info = default;
        if (raw == null || raw.Length < HeaderSize)
        {
            return false;
        }

        //native endian
        var height = BitConverter.ToInt32(raw, 0);
        var width = BitConverter.ToInt32(raw, 4);
        var channels = BitConverter.ToInt32(raw, 8);
        var bytesPerPixel = BitConverter.ToInt32(raw, 12);

        // Zero or negative dimensions are rejected before the size check so PixelDataSize is never
        // computed from them.
        if (height <= 0 || width <= 0 || channels <= 0 || bytesPerPixel <= 0)
        {
            return false;
        }

        info = new FrameInfo(height, width, channels, bytesPerPixel);
        // Trailing bytes beyond the pixel data are allowed; only a short buffer fails.
        return raw.Length - HeaderSize >= info.PixelDataSize;
    }

    /// <summary>
    /// Decodes a kernel frame into a bitmap.
    /// </summary>
    internal static SKBitmap Decode(byte[] raw)
    {
        if (!TryParseHeader(raw, out var info))
        {
            // Returns null for unparseable frames and for layouts other than 8-bit gray and 24-bit
            // BGR, including 32-bit float.
            return null;
        }

        if (info.IsGray8)
        {
            var bitmap = new SKBitmap(info.Width, info.Height, SKColorType.Gray8, SKAlphaType.Opaque);
            CopyRows(raw, HeaderSize, info.Width, info.Height, bitmap);
            return bitmap;
        }

        if (info.IsBgr24)
        {
            //skia has no 24-bit BGR colour type, the bytes already are blue, green, red
            var bitmap = new SKBitmap(info.Width, info.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
            // One reusable row buffer; the fourth byte is set to 255 because the bitmap is
            // declared opaque.
            var row = new byte[info.Width * 4];
            for (var y = 0; y < info.Height; y++)
            {
                var sourceRow = HeaderSize + (y * info.Width * 3);
                for (var x = 0; x < info.Width; x++)
                {
                    row[x * 4] = raw[sourceRow + (x * 3)];
                    row[(x * 4) + 1] = raw[sourceRow + (x * 3) + 1];
                    row[(x * 4) + 2] = raw[sourceRow + (x * 3) + 2];
                    row[(x * 4) + 3] = 255;
                }
                // Each row is written at RowBytes, which may exceed Width * 4 if the bitmap pads
                // rows.
                Marshal.Copy(row, 0, bitmap.GetPixels() + (y * bitmap.RowBytes), row.Length);
            }
            return bitmap;
        }

        return null;
    }

    private static void CopyRows(byte[] raw, int offset, int rowLength, int rows, SKBitmap target)
    {
        for (var y = 0; y < rows; y++)
        {
            // Source rows are tightly packed at rowLength bytes, while target rows follow the
            // bitmap stride.
            Marshal.Copy(raw, offset + (y * rowLength), target.GetPixels() + (y * target.RowBytes), rowLength);
        }
    }

    /// <summary>
    /// PNG ignores quality, 100 is passed only to satisfy the shared signature.
    /// </summary>
    internal static byte[] EncodePng(byte[] raw, int cropLeft = 0, int cropRight = 0, int cropTop = 0, int cropBottom = 0)
        => Encode(raw, SKEncodedImageFormat.Png, 100, cropLeft, cropRight, cropTop, cropBottom);

    internal static byte[] EncodeJpeg(byte[] raw, int cropLeft = 0, int cropRight = 0, int cropTop = 0, int cropBottom = 0)
        => Encode(raw, SKEncodedImageFormat.Jpeg, JpegQuality, cropLeft, cropRight, cropTop, cropBottom);

    private static byte[] Encode(byte[] raw, SKEncodedImageFormat format, int quality, int cropLeft, int cropRight, int cropTop, int cropBottom)
    {
        using var bitmap = Decode(raw);
        if (bitmap == null)
        {
            return null;
        }

        var target = bitmap;
        SKBitmap cropped = null;
        if (cropLeft > 0 || cropRight > 0 || cropTop > 0 || cropBottom > 0)
        {
            // Crop margins are subtracted from each side, e.g. width 640 with left 20 and right 20
            // keeps 600 columns.
            var width = bitmap.Width - cropLeft - cropRight;
            var height = bitmap.Height - cropTop - cropBottom;
            if (width <= 0 || height <= 0)
            {
                // Margins that consume the whole image give null rather than an empty image.
                return null;
            }

            cropped = new SKBitmap();
            if (!bitmap.ExtractSubset(cropped, new SKRectI(cropLeft, cropTop, cropLeft + width, cropTop + height)))
            {
                cropped.Dispose();
                return null;
            }
            target = cropped;
        }

        try
        {
            // Encodes the subset when cropped; the bitmap from Decode is disposed by its using
            // declaration after this returns.
            using var image = SKImage.FromBitmap(target);
            using var data = image.Encode(format, quality);
            return data.ToArray();
        }
        finally
        {
            cropped?.Dispose();
        }
    }

    /// <summary>
    /// Writes a bitmap as a kernel frame: 8-bit gray bitmaps keep a single channel,
    /// every other bitmap is written as 24-bit blue, green, red.
    /// </summary>
    internal static byte[] EncodeKernelFrame(SKBitmap bitmap)
    {
        int channels;
        byte[] frame;
        if (bitmap.ColorType == SKColorType.Gray8)
        {
            channels = 1;
            frame = new byte[HeaderSize + (bitmap.Height * bitmap.Width)];
            for (var y = 0; y < bitmap.Height; y++)
            {
                Marshal.Copy(bitmap.GetPixels() + (y * bitmap.RowBytes), frame, HeaderSize + (y * bitmap.Width), bitmap.Width);
            }
        }
        else
        {
            channels = 3;
            // A copy is always made so converting or reading pixels never touches the caller's
            // bitmap.
            using var bgra = bitmap.ColorType == SKColorType.Bgra8888 ? bitmap.Copy() : bitmap.Copy(SKColorType.Bgra8888);
            frame = new byte[HeaderSize + (bitmap.Height * bitmap.Width * 3)];
            var row = new byte[bitmap.Width * 4];
            for (var y = 0; y < bgra.Height; y++)
            {
                Marshal.Copy(bgra.GetPixels() + (y * bgra.RowBytes), row, 0, row.Length);
                var targetRow = HeaderSize + (y * bitmap.Width * 3);
                for (var x = 0; x < bitmap.Width; x++)
                {
                    // Only blue, green and red are kept; alpha is dropped, so transparency is
                    // lost.
                    frame[targetRow + (x * 3)] = row[x * 4];
                    frame[targetRow + (x * 3) + 1] = row[(x * 4) + 1];
                    frame[targetRow + (x * 3) + 2] = row[(x * 4) + 2];
                }
            }
        }

        // The header is written last because the channel count is only known after the branch;
        // bytes per pixel is always 1 here.
        BitConverter.GetBytes(bitmap.Height).CopyTo(frame, 0);
        BitConverter.GetBytes(bitmap.Width).CopyTo(frame, 4);
        BitConverter.GetBytes(channels).CopyTo(frame, 8);
        BitConverter.GetBytes(1).CopyTo(frame, 12);
        return frame;
    }

    /// <summary>
    /// Re-encodes any frame the kernel handed over (already DIB/PNG/JPEG encoded) as a JPEG.
    /// </summary>
    internal static byte[] TranscodeToJpeg(byte[] encoded)
    {
        // Accepts any format SkiaSharp can decode; anything else returns null.
        using var bitmap = SKBitmap.Decode(encoded);
        if (bitmap == null)
        {
            return null;
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
        return data.ToArray();
    }

    /// <summary>
    /// Returns a row-major copy of an IntensityCapture image, bottom row first exactly as the kernel wrote it.
    /// </summary>
    internal static float[] GetFloatPixels(byte[] raw, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (!TryParseHeader(raw, out var info) || !info.IsGray32Float)
        {
            return null;
        }

        width = info.Width;
        height = info.Height;
        // Width * Height floats are copied, e.g. 100 x 50 copies 5000 floats, 20000 bytes after
        // the header.
        var pixels = new float[info.Width * info.Height];
        Buffer.BlockCopy(raw, HeaderSize, pixels, 0, pixels.Length * sizeof(float));
        return pixels;
    }

    /// <summary>
    /// Puts the rows that the kernel wrote bottom row first back in image order,
    /// for a capture whose dimensions already match the device resolution.
    /// </summary>
    internal static float[] InverseYAxis(float[] input, int height)
    {
        var output = new float[input.Length];
        // Assumes input length is a multiple of height; a height of zero throws
        // DivideByZeroException.
        var rowWidth = input.Length / height;
        for (var y = 0; y < height; y++)
        {
            // Row y goes to height - 1 - y, e.g. with 3 rows row 0 becomes row 2.
            Array.Copy(input, y * rowWidth, output, (height - 1 - y) * rowWidth, rowWidth);
        }
        return output;
    }
}
