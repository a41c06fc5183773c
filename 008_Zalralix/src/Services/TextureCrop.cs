using System.Globalization;

namespace Zalralix.Services;

/// <summary>
/// The field the texture metrics are computed over, in millimetres, carried with a trigger's
/// options.
///
/// A crop whose side lies outside the allowed range is rejected rather than clamped, so a
/// report never quotes a field other than the one it was computed over.
/// </summary>
public readonly record struct TextureCrop(double Width, double Height)
{
    /// <summary>The option keys the crop's sides are stored under.</summary>
    public const string WidthKey = "textureCropWidth";
    /// <summary>
    /// These keys are shared by the options dictionary and the trigger parameters, so renaming one
    /// breaks both round-trips.
    /// </summary>
    public const string HeightKey = "textureCropHeight";

    public const double MinimumSize = 1;
    public const double MaximumSize = 15;

    /// <summary>The square crop used unless another is chosen.</summary>
    public static TextureCrop Default { get; } = new(10, 10);

    /// <summary>The crops offered as presets.</summary>
    public static IReadOnlyList<TextureCrop> Presets { get; } = [Default, new TextureCrop(4, 4)];

    /// <summary>The metric groups the crop applies to.</summary>
    private static readonly HashSet<string> CroppedMetricGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cell",
        "Roughness",
        "Grit",
        "MicroPeaks"
    };

    public double Width { get; init; } = Width;
    public double Height { get; init; } = Height;

    /// <summary>Whether both sides lie within the allowed range.</summary>
    public bool IsValid => IsValidSize(Width) && IsValidSize(Height);

    /// <summary>
    /// Both ends are inclusive, so 1 and 15 are valid. NaN fails both comparisons and is therefore
    /// invalid.
    /// </summary>
    public static bool IsValidSize(double size) => size is >= MinimumSize and <= MaximumSize;

    /// <summary>
    /// Both keys must be declared by the trigger, and the profile needs at least one cropped metric
    /// group, compared case-insensitively.
    /// </summary>
    public static bool Applies(ElementsHubMeasurementTrigger trigger, ElementsHubMeasurementProfile profile) =>
        trigger is not null
        && profile is not null
        && Declares(trigger, WidthKey)
        && Declares(trigger, HeightKey)
        && profile.MetricGroupKeys.Any(CroppedMetricGroups.Contains);

    public static TextureCrop? FromOptions(IReadOnlyDictionary<string, string> options)
    {
        // Invariant culture matches ToOptions, so a value stored as "4.5" reads back the same
        // under any interface culture.
        if (options.TryGetValue(WidthKey, out string? widthText)
            && options.TryGetValue(HeightKey, out string? heightText)
            && double.TryParse(widthText, NumberStyles.Float, CultureInfo.InvariantCulture, out double width)
            && double.TryParse(heightText, NumberStyles.Float, CultureInfo.InvariantCulture, out double height))
        {
            TextureCrop crop = new(width, height);
            // An out-of-range crop comes back as null rather than clamped, the same as an
            // unparsable or missing one.
            return crop.IsValid ? crop : null;
        }
        return null;
    }

    public Dictionary<string, string> ToOptions() => new()
    {
        [WidthKey] = Width.ToString(CultureInfo.InvariantCulture),
        [HeightKey] = Height.ToString(CultureInfo.InvariantCulture)
    };

    public IReadOnlyList<ElementsHubParameter> ToParameters() =>
    [
        new ElementsHubParameter(WidthKey, Width),
        new ElementsHubParameter(HeightKey, Height)
    ];

    /// <summary>How the crop reads on a report, e.g. "10 × 10 mm" or "4 × 8 mm".</summary>
    public string Text =>
        $"{Width.ToString("0.##", CultureInfo.CurrentCulture)} × {Height.ToString("0.##", CultureInfo.CurrentCulture)} mm";

    private static bool Declares(ElementsHubMeasurementTrigger trigger, string key) =>
        trigger.Parameters.Any(parameter => parameter.Key == key);
}
