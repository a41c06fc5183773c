using System.Collections.Generic;

namespace Jalsavo.Vault.PdfReporting.Templates;

/// <summary>
/// Well-known section keys. Custom sections are allowed — they only need to line up
/// with the enabled keys supplied to the renderer.
/// </summary>
public static class PdfSectionKeys
{
    /// <summary>
    /// Keys are plain lowercase strings matched against the renderer's enabled keys, so renaming
    /// one breaks saved section lists that use it.
    /// </summary>
    public const string Cover   = "cover";
    public const string Meta    = "meta";
    public const string Metrics = "metrics";
    public const string Charts  = "charts";
    public const string Images  = "images";

    /// <summary>All predefined keys, in default order.</summary>
    public static readonly string[] All = [ Cover, Meta, Metrics, Charts, Images ];
}

/// <summary>
/// Toggles and per-section options for one report section. Order is carried by the
/// list itself.
/// </summary>
/// <param name="Key">Section key (see <see cref="PdfSectionKeys" />) or a custom section id.</param>
/// <param name="Enabled">Whether the section is included in the output.</param>
/// <param name="Columns">Grid columns for card-grid sections (metrics/charts/images).</param>
public record PdfSectionConfig()
{
    /// <summary>
    /// Required so every entry names its section; duplicate keys are not rejected here.
    /// </summary>
    public required string Key { get; init; }
    /// <summary>
    /// Disabled entries stay in the list, keeping their position if re-enabled later.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Grid columns; used by card-grid sections.</summary>
    public int Columns { get; init; } = 1;

    /// <summary>Default section list with the metrics included in default order.</summary>
    public static List<PdfSectionConfig> Defaults() =>
        [
            new() { Key = PdfSectionKeys.Cover },
            new() { Key = PdfSectionKeys.Meta },
            new() { Key = PdfSectionKeys.Metrics,
                    Columns = 2 },
            new() { Key = PdfSectionKeys.Charts, Columns = 1 },
            new() { Key = PdfSectionKeys.Images,
                    Columns = 3 }
        ];
}
