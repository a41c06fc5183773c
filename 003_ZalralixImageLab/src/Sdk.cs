/*
 * Defines mark, text and clip annotation records and an affine resampler that redraws an
 * ImageLayer onto a new pixel grid. LayerAlignment.Apply first works out, for each target column
 * and row, the source coordinate it samples. It then picks a sampler by layer kind: raw values and
 * RGB/alpha are interpolated bilinearly, while masks and labels take the nearest pixel. Every
 * sampler places pixel centres at integer coordinates, so the image spans -0.5 to size-0.5.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Zalralix.ImageLab;

/// <summary>Immutable point of a mark in image coordinates.</summary>
public readonly record struct ImageLabMarkPoint(double X, double Y);

/// <summary>
/// Transformed maps each point to X*scaleX+offsetX and Y*scaleY+offsetY, so (2,3) with scale 2 and
/// offset 1 becomes (5,7).
/// </summary>
public sealed record ImageLabMark(
    string Id,
    ImageLabMarkKind Kind,
    string Label,
    IReadOnlyList<ImageLabMarkPoint> Points)
{
    /// <summary>Return a transformed copy; the original is left unchanged.</summary>
    public ImageLabMark Transformed(double scaleX, double scaleY, double offsetX, double offsetY) =>
        this with { Points = Points.Select(point => new ImageLabMarkPoint(
            point.X * scaleX + offsetX, point.Y * scaleY + offsetY)).ToList() };
}

/// <summary>Text annotation with an identifier and a label.</summary>
public sealed record ImageLabText(string Id, string Label, string Text);

/// <summary>Saved image clip with an identifier and a label.</summary>
public sealed record ImageLabSavedImage(string Id, string Label, ImageLayer Layer);

/// <summary>Affine layer transform used to align images before a common analysis metric.</summary>
public sealed record LayerAlignment(double Scale, double OffsetX = 0, double OffsetY = 0)
{
    /// <summary>
    /// Scale 1 with zero offsets, which Apply returns without resampling when the grid size also
    /// matches.
    /// </summary>
    public static LayerAlignment Identity { get; } = new(1.0, 0, 0);

    /// <summary>Create an alignment whose scale is the ratio of the target and source pixel sizes.</summary>
    public static LayerAlignment FromPixelSizes(double targetMillimetersPerPixel, double sourceMillimetersPerPixel) =>
        new(targetMillimetersPerPixel / sourceMillimetersPerPixel, 0, 0);

    /// <summary>Resample <paramref name="source"/> into a target grid in the same coordinate-pixel convention.</summary>
    public ImageLayer Apply(ImageLayer source, int width, int height, string? name = null)
    {
        // With identical geometry the source object itself is returned, or a renamed copy when a
        // name is given.
        if (Scale == 1.0 && OffsetX == 0 && OffsetY == 0 && source.Width == width && source.Height == height)
            return name is null ? source : source with { Name = name };

        var sx = new double[width];
        var sy = new double[height];
        // Each target pixel centre is measured from the target centre, scaled, and placed around
        // the source centre plus offset. With target width 4, source width 8 and Scale 2, ix=0
        // maps to 0.5 and ix=3 to 6.5, so Scale is source pixels per target pixel.
        for (var ix = 0; ix < width; ix++) sx[ix] = ((ix + 0.5) - (width / 2.0)) * Scale + source.Width / 2.0 + OffsetX - 0.5;
        for (var iy = 0; iy < height; iy++) sy[iy] = ((iy + 0.5) - (height / 2.0)) * Scale + source.Height / 2.0 + OffsetY - 0.5;
        // Other fields are copied from the source, and the switch below replaces only the array
        // for the layer's kind. Other kinds just get the new size.
        var result = source with { Name = name ?? source.Name, Width = width, Height = height };
        return source.Kind switch
        {
            LayerKind.Raw => result with { Values = Values(source, sx, sy) },
            LayerKind.Image => Image(result, source, sx, sy),
            LayerKind.Mask => result with { Mask = Nearest(source.Mask!, source.Width, source.Height, sx, sy, default) },
            LayerKind.Labels => result with { Labels = Nearest(source.Labels!, source.Width, source.Height, sx, sy, default) },
            _ => result
        };
    }

    /// <summary>
    /// Output is row-major (y*width+x), and samples outside the source become NaN through Bilinear.
    /// </summary>
    private static float[] Values(ImageLayer source, double[] sx, double[] sy)
    {
        var values = source.Values!;
        var result = new float[sx.Length * sy.Length];
        for (var y = 0; y < sy.Length; y++)
            for (var x = 0; x < sx.Length; x++)
                result[y * sx.Length + x] = (float)Bilinear(sx[x], sy[y], source.Width, source.Height,
                    (px, py) => values[py * source.Width + px]);
        return result;
    }

    /// <summary>
    /// Pixels outside the source are skipped and stay zero in both RGB and alpha, so they come out
    /// black and fully transparent.
    /// </summary>
    private static ImageLayer Image(ImageLayer layer, ImageLayer source, double[] sx, double[] sy)
    {
        var rgb = new byte[sx.Length * sy.Length * 3];
        var alpha = new byte[sx.Length * sy.Length];
        var outside = false;
        for (var y = 0; y < sy.Length; y++)
            for (var x = 0; x < sx.Length; x++)
            {
                var index = y * sx.Length + x;
                if (!Inside(sx[x], sy[y], source.Width, source.Height))
                {
                    outside = true;
                    continue;
                }
                for (var channel = 0; channel < 3; channel++)
                {
                    var value = Bilinear(sx[x], sy[y], source.Width, source.Height,
                        (px, py) => source.Rgb24![(py * source.Width + px) * 3 + channel]);
                    rgb[index * 3 + channel] = (byte)Math.Clamp(Math.Round(value), 0, 255);
                }
                alpha[index] = source.Alpha is null ? (byte)255 : (byte)Math.Clamp(Math.Round(
                    Bilinear(sx[x], sy[y], source.Width, source.Height, (px, py) => source.Alpha[py * source.Width + px])), 0, 255);
            }
        // An alpha array is kept if any pixel fell outside or the source had alpha. Otherwise it
        // stays null, as in the shortcut path.
        return layer with { Rgb24 = rgb, Alpha = outside || source.Alpha is not null ? alpha : null };
    }

    /// <summary>
    /// Coordinates are rounded to the nearest index, and any index outside the source grid yields
    /// the given empty value.
    /// </summary>
    private static T[] Nearest<T>(T[] source, int width, int height, double[] sx, double[] sy, T empty)
    {
        var result = new T[sx.Length * sy.Length];
        for (var y = 0; y < sy.Length; y++)
            for (var x = 0; x < sx.Length; x++)
            {
                var px = (int)Math.Round(sx[x]); var py = (int)Math.Round(sy[y]);
                result[y * sx.Length + x] = px < 0 || py < 0 || px >= width || py >= height ? empty : source[py * width + px];
            }
        return result;
    }

    /// <summary>
    /// The inclusive bounds are the outer edges of the border pixels, not their centres.
    /// </summary>
    private static bool Inside(double x, double y, int width, int height) =>
        x >= -0.5 && y >= -0.5 && x <= width - 0.5 && y <= height - 0.5;

    private static double Bilinear(double x, double y, int width, int height, Func<int, int, double> at)
    {
        if (!Inside(x, y, width, height)) return double.NaN;
        // Clamping makes the outer half-pixel reuse the border pixel instead of reading past the
        // array.
        x = Math.Clamp(x, 0.0, width - 1.0); y = Math.Clamp(y, 0.0, height - 1.0);
        var x0 = (int)Math.Floor(x); var y0 = (int)Math.Floor(y);
        // On the last row or column both taps hit the same pixel, so the weight split has no
        // effect there.
        var x1 = Math.Min(x0 + 1, width - 1); var y1 = Math.Min(y0 + 1, height - 1);
        var fx = x - x0; var fy = y - y0;
        double At(int px, int py)
        {
            var value = at(px, py);
            // A NaN neighbour is replaced by the nearest pixel's value. At x=1.3, y=2.0, a NaN at
            // (2,2) is read from (1,2) instead; if that is NaN too, the result stays NaN.
            return double.IsNaN(value) ? at(Math.Clamp((int)Math.Round(x), 0, width - 1), Math.Clamp((int)Math.Round(y), 0, height - 1)) : value;
        }
        var top = At(x0, y0) * (1 - fx) + At(x1, y0) * fx;
        var bottom = At(x0, y1) * (1 - fx) + At(x1, y1) * fx;
        // With fx=0.25 and fy=0.5, the four taps get weights 0.375, 0.125, 0.375 and 0.125.
        return top * (1 - fy) + bottom * fy;
    }
}

/// <summary>Named measurement value with an optional numeric form.</summary>
public sealed record MeasurementField(string Id, string Name, string Value, double? Number);
