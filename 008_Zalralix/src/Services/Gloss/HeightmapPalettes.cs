namespace Zalralix.Services.Gloss;

/// <summary>
/// Named heightmap color palettes, lookup tables and their CSS/hex representations.
/// </summary>
public static class HeightmapPalettes
{
    // One colour stop of a gradient, offset expressed as a 0..1 fraction.
    public readonly record struct GradientStop(float Offset, byte R, byte G, byte B);

    // The palettes offered in the viewer, in keybinding order (1..N).
    public static IReadOnlyList<HeightmapPalette> All { get; } =
    [
        HeightmapPalette.GreyScale,
        HeightmapPalette.Rainbow,
        HeightmapPalette.Glacial,
        HeightmapPalette.Embers,
    ];

    /// <summary>
    /// Each palette's stops must run in ascending Offset order from 0 to 1, because Sample walks
    /// them in order and returns the first stop whose offset reaches t.
    /// </summary>
    private static readonly Dictionary<HeightmapPalette, GradientStop[]> Stops = new()
    {
        // Grey scale: a plain black -> white ramp.
        [HeightmapPalette.GreyScale] =
        [
            new GradientStop(0.0f, 0, 0, 0),
            new GradientStop(1.0f, 255, 255, 255),
        ],

        // Rainbow: white -> violet -> blue -> green -> yellow -> orange -> red.
        [HeightmapPalette.Rainbow] =
        [
            new GradientStop(0.0f, 255, 255, 255),
            new GradientStop(0.143f, 112, 54, 157),
            new GradientStop(0.286f, 75, 54, 157),
            new GradientStop(0.429f, 72, 125, 231),
            new GradientStop(0.572f, 121, 195, 20),
            new GradientStop(0.715f, 250, 235, 54),
            new GradientStop(0.858f, 255, 165, 0),
            new GradientStop(1.0f, 232, 20, 22),
        ],

        // Glacial: deep blue -> teal -> green -> pale yellow.
        [HeightmapPalette.Glacial] =
        [
            new GradientStop(0.0f, 5, 5, 64),
            new GradientStop(0.1f, 5, 10, 71),
            new GradientStop(0.2f, 7, 28, 90),
            new GradientStop(0.3f, 9, 68, 118),
            new GradientStop(0.4f, 11, 139, 153),
            new GradientStop(0.5f, 13, 192, 139),
            new GradientStop(0.6f, 14, 232, 79),
            new GradientStop(0.7f, 65, 243, 45),
            new GradientStop(0.8f, 155, 245, 79),
            new GradientStop(0.9f, 211, 247, 107),
            new GradientStop(1.0f, 240, 249, 126),
        ],

        // Embers: black -> grey -> orange -> red-orange.
        [HeightmapPalette.Embers] =
        [
            new GradientStop(0.0f, 0, 0, 0),
            new GradientStop(0.33f, 105, 105, 105),
            new GradientStop(0.66f, 255, 165, 0),
            new GradientStop(1.0f, 255, 69, 0),
        ],
    };

    // Number of entries in the baked lookup table (a smooth 8-bit ramp).
    private const int LutSize = 256;

    // Luts are deterministic per palette, so bake them once.
    private static readonly Dictionary<HeightmapPalette, byte[]> LutCache = new();

    /// <summary>
    /// Applies a palette to normalised (0..1) heightmap values, returning 3 bytes (RGB) per value.
    /// </summary>
    public static byte[] ToRgb24(float[] normalized, HeightmapPalette palette)
    {
        // The LUT is fetched once per call, so the per-pixel loop does no locking and no gradient
        // interpolation.
        var lut = GetLut(palette);
        // The output is interleaved R,G,B with no alpha, so it is three times the input length; an
        // empty input gives an empty array.
        var rgb = new byte[normalized.Length * 3];
        for (var i = 0; i < normalized.Length; i++)
        {
            // Out-of-range inputs are clamped to 0..1 and the cast truncates, so the top entry is
            // hit only at exactly 1.0; for example 0.5 gives (int)127.5 = 127, which is byte
            // offset 381.
            var index = (int)(Math.Clamp(normalized[i], 0f, 1f) * (LutSize - 1)) * 3;
            rgb[i * 3] = lut[index];
            rgb[i * 3 + 1] = lut[index + 1];
            rgb[i * 3 + 2] = lut[index + 2];
        }
        return rgb;
    }

    /// <summary>
    /// This emits one lowercase hex colour per stop and drops the offsets, so the colours are only
    /// spaced evenly where the stops themselves are.
    /// </summary>
    public static string[] ToHexColors(HeightmapPalette palette)
        => [.. Stops[palette].Select(stop => $"#{stop.R:x2}{stop.G:x2}{stop.B:x2}")];

    // Preference key for remembering the user's last palette per metric.
    public static string PreferenceKey(string metricId) => "Heightmap.Palette." + metricId;

    /// <summary>CSS <c>linear-gradient()</c> string, used to preview the palette in the UI.</summary>
    public static string ToCssGradient(HeightmapPalette palette, string direction = "to right")
    {
        // The percentage is formatted with the invariant culture so the CSS keeps a '.' decimal
        // under any UI culture; 0.143 becomes "14.3%".
        var stops = Stops[palette].Select(
            stop => $"#{stop.R:x2}{stop.G:x2}{stop.B:x2} {(stop.Offset * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%");
        return $"linear-gradient({direction}, {string.Join(", ", stops)})";
    }

    /// <summary>3 bytes per LUT entry; index = normalized value * (LutSize - 1).</summary>
    private static byte[] GetLut(HeightmapPalette palette)
    {
        // The lock guards a plain Dictionary shared by all callers; baking happens inside it, so
        // concurrent first requests build each LUT only once.
        lock (LutCache)
        {
            if (LutCache.TryGetValue(palette, out var cached))
                return cached;

            // An unknown palette value throws KeyNotFoundException here, as it does in ToHexColors
            // and ToCssGradient.
            var stops = Stops[palette];
            var lut = new byte[LutSize * 3];
            for (var i = 0; i < LutSize; i++)
            {
                // Entry i samples t = i / 255, so entry 0 is the first stop and entry 255 is the
                // last stop exactly.
                var t = i / (float)(LutSize - 1);
                var (r, g, b) = Sample(stops, t);
                lut[i * 3] = r;
                lut[i * 3 + 1] = g;
                lut[i * 3 + 2] = b;
            }
            LutCache[palette] = lut;
            return lut;
        }
    }

    // stops must be sorted by Offset ascending (required by the Stops table above).
    private static (byte R, byte G, byte B) Sample(GradientStop[] stops, float t)
    {
        // Values below the first offset take the first colour.
        if (t <= stops[0].Offset)
            return (stops[0].R, stops[0].G, stops[0].B);

        for (var i = 1; i < stops.Length; i++)
        {
            if (t <= stops[i].Offset)
            {
                var a = stops[i - 1];
                var b = stops[i];
                // Segments of zero width never divide here, because an equal offset would already
                // have matched at i-1 or at the first-stop check.
                var f = (t - a.Offset) / (b.Offset - a.Offset);
                return (Lerp(a.R, b.R, f), Lerp(a.G, b.G, f), Lerp(a.B, b.B, f));
            }
        }

        // Reached only when t is above the last offset, which is 1.0 in every table, so it acts as
        // a fallback.
        var last = stops[^1];
        return (last.R, last.G, last.B);
    }

    private static byte Lerp(byte from, byte to, float t)
        => (byte)Math.Clamp((int)Math.Round(from + (to - from) * t), 0, 255);
}
