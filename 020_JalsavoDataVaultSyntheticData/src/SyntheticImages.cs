/*
 * Renders pixel buffers for synthetic surfaces and encodes them through SyntheticPng. Sparkle
 * builds an RGB image from a random base colour, blurred low-frequency mottling, per-pixel noise
 * and optional Gaussian glints. HillShade and HeightmapModelInput turn a HeightGrid into a shaded
 * RGB image and a normalised grayscale image. Both flip rows so that the grid's last row comes out
 * at the top. Every random value comes from the caller's Random, so the same seed gives the same
 * image.
 */
namespace Jalsavo.DataVault.SyntheticData;

/// <summary>Generates deterministic dependency-free PNG renderings of sample surfaces.</summary>
public static class SyntheticImages
{
    /// <summary>
    /// Lists the kind strings accepted by Sparkle's switch; any other string throws.
    /// </summary>
    public static readonly string[] SparkleClasses = ["solid", "fine-sparkle", "coarse-sparkle"];

    public static byte[] Sparkle(string kind, int width, int height, Random random)
    {
        // Hue spans the full circle, saturation is drawn from 0.3 to 0.8, and value from 0.25 to
        // 0.6.
        var (red, green, blue) = HsvToRgb(random.NextDouble() * 360, SyntheticSurfaces.Uniform(random, 0.3, 0.8), SyntheticSurfaces.Uniform(random, 0.25, 0.6));
        var base0 = new float[width * height];
        for (var i = 0; i < base0.Length; i++)
        {
            base0[i] = (float)SyntheticSurfaces.Gaussian(random);
        }
        base0 = SyntheticSurfaces.GaussianBlur(base0, width, height, width / 25.0);
        // Normalises the blurred field to a peak magnitude of 1. The 1e-6 floor avoids division by
        // zero on an all-zero field.
        var scale = 1.0 / Math.Max(1e-6, base0.Max(value => Math.Abs(value)));
        var continuous = SyntheticSurfaces.Uniform(random, 0.03, 0.12);
        var rgbFloat = new float[3][];
        for (var channel = 0; channel < 3; channel++)
        {
            rgbFloat[channel] = new float[width * height];
        }
        for (var i = 0; i < rgbFloat[0].Length; i++)
        {
            // Each pixel is the base colour scaled by 1, plus mottling of up to the drawn 3 to 12
            // percent, plus small per-pixel noise.
            var value = 1 + base0[i] * scale * continuous + SyntheticSurfaces.Gaussian(random) * 0.015;
            rgbFloat[0][i] = (float)(red * value);
            rgbFloat[1][i] = (float)(green * value);
            rgbFloat[2][i] = (float)(blue * value);
        }

        // The particle count scales with area: a 400 by 300 image gets 120000 / 220 = 545 fine
        // glints or 120000 / 2600 = 46 coarse ones.
        var (count, minSize, maxSize) = kind switch
        {
            "solid" => (0, 0.0, 0.0),
            "fine-sparkle" => (width * height / 220, 0.6, 1.3),
            "coarse-sparkle" => (width * height / 2600, 2.5, 4.5),
            _ => throw new ArgumentException("Unknown sparkle class " + kind, nameof(kind))
        };
        for (var particle = 0; particle < count; particle++)
        {
            var cx = random.NextDouble() * width;
            var cy = random.NextDouble() * height;
            var sigma = SyntheticSurfaces.Uniform(random, minSize, maxSize);
            var intensity = SyntheticSurfaces.Uniform(random, 0.4, 1);
            // The window reaches two sigma in each direction, clipped to the image; sigma 1.3
            // gives radius 3.
            var radius = (int)Math.Ceiling(sigma * 2);
            for (var y = Math.Max(0, (int)cy - radius); y < Math.Min(height, (int)cy + radius + 1); y++)
            {
                for (var x = Math.Max(0, (int)cx - radius); x < Math.Min(width, (int)cx + radius + 1); x++)
                {
                    // Distance is measured to the pixel centre, hence the 0.5 offset.
                    var distance = Math.Sqrt(Math.Pow(x + 0.5 - cx, 2) + Math.Pow(y + 0.5 - cy, 2));
                    var contribution = (float)(intensity * Math.Exp(-(distance * distance) / (2 * sigma * sigma)));
                    var index = y * width + x;
                    // Adding the same amount to all three channels pushes glints towards white,
                    // and sums above 1 saturate in ToByte.
                    rgbFloat[0][index] += contribution;
                    rgbFloat[1][index] += contribution;
                    rgbFloat[2][index] += contribution;
                }
            }
        }

        var bytes = new byte[width * height * 3];
        for (var i = 0; i < rgbFloat[0].Length; i++)
        {
            bytes[i * 3] = ToByte(rgbFloat[0][i]);
            bytes[i * 3 + 1] = ToByte(rgbFloat[1][i]);
            bytes[i * 3 + 2] = ToByte(rgbFloat[2][i]);
        }
        return SyntheticPng.Rgb(width, height, bytes);
    }

    public static byte[] HillShade(HeightGrid grid)
    {
        var heights = grid.Heights;
        // The 1e-6 floor keeps a perfectly flat grid from dividing by zero.
        var range = Math.Max(1e-6, heights.Max() - heights.Min());
        var bytes = new byte[grid.Columns * grid.Rows * 3];
        for (var row = 0; row < grid.Rows; row++)
        {
            var y = grid.Rows - 1 - row;
            for (var column = 0; column < grid.Columns; column++)
            {
                // These are central differences, clamped at the edges, so border pixels use a
                // one-sided step.
                var dzdx = heights[y * grid.Columns + Math.Min(grid.Columns - 1, column + 1)] - heights[y * grid.Columns + Math.Max(0, column - 1)];
                var dzdy = heights[Math.Max(0, y - 1) * grid.Columns + column] - heights[Math.Min(grid.Rows - 1, y + 1) * grid.Columns + column];
                // A flat area gives 0.5, which rounds to 128. Slopes are scaled by four times the
                // inverse height range and clamped to 0 to 255.
                var shade = ToByte((float)(0.5 + (dzdx + dzdy) / range * 4));
                var offset = (row * grid.Columns + column) * 3;
                bytes[offset] = bytes[offset + 1] = bytes[offset + 2] = shade;
            }
        }
        return SyntheticPng.Rgb(grid.Columns, grid.Rows, bytes);
    }

    public static byte[] HeightmapModelInput(HeightGrid grid)
    {
        var min = grid.Heights.Min();
        var range = Math.Max(1e-12f, grid.Heights.Max() - min);
        var bytes = new byte[grid.Columns * grid.Rows];
        for (var row = 0; row < grid.Rows; row++)
        {
            var y = grid.Rows - 1 - row;
            for (var column = 0; column < grid.Columns; column++)
            {
                // Heights map linearly onto 0 to 255: the lowest point becomes 0 and the highest
                // becomes 255.
                bytes[row * grid.Columns + column] = ToByte((grid.Heights[y * grid.Columns + column] - min) / range);
            }
        }
        return SyntheticPng.Gray(grid.Columns, grid.Rows, bytes);
    }

    private static byte ToByte(float value) => (byte)Math.Clamp((int)Math.Round(value * 255f), 0, 255);

    /// <summary>
    /// For hue 90, saturation 0.5 and value 0.4: chroma is 0.2, segment is 1.5 and x is 0.1. Case 1
    /// gives (0.1, 0.2, 0), and adding 0.2 yields (0.3, 0.4, 0.2).
    /// </summary>
    private static (double Red, double Green, double Blue) HsvToRgb(double hue, double saturation, double value)
    {
        var chroma = value * saturation;
        var segment = hue / 60;
        var x = chroma * (1 - Math.Abs((segment % 2) - 1));
        var (red, green, blue) = (int)segment switch
        {
            0 => (chroma, x, 0.0),
            1 => (x, chroma, 0.0),
            2 => (0.0, chroma, x),
            3 => (0.0, x, chroma),
            4 => (x, 0.0, chroma),
            _ => (chroma, 0.0, x)
        };
        var match = value - chroma;
        return (red + match, green + match, blue + match);
    }
}
