/*
 * Crops or rescales every layer of a stack to one new raster size so that all of them stay the
 * same size. Each public call clamps its arguments, returns the stack untouched when nothing
 * changes, and otherwise maps each layer through a per-kind switch. Pixel payloads are copied row
 * by row or resampled: OpenCV handles smooth bytes and floats, and a nearest-neighbour loop
 * handles masks and labels. Vector shapes are shifted and scaled point by point instead.
 */
using Jalsavo.SolneLia.Entities;
using OpenCvSharp;
using System.Runtime.InteropServices;

namespace Zalralix.ImageLab;

/// <summary>
/// Crops and resizes a whole <see cref="LayerStack"/> together; every layer crops
/// and resizes with it so they stay aligned. Returns the same instance when the
/// requested rectangle is the stack's own size.
/// </summary>
public static class LayerGeometry
{
    public static LayerStack Crop(LayerStack stack, int left, int top, int width, int height)
    {
        // The stack must be at least 1 pixel wide and high, or Math.Clamp throws because the
        // maximum falls below the minimum. For example, a 100x80 stack cropped at (-5, 10, 200,
        // 50) becomes left 0, top 10, width 100, height 50.
        left = Math.Clamp(left, 0, Math.Max(0, stack.Width - 1));
        top = Math.Clamp(top, 0, Math.Max(0, stack.Height - 1));
        width = Math.Clamp(width, 1, stack.Width - left);
        height = Math.Clamp(height, 1, stack.Height - top);
        if (left == 0 && top == 0 && width == stack.Width && height == stack.Height)
            return stack;
        // Pixel size is unchanged by cropping, so the calibration fields carry over through
        // `with`.
        return stack with
        {
            Width = width,
            Height = height,
            Layers = stack.Layers.Select(layer => CropLayer(layer, left, top, width, height)).ToList(),
        };
    }

    public static LayerStack Resize(LayerStack stack, int width, int height)
    {
        // A null calibration stays null. For example, 0.1 mm per pixel across 1000 pixels resized
        // to 500 gives 0.2.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (width == stack.Width && height == stack.Height)
            return stack;
        return stack with
        {
            Width = width,
            Height = height,
            // The same area now spans a different number of pixels, so each pixel covers more or less of it.
            MillimetersPerPixelX = stack.MillimetersPerPixelX * stack.Width / width,
            MillimetersPerPixelY = stack.MillimetersPerPixelY * stack.Height / height,
            Layers = stack.Layers.Select(layer => ResizeLayer(layer, width, height)).ToList(),
        };
    }

    /// <summary>
    /// Each layer uses its own Width as the row stride, which assumes every layer matches the stack
    /// size. Shapes are moved by (-left, -top) but not clipped, so points may fall outside the new
    /// bounds.
    /// </summary>
    private static ImageLayer CropLayer(ImageLayer layer, int left, int top, int width, int height) => layer.Kind switch
    {
        LayerKind.Image => layer with
        {
            Width = width,
            Height = height,
            Rgb24 = CropBytes(layer.Rgb24!, layer.Width, left, top, width, height, 3),
            Alpha = layer.Alpha is null ? null : CropBytes(layer.Alpha, layer.Width, left, top, width, height, 1),
        },
        LayerKind.Mask => layer with { Width = width, Height = height, Mask = CropBytes(layer.Mask!, layer.Width, left, top, width, height, 1) },
        LayerKind.Raw => layer with { Width = width, Height = height, Values = CropValues(layer.Values!, layer.Width, left, top, width, height) },
        LayerKind.Labels => layer with { Width = width, Height = height, Labels = CropLabels(layer.Labels!, layer.Width, left, top, width, height) },
        _ => layer with { Width = width, Height = height, Shapes = MoveShapes(layer.Shapes, -left, -top, 1, 1) },
    };

    private static ImageLayer ResizeLayer(ImageLayer layer, int width, int height)
    {
        // Scales come from the layer's own size; only vector layers use them, because raster
        // layers are resampled straight to the target size.
        var scaleX = (double)width / layer.Width;
        var scaleY = (double)height / layer.Height;
        return layer.Kind switch
        {
            LayerKind.Image => layer with
            {
                Width = width,
                Height = height,
                Rgb24 = ResizeBytes(layer.Rgb24!, layer.Width, layer.Height, width, height, 3, smooth: true),
                Alpha = layer.Alpha is null ? null : ResizeBytes(layer.Alpha, layer.Width, layer.Height, width, height, 1, smooth: true),
            },
            LayerKind.Mask => layer with { Width = width, Height = height, Mask = ResizeBytes(layer.Mask!, layer.Width, layer.Height, width, height, 1, smooth: false) },
            LayerKind.Raw => layer with { Width = width, Height = height, Values = ResizeValues(layer.Values!, layer.Width, layer.Height, width, height) },
            LayerKind.Labels => layer with { Width = width, Height = height, Labels = ResizeLabels(layer.Labels!, layer.Width, layer.Height, width, height) },
            _ => layer with { Width = width, Height = height, Shapes = MoveShapes(layer.Shapes, 0, 0, scaleX, scaleY) },
        };
    }

    private static byte[] CropBytes(byte[] source, int sourceWidth, int left, int top, int width, int height, int channels)
    {
        var output = new byte[width * height * channels];
        for (var y = 0; y < height; y++)
            Array.Copy(source, ((top + y) * sourceWidth + left) * channels, output, y * width * channels, width * channels);
        return output;
    }

    private static float[] CropValues(float[] source, int sourceWidth, int left, int top, int width, int height)
    {
        var output = new float[width * height];
        for (var y = 0; y < height; y++)
            Array.Copy(source, (top + y) * sourceWidth + left, output, y * width, width);
        return output;
    }

    private static int[] CropLabels(int[] source, int sourceWidth, int left, int top, int width, int height)
    {
        var output = new int[width * height];
        for (var y = 0; y < height; y++)
            Array.Copy(source, (top + y) * sourceWidth + left, output, y * width, width);
        return output;
    }

    private static byte[] ResizeBytes(byte[] source, int sourceWidth, int sourceHeight, int width, int height, int channels, bool smooth)
    {
        if (!smooth)
            return ResizeNearest(source, sourceWidth, sourceHeight, width, height, channels);

        var type = channels == 3 ? MatType.CV_8UC3 : MatType.CV_8UC1;
        using var inputMat = Mat.FromPixelData(sourceHeight, sourceWidth, type, source);
        using var outputMat = new Mat();
        // The choice compares total pixel counts: 100x100 to 50x50 uses Area, but 100x100 to
        // 200x50 (both 10000) uses Linear.
        var interpolation = width * height < sourceWidth * sourceHeight ? InterpolationFlags.Area : InterpolationFlags.Linear;
        Cv2.Resize(inputMat, outputMat, new Size(width, height), interpolation: interpolation);
        var output = new byte[width * height * channels];
        // The result is copied into a managed array before the `using` disposes outputMat and
        // frees its buffer.
        Marshal.Copy(outputMat.Data, output, 0, output.Length);
        return output;
    }

    private static byte[] ResizeNearest(byte[] source, int sourceWidth, int sourceHeight, int width, int height, int channels)
    {
        var output = new byte[width * height * channels];
        for (var y = 0; y < height; y++)
        {
            // Integer division floors the mapping; for example, 2 source rows upscaled to 5 map
            // rows 0 to 4 onto 0, 0, 0, 1, 1. Math.Min keeps the index in range.
            var sourceY = Math.Min(sourceHeight - 1, y * sourceHeight / height);
            for (var x = 0; x < width; x++)
            {
                var sourceX = Math.Min(sourceWidth - 1, x * sourceWidth / width);
                // All channels of a pixel are copied together, so RGB triples are never split.
                Array.Copy(source, (sourceY * sourceWidth + sourceX) * channels, output, (y * width + x) * channels, channels);
            }
        }
        return output;
    }

    private static float[] ResizeValues(float[] source, int sourceWidth, int sourceHeight, int width, int height)
    {
        using var inputMat = Mat.FromPixelData(sourceHeight, sourceWidth, MatType.CV_32FC1, source);
        using var outputMat = new Mat();
        Cv2.Resize(inputMat, outputMat, new Size(width, height), interpolation: InterpolationFlags.Linear);
        var output = new float[width * height];
        Marshal.Copy(outputMat.Data, output, 0, output.Length);
        return output;
    }

    private static int[] ResizeLabels(int[] source, int sourceWidth, int sourceHeight, int width, int height)
    {
        var output = new int[width * height];
        for (var y = 0; y < height; y++)
        {
            var sourceY = Math.Min(sourceHeight - 1, y * sourceHeight / height);
            for (var x = 0; x < width; x++)
            {
                var sourceX = Math.Min(sourceWidth - 1, x * sourceWidth / width);
                output[y * width + x] = source[sourceY * sourceWidth + sourceX];
            }
        }
        return output;
    }

    private static IReadOnlyList<ImageLabOverlay>? MoveShapes(IReadOnlyList<ImageLabOverlay>? shapes, int offsetX, int offsetY, double scaleX, double scaleY)
    {
        if (shapes is null)
            return null;
        // The offset is applied before the scale, and Math.Round rounds midpoints to even: scaling
        // (5, 7) by 0.5 gives (2, 4). Fields other than Polygons carry over unchanged.
        return shapes.Select(shape => shape with
        {
            Polygons = shape.Polygons.Select(polygon =>
                (IReadOnlyList<PointInt>)polygon.Select(point =>
                    new PointInt((int)Math.Round((point.X + offsetX) * scaleX), (int)Math.Round((point.Y + offsetY) * scaleY))).ToList())
                .ToList(),
        }).ToList();
    }
}
