namespace Zalralix.Services.ImageLab;

using Zalralix.ImageLab;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

/// <summary>
/// Turns layers into pixels: the RgbaImage drawn on the canvas is the bottom-up composite of the
/// visible layers, and every save path encodes that composite. The result layer, when present,
/// supersedes it - it is already the flattened state - so the two are never integrated.
/// </summary>
public static class LayerImaging
{

    /// <summary>A layer as straight (not premultiplied) RGBA, the next layer's input and the canvas's display</summary>
    public static byte[] ToRgba(ImageLayer layer)
    {
        var n = layer.PixelCount;
        var rgba = new byte[n * 4];
        switch (layer.Kind)
        {
            case LayerKind.Image:
                for (var i = 0; i < n; i++)
                {
                    rgba[i*4] = layer.Rgb24[i*3];
                    rgba[i*4+1] = layer.Rgb24[i*3+1];
                    rgba[i*4+2] = layer.Rgb24[i*3+2];
                    // Without an alpha plane the image is fully opaque.
                    rgba[i*4+3] = layer.Alpha?[i] ?? 255;
                }
                break;
            case LayerKind.Mask:
                // All four channels take the mask value, so a mask draws as white where set and
                // fully transparent where zero.
                for (var i = 0; i < n; i++) { rgba[i*4] = rgba[i*4+1] = rgba[i*4+2] = rgba[i*4+3] = layer.Mask[i]; }
                break;
            case LayerKind.Raw:
                var (lo, span) = ValueRange(layer.Values);
                for (var i = 0; i < n; i++)
                {
                    var v = layer.Values[i];
                    // A flat plane (span 0) or a NaN sample maps to black rather than dividing by
                    // zero; values are stretched so the plane's minimum is 0 and its maximum 255.
                    var heat = span <= 0f || float.IsNaN(v) ? (byte)0 : (byte)Math.Clamp((v - lo) / span * 255f, 0, 255);
                    rgba[i*4] = rgba[i*4+1] = rgba[i*4+2] = heat;
                    rgba[i*4+3] = 255;
                }
                break;
            case LayerKind.Labels:
                for (var i = 0; i < n; i++)
                {
                    var label = layer.Labels[i];
                    // Label 0 is left transparent (A=0), so unlabelled pixels show the layers
                    // below.
                    if (label == 0) continue;
                    var (r, g, b) = LabelColor(label);
                    rgba[i*4] = r; rgba[i*4+1] = g; rgba[i*4+2] = b; rgba[i*4+3] = 255;
                }
                break;
            case LayerKind.Adjustment:
                break;  // an adjustment draws no pixels; it only shapes what's under it
        }
        return rgba;
    }

    /// <summary>The composite of a stack: visible layers folded bottom-up onto transparent black (A=0)</summary>
    public static byte[] Compose(LayerStack stack)
    {
        var n = stack.Width * stack.Height;
        var rgba = new byte[n * 4];   // Transparent/black A=0
        // Layers fold in list order, so the first layer in the stack is the bottom one.
        foreach (var layer in stack.Layers.Where(layer => layer.HasPixels && layer.Display.Visible))
        {
            var src = ToRgba(layer);
            var opacity = Math.Clamp(layer.Display.Opacity, 0, 1);
            if (opacity <= 0) continue;
            for (var i = 0; i < n; i++)
            {
                // Layer opacity scales per-pixel alpha; a pixel at alpha 128 under opacity 0.5
                // contributes about 0.25.
                double srcA = src[i*4+3] / 255.0 * opacity;
                if (srcA <= 0) continue;
                double dstA = rgba[i*4+3] / 255.0;
                double outA = srcA + dstA * (1 - srcA);
                for (var c = 0; c < 3; c++)
                {
                    double below = rgba[i*4+c] / 255.0;
                    double above = src[i*4+c] / 255.0;
                    double blended = (1 - dstA) * above + dstA * Blend(layer.Display.Blend, below, above);
                    // The blend result is mixed over what is below by the source alpha, so a blend
                    // mode only takes full effect where the layer is opaque; what is below counts
                    // by its own alpha.
                    rgba[i*4+c] = (byte)Math.Clamp(Math.Round((below * dstA * (1 - srcA) + blended * srcA) / outA * 255), 0, 255);
                }
                // Standard "over" alpha: 0.5 onto 0.5 gives 0.75, and alpha never falls as layers
                // are added.
                rgba[i*4+3] = (byte)Math.Clamp(Math.Round((dstA + srcA - dstA * srcA) * 255), 0, 255);
            }
        }
        return rgba;
    }

    /// <summary>The layer that saves, displays and exports present: the result layer if there is one (as an
    /// image layer), otherwise the composite of the visible layers</summary>
    public static ImageLayer Result(LayerStack stack)
    {
        var result = stack.Find(stack.ResultLayerName);
        // A result layer without pixels is ignored and the composite is used instead.
        if (result is { HasPixels: true })
        {
            return result.Kind == LayerKind.Image
                ? result
                : FromRgba(result.Name, stack, ToRgba(result));
        }
        return FromRgba("Result", stack, Compose(stack));
    }

    public static byte[] EncodePng(ImageLayer layer) => EncodeRgba(ToRgba(layer), layer.Width, layer.Height);

    public static byte[] EncodePng(LayerStack stack) => EncodeRgba(Compose(stack), stack.Width, stack.Height);

    /// <summary>
    /// Encodes the straight W×H×4 RGBA a layer produces as PNG.
    /// </summary>
    public static byte[] EncodeRgba(byte[] rgba, int width, int height)
    {
        using var output = new MemoryStream();
        // The buffer must hold exactly width × height × 4 bytes in straight RGBA order.
        using var pixels = Image.LoadPixelData<Rgba32>(rgba, width, height);
        pixels.SaveAsPng(output);
        return output.ToArray();
    }

    /// <summary>A W×H×4 RGBA layer as a single image layer: RGB plus an alpha plane where anything is not opaque</summary>
    public static ImageLayer FromRgba(string name, LayerStack stack, byte[] rgba)
    {
        var n = stack.Width * stack.Height;
        var rgb = new byte[n * 3];
        var alpha = new byte[n];
        var opaque = true;
        for (var i = 0; i < n; i++)
        {
            rgb[i*3] = rgba[i*4]; rgb[i*3+1] = rgba[i*4+1]; rgb[i*3+2] = rgba[i*4+2];
            alpha[i] = rgba[i*4+3];
            opaque &= alpha[i] == 255;
        }
        // The alpha plane is dropped when every pixel is opaque, matching how image layers without
        // alpha are read.
        return ImageLayer.FromImage(name, stack.Width, stack.Height, rgb, opaque ? null : alpha);
    }

    /// <summary>One channel only. Downward blending: what is below goes in first.</summary>
    private static double Blend(LayerBlendMode mode, double below, double above) => mode switch
    {
        LayerBlendMode.Multiply => below * above,
        LayerBlendMode.Screen => 1 - (1 - below) * (1 - above),
        LayerBlendMode.Overlay => below < 0.5 ? 2 * below * above : 1 - 2 * (1 - below) * (1 - above),
        _ => above
    };

    /// <summary>A stable, well-spread colour per label - golden-angle hues, clear of the near-black ramp end</summary>
    private static (byte R, byte G, byte B) LabelColor(int label)
    {
        // Hues step by about 137.5 degrees, so consecutive labels land far apart on the wheel;
        // label 1 gives hue 137.5, label 2 gives 275.0.
        var (r, g, b) = HueToRgb(label * 137.508 % 360.0, 0.65, 0.55);
        return ((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }

    private static (double R, double G, double B) HueToRgb(double hue, double saturation, double lightness)
    {
        var chroma = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        // Standard HSL conversion; with lightness 0.55 and saturation 0.65 every label colour
        // stays away from black and white.
        var x = chroma * (1 - Math.Abs(hue / 60 % 2 - 1));
        var m = lightness - chroma / 2;
        var (rr, gg, bb) = hue switch
        {
            < 60 => (chroma, x, 0.0),
            < 120 => (x, chroma, 0.0),
            < 180 => (0.0, chroma, x),
            < 240 => (0.0, x, chroma),
            < 300 => (x, 0.0, chroma),
            _ => (chroma, 0.0, x)
        };
        return (rr + m, gg + m, bb + m);
    }

    /// <summary>Lower and span of a plane, over its non-NaN values</summary>
    private static (float lo, float span) ValueRange(float[] values)
    {
        var lo = float.MaxValue;
        var hi = float.MinValue;
        foreach (var v in values)
        {
            if (float.IsNaN(v)) continue;
            lo = Math.Min(lo, v);
            hi = Math.Max(hi, v);
        }
        // With no non-NaN values, or all values equal, the span is 0, which the heatmap path turns
        // into black.
        return hi > lo ? (lo, hi - lo) : (lo, 0f);
    }
}
