using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;

namespace Zalralix.NativeCore.Services;

/// <summary>A photo can be arbitrarily large; it is scaled down to at most <see cref="MaxSide"/> on either side,
/// which is still above the model's 224 px input.</summary>
public static class ModelInputImage
{
    public const int MaxSide = 512;

    /// <summary>Returns the PNG bytes, scaled down when larger than <see cref="MaxSide"/> on either side.</summary>
    public static byte[] Fit(byte[] png)
    {
        // Identify reads only the header, so an image already within bounds is returned unchanged
        // without decoding.
        var originalSize = Image.Identify(png);
        if (originalSize.Width <= MaxSide && originalSize.Height <= MaxSide)
            return png;

        using var image = Image.Load(png);
        // The longer side becomes MaxSide and the aspect ratio is kept: 2000x1000 scales by 0.256
        // to 512x256.
        var scale = (double)MaxSide / Math.Max(image.Width, image.Height);
        // Math.Max(1, ...) keeps a very thin image from rounding to a zero-pixel side.
        image.Mutate(context => context.Resize(Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale))));

        using var buffer = new MemoryStream();
        image.Save(buffer, new PngEncoder());
        return buffer.ToArray();
    }
}
