using System.Text.Json;
using System.Text.Json.Serialization;
using Zalralix.Analysis;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.SolneLia.Business.Colour;

namespace Zalralix.Services.Analysis;

/// <summary>The settings the Colorimetry extension keeps in its own configuration bag.</summary>
public static class ColourConditionsSettings
{
    /// <summary>The extension these settings belong to.</summary>
    public const string ExtensionId = "jalsavo.colour.colorimetry";

    /// <summary>
    /// Every condition set to compute, in the order given. An empty list reads as one of
    /// <see cref="ColourConditions.Default"/>. Conditions whose illuminant is not found in the CIE
    /// tables are dropped.
    /// </summary>
    public static IReadOnlyList<ColourConditions> Read(ExtensionConfiguration configuration)
    {
        // Labels that fail to parse or name an unknown illuminant become null and are filtered
        // out; the illuminant is rewritten to the table's own name, and duplicates by label keep
        // the first.
        IReadOnlyList<ColourConditions> conditions =
        [
            .. configuration.Read<Settings>().Conditions
                .Select(label => ColourConditions.TryParse(label, out var entry)
                    && CieTables.Illuminant(entry.Illuminant) is { } illuminant
                    ? entry with { Illuminant = illuminant.Name }
                    : null)
                .OfType<ColourConditions>()
                .DistinctBy(entry => entry.Label)
        ];

        // Callers index [0], so the list must never come back empty.
        return conditions is [] ? [ColourConditions.Default] : conditions;
    }

    /// <summary>The CAM16 viewing conditions to compute, or null when CAM16 is not requested.</summary>
    public static Cam16Preset? ReadCam16(ExtensionConfiguration configuration)
    {
        var id = configuration.Read<Settings>().Cam16;
        // An id matching no preset also yields null, so a stale setting reads as CAM16 not
        // requested.
        return id is null ? null : Cam16Presets.FirstOrDefault(preset => preset.Id == id);
    }

    /// <summary>Shapes a choice of conditions as the configuration bag keeps them.</summary>
    public static string ToJson(IEnumerable<ColourConditions> conditions, Cam16Preset? cam16 = null)
        => JsonSerializer.Serialize(
            new Settings { Conditions = [.. conditions.Select(entry => entry.Label).Distinct()], Cam16 = cam16?.Id },
            WriteOptions);

    /// <summary>The conditions the charts, tolerances and widgets read - the first of the configured set.</summary>
    public static ColourConditions Primary(IExtensionRegistry registry, MeasurementBundle? bundle)
        => bundle is not null && registry.Find(ExtensionId) is not null
            ? Read(registry.GetConfiguration(bundle, ExtensionId))[0]
            : ColourConditions.Default;

    /// <summary>The conditions to compute and store, or nothing when the choice is no longer active.</summary>
    public static async Task<IReadOnlyList<ColourConditions>> Computed(IExtensionRegistry registry, MeasurementBundle? bundle)
    {
        // Unlike Primary and Cam16, this looks only at extensions active for the bundle, so an
        // installed but inactive extension computes nothing.
        var active = (await registry.GetActiveExtensions(bundle)).FirstOrDefault(entry => entry.Extension.Info.Id == ExtensionId);

        return active is null ? [] : Read(active.Configuration);
    }

    /// <summary>The viewing conditions to compute, or null when CAM16 is not requested or no longer active.</summary>
    public static Cam16Preset? Cam16(IExtensionRegistry registry, MeasurementBundle? bundle)
        => bundle is not null && registry.Find(ExtensionId) is not null
            ? ReadCam16(registry.GetConfiguration(bundle, ExtensionId))
            : null;

    /// <remarks>
    /// A bright booth, office lighting and a dim room, in order of decreasing adapting luminance.
    /// </remarks>
    public static IReadOnlyList<Cam16Preset> Cam16Presets { get; } =
    [
        new("booth", "Light booth, 2000 lx (ISO 3664 P1)", 127.3, 20, Cam16Surround.Average, Discount: true),
        new("office", "Office, 500 lx", 31.8, 20, Cam16Surround.Average, Discount: false),
        new("dim", "Dim room, 64 lx", 4.1, 20, Cam16Surround.Dim, Discount: false),
    ];

    /// <summary>
    /// Leaving out a null cam16 keeps the stored JSON free of the key when CAM16 is off.
    /// </summary>
    static readonly JsonSerializerOptions WriteOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    sealed class Settings
    {
        [JsonPropertyName("cam16")]
        public string? Cam16 { get; set; }

        [JsonPropertyName("conditions")]
        public List<string> Conditions { get; set; } = [];
    }
}
