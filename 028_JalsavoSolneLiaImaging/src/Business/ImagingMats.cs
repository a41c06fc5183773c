/*
 * Wraps raw interleaved pixel or float buffers in newly allocated OpenCV Mats. Each builder checks
 * the buffer length against width, height and channel count, creates a Mat of the matching type,
 * and copies the bytes straight into its data. The RGB builder reuses the BGR path and swaps
 * channels in place afterwards.
 */
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace Jalsavo.SolneLia.Imaging.Business;

public static class ImagingMats
{
    public static Mat FromBgr24(ReadOnlySpan<byte> pixels, int width, int height)
    {
        ValidateLength(pixels.Length, width, height, 3);
        Mat mat = new(height, width, MatType.CV_8UC3);
        CopyToMat(mat, MemoryMarshal.AsBytes(pixels));
        return mat;
    }

    public static Mat FromRgb24(ReadOnlySpan<byte> pixels, int width, int height)
    {
        Mat bgr = FromBgr24(pixels, width, height);
        // The conversion runs in place on the same Mat, swapping the first and third channels.
        Cv2.CvtColor(bgr, bgr, ColorConversionCodes.RGB2BGR);
        return bgr;
    }

    public static Mat FromFloatGrid(ReadOnlySpan<float> values, int columns, int rows)
    {
        ValidateLength(values.Length, columns, rows, 1);
        Mat mat = new(rows, columns, MatType.CV_32FC1);
        CopyToMat(mat, MemoryMarshal.AsBytes(values));
        return mat;
    }

    private static void ValidateLength(int actualLength, int width, int height, int channels)
    {
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentException("Width and height must be positive.");
        }

        // The product is computed as a long so that large sizes, such as 50000x50000x3, cannot
        // overflow int before the comparison.
        long expected = (long)width * height * channels;
        if (actualLength != expected)
        {
            throw new ArgumentException($"Buffer length {actualLength} does not match {width}x{height}x{channels}.");
        }
    }

    private static unsafe void CopyToMat(Mat mat, ReadOnlySpan<byte> bytes)
    {
        fixed (byte* source = &bytes.GetPinnableReference())
        {
            // Copies exactly the validated byte count into the Mat's buffer, which is contiguous
            // because the Mat was just allocated.
            Buffer.MemoryCopy(source, mat.Data.ToPointer(), bytes.Length, bytes.Length);
        }
    }
}
