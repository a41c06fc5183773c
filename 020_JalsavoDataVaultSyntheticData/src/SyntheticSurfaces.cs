namespace Jalsavo.DataVault.SyntheticData;

/// <summary>
/// Generates deterministic height maps of painted surfaces from a seeded generator: smoothed noise
/// at a chosen wavelength, scaled to a chosen Sa in µm, over a 10 mm field.
/// </summary>
public static class SyntheticSurfaces
{
    public static readonly string[] OrangePeelClasses = ["fine", "medium", "coarse"];
    public static readonly string[] DefectClasses = ["clean", "crater", "bump", "scratch"];
    public static readonly string[] AmplitudeClasses = ["low", "medium", "high"];
    public static readonly string[] RoughnessClasses = ["smooth", "rough", "structured", "structured-rough"];

    /// <summary>The field of view every grid covers, so the pixel size is this divided by the size.</summary>
    private const double FieldMillimetres = 10.0;

    /// <summary>
    /// The class sets the structure wavelength, as a share of the field; the amplitude is drawn
    /// alike for all classes, so only the wavelength tells them apart.
    /// </summary>
    public static HeightGrid OrangePeel(string label, int size, Random random)
    {
        var wavelength = label switch
        {
            "fine" => 0.02,
            "medium" => 0.05,
            "coarse" => 0.12,
            _ => throw new ArgumentException("Unknown orange peel class " + label, nameof(label))
        };
        return Grid(size, Field(size, size * wavelength, Uniform(random, 0.6, 1.2), random));
    }

    /// <summary>
    /// A fine orange peel with one defect: a crater or bump of a few tenths of a millimetre, or a
    /// straight scratch across the field; "clean" has none.
    /// </summary>
    public static HeightGrid Defect(string label, int size, Random random)
    {
        if (!DefectClasses.Contains(label)) throw new ArgumentException("Unknown defect class " + label, nameof(label));
        var heights = Field(size, size * 0.02, Uniform(random, 0.3, 0.6), random);
        var cx = Uniform(random, 0.25, 0.75) * size;
        var cy = Uniform(random, 0.25, 0.75) * size;
        var radius = Uniform(random, 0.02, 0.05) * size;
        var depth = Uniform(random, 4, 8);
        var angle = Uniform(random, 0, Math.PI);
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var distance = label == "scratch"
                    // Distance from the line through the centre at the drawn angle; the scratch is
                    // a quarter as wide as a crater.
                    ? Math.Abs((x - cx) * Math.Sin(angle) - (y - cy) * Math.Cos(angle)) * 4
                    : Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                var shape = Math.Exp(-(distance * distance) / (2 * radius * radius));
                heights[y * size + x] += (float)(label switch
                {
                    "crater" or "scratch" => -depth * shape,
                    "bump" => depth * shape,
                    _ => 0
                });
            }
        }
        return Grid(size, heights);
    }

    /// <summary>One structure wavelength for all classes; the class sets only the Sa, about 0.3, 1 or 3 µm.</summary>
    public static HeightGrid AmplitudeOnly(string label, int size, Random random)
    {
        var sa = label switch
        {
            "low" => 0.3,
            "medium" => 1.0,
            "high" => 3.0,
            _ => throw new ArgumentException("Unknown amplitude class " + label, nameof(label))
        };
        return Grid(size, Field(size, size * 0.05, sa * Uniform(random, 0.8, 1.2), random));
    }

    /// <summary>
    /// A long-wave structure and a short-wave roughness, each either present or faint, so the four
    /// classes are their combinations.
    /// </summary>
    public static HeightGrid StructureAndRoughness(string label, int size, Random random)
    {
        var (structure, roughness) = label switch
        {
            "smooth" => (0.1, 0.05),
            "rough" => (0.1, 0.6),
            "structured" => (1.5, 0.05),
            "structured-rough" => (1.5, 0.6),
            _ => throw new ArgumentException("Unknown roughness class " + label, nameof(label))
        };
        var longWave = Field(size, size * 0.1, structure * Uniform(random, 0.8, 1.2), random);
        var shortWave = Field(size, 1.0, roughness * Uniform(random, 0.8, 1.2), random);
        for (var i = 0; i < longWave.Length; i++)
        {
            longWave[i] += shortWave[i];
        }
        return Grid(size, longWave);
    }

    /// <summary>A standard normal value, by the Box–Muller transform; 1 − NextDouble keeps the logarithm finite.</summary>
    public static double Gaussian(Random random) =>
        Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());

    /// <summary>A value drawn evenly from min (included) to max (excluded).</summary>
    public static double Uniform(Random random, double min, double max) => min + random.NextDouble() * (max - min);

    /// <summary>
    /// Blurs a row-major field with a gaussian of the given sigma in pixels, rows then columns,
    /// holding the edge values beyond the borders; a sigma below 0.1 returns a copy.
    /// </summary>
    public static float[] GaussianBlur(float[] values, int width, int height, double sigma)
    {
        if (sigma < 0.1) return (float[])values.Clone();
        var radius = (int)Math.Ceiling(sigma * 3);
        var kernel = new double[radius * 2 + 1];
        for (var i = -radius; i <= radius; i++)
        {
            kernel[i + radius] = Math.Exp(-(i * i) / (2 * sigma * sigma));
        }
        var sum = kernel.Sum();
        for (var i = 0; i < kernel.Length; i++)
        {
            kernel[i] /= sum;
        }

        var rows = new float[values.Length];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                double value = 0;
                for (var k = -radius; k <= radius; k++)
                {
                    value += kernel[k + radius] * values[y * width + Math.Clamp(x + k, 0, width - 1)];
                }
                rows[y * width + x] = (float)value;
            }
        }
        var result = new float[values.Length];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                double value = 0;
                for (var k = -radius; k <= radius; k++)
                {
                    value += kernel[k + radius] * rows[Math.Clamp(y + k, 0, height - 1) * width + x];
                }
                result[y * width + x] = (float)value;
            }
        }
        return result;
    }

    /// <summary>White noise blurred to the wavelength, shifted to a zero mean and scaled to the Sa in µm.</summary>
    private static float[] Field(int size, double sigma, double sa, Random random)
    {
        var noise = new float[size * size];
        for (var i = 0; i < noise.Length; i++)
        {
            noise[i] = (float)Gaussian(random);
        }
        var field = GaussianBlur(noise, size, size, sigma);
        var mean = field.Average();
        var current = field.Average(value => Math.Abs(value - mean));
        // A flat field cannot be scaled to any Sa, so it stays flat.
        var scale = current > 0 ? sa / current : 0;
        for (var i = 0; i < field.Length; i++)
        {
            field[i] = (float)((field[i] - mean) * scale);
        }
        return field;
    }

    private static HeightGrid Grid(int size, float[] heights) => new(size, size, heights, FieldMillimetres / size);
}
