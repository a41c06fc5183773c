/*
 * Describes a report template as records with init-only properties. A PdfTemplate needs only Id
 * and Name, and every other setting falls back to a default, so an initializer naming just those
 * two yields a complete design, as the default package does. Colours, font and logo settings sit
 * in nested records created fresh for each template.
 */
using System.Text.Json.Serialization;

// Shared template/profile design model: the template itself, its design tokens and its
// logo settings.

namespace Jalsavo.Vault.PdfReporting.Templates;

/// <summary>
/// A with-expression copies this record, but Sections and HtmlOverrides are reference types, so the
/// copy shares the same list and dictionary unless they are replaced.
/// </summary>
public record PdfTemplate
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public int SchemaVersion { get; init; } = 1;

    public PdfTemplateTokens Tokens { get; init; } = new();

    public PdfLogoConfig Logo { get; init; } = new();

    public PdfHeaderFooterConfig Header { get; init; } = PdfHeaderFooterConfig.DefaultHeader;

    public PdfHeaderFooterConfig Footer { get; init; } = PdfHeaderFooterConfig.DefaultFooter;

    public PdfPageSetup Page { get; init; } = new();

    public List<PdfSectionConfig> Sections { get; init; } = PdfSectionConfig.Defaults();

    public bool EachMeasurementOnNewPage { get; init; } = true;

    /// <summary>
    /// Starts as a new empty dictionary for each instance, so no overrides apply until entries are
    /// added.
    /// </summary>
    public Dictionary<string, string> HtmlOverrides { get; init; } = new();

    public string? CustomCss { get; init; }

    public PdfContentPreset? DefaultContent { get; init; }
}

// --- Design (flat-named tokens) ---

public record PdfTemplateTokens
{
    public string AccentColor { get; init; } = "#005BA7";
    public string TextColor { get; init; } = "#1A1A1A";
    public string MutedColor { get; init; } = "#6B7785";
    public string TableHeaderBackground { get; init; } = "#EFF3F7";
    public string TableStripeBackground { get; init; } = "#F8FAFC";
    public string FontFamily { get; init; } = "'Segoe UI', 'Inter', 'Roboto', 'Helvetica Neue', sans-serif";
    public double BaseFontSizePt { get; init; } = 10;
}

public record PdfLogoConfig
{
    /// <summary>Asset name, e.g. "logo.svg".</summary>
    public string? AssetName { get; init; }

    public PdfAlignment Position { get; init; } = PdfAlignment.Right;

    public double WidthMm { get; init; } = 45;
}
