/*
 * Turns a template package into a flat, mutable draft and back again. FromPackage flattens the
 * nested tokens, logo, page and header/footer settings into properties and copies the section list
 * and both dictionaries, so edits to the draft leave the source package's collections untouched.
 * ToPackage rebuilds the nested template objects from the current property values and drops blank
 * CSS and blank HTML overrides along the way. The expected order is FromPackage, then edits, then
 * ToPackage; IsBuiltIn is set only on load and is not carried into the saved package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalsavo.Vault.PdfReporting.Templates;

namespace PdfEditor;

/// <summary>
/// In-memory representation of a PDF template package being edited. Form fields can mutate it
/// freely and it is converted back into a package when saved.
/// </summary>
public class PdfTemplateDraft
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsBuiltIn { get; set; }

    public string AccentColor { get; set; } = "";
    public string TextColor { get; set; } = "";
    public string MutedColor { get; set; } = "";
    public string TableHeaderBackground { get; set; } = "";
    public string TableStripeBackground { get; set; } = "";
    public string FontFamily { get; set; } = "";
    public double BaseFontSizePt { get; set; }

    public string? LogoAssetName { get; set; }
    public PdfAlignment LogoPosition { get; set; }
    public double LogoWidthMm { get; set; }

    public HeaderFooterDraft Header { get; set; } = new();
    public HeaderFooterDraft Footer { get; set; } = new();

    /// <summary>
    /// Only a draft built with new starts as A4; FromPackage always replaces this with the
    /// package's own format.
    /// </summary>
    public string PageFormat { get; set; } = "A4";
    public bool Landscape { get; set; }
    public double MarginTopMm { get; set; }
    public double MarginBottomMm { get; set; }
    public double MarginLeftMm { get; set; }
    public double MarginRightMm { get; set; }

    public List<SectionDraft> Sections { get; set; } = [];
    public bool EachMeasurementOnNewPage { get; set; }

    public string? CustomCss { get; set; }
    /// <summary>
    /// Keys use the default case-sensitive comparer, both here and after FromPackage copies the
    /// template's overrides.
    /// </summary>
    public Dictionary<string, string> HtmlOverrides { get; set; } = [];

    public PdfContentPreset DefaultContent { get; set; }

    /// <summary>
    /// Asset names match case-insensitively, so "Logo.png" and "LOGO.PNG" are the same entry; a
    /// second add under another casing replaces the first.
    /// </summary>
    public Dictionary<string, byte[]> Assets { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The isBuiltIn flag comes from the caller, not from the package. Sections are copied into new
    /// SectionDraft objects, and the overrides and assets into new dictionaries. The asset byte
    /// arrays themselves are shared with the package, not cloned.
    /// </summary>
    public static PdfTemplateDraft FromPackage(PdfTemplatePackage package, bool isBuiltIn = false)
    {
        var template = package.Template;
        return new PdfTemplateDraft
        {
            Id = template.Id,
            Name = template.Name,
            IsBuiltIn = isBuiltIn,
            AccentColor = template.Tokens.AccentColor,
            TextColor = template.Tokens.TextColor,
            MutedColor = template.Tokens.MutedColor,
            TableHeaderBackground = template.Tokens.TableHeaderBackground,
            TableStripeBackground = template.Tokens.TableStripeBackground,
            FontFamily = template.Tokens.FontFamily,
            BaseFontSizePt = template.Tokens.BaseFontSizePt,
            LogoAssetName = template.Logo.AssetName,
            LogoPosition = template.Logo.Position,
            LogoWidthMm = template.Logo.WidthMm,
            Header = FromConfig(template.Header),
            Footer = FromConfig(template.Footer),
            PageFormat = template.Page.Format,
            Landscape = template.Page.Landscape,
            MarginTopMm = template.Page.MarginTopMm,
            MarginBottomMm = template.Page.MarginBottomMm,
            MarginLeftMm = template.Page.MarginLeftMm,
            MarginRightMm = template.Page.MarginRightMm,
            Sections = template.Sections.Select(s => new SectionDraft { Key = s.Key, Enabled = s.Enabled, Columns = s.Columns }).ToList(),
            EachMeasurementOnNewPage = template.EachMeasurementOnNewPage,
            CustomCss = template.CustomCss,
            HtmlOverrides = new Dictionary<string, string>(template.HtmlOverrides),
            DefaultContent = template.DefaultContent,
            Assets = new Dictionary<string, byte[]>(package.Assets, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Builds new nested objects on each call. CustomCss of "   " is saved as null, and an override
    /// pair such as ("footer", "") is left out while ("footer", "&lt;p/&gt;") is kept. Assets go
    /// into a fresh case-insensitive dictionary, so later changes to the draft's asset set do not
    /// reach the returned package.
    /// </summary>
    public PdfTemplatePackage ToPackage()
    {
        return new PdfTemplatePackage
        {
            Template = new PdfTemplate
            {
                Id = Id,
                Name = Name,
                Tokens = new PdfTemplateTokens
                {
                    AccentColor = AccentColor,
                    TextColor = TextColor,
                    MutedColor = MutedColor,
                    TableHeaderBackground = TableHeaderBackground,
                    TableStripeBackground = TableStripeBackground,
                    FontFamily = FontFamily,
                    BaseFontSizePt = BaseFontSizePt
                },
                Logo = new PdfLogoConfig
                {
                    AssetName = LogoAssetName,
                    Position = LogoPosition,
                    WidthMm = LogoWidthMm
                },
                Header = ToConfig(Header),
                Footer = ToConfig(Footer),
                Page = new PdfPageSetup
                {
                    Format = PageFormat,
                    Landscape = Landscape,
                    MarginTopMm = MarginTopMm,
                    MarginBottomMm = MarginBottomMm,
                    MarginLeftMm = MarginLeftMm,
                    MarginRightMm = MarginRightMm
                },
                Sections = Sections.Select(s => new PdfSectionConfig { Key = s.Key, Enabled = s.Enabled, Columns = s.Columns }).ToList(),
                EachMeasurementOnNewPage = EachMeasurementOnNewPage,
                CustomCss = string.IsNullOrWhiteSpace(CustomCss) ? null : CustomCss,
                HtmlOverrides = HtmlOverrides.Where(pair => !string.IsNullOrWhiteSpace(pair.Value)).ToDictionary(pair => pair.Key, pair => pair.Value),
                DefaultContent = DefaultContent
            },
            Assets = new Dictionary<string, byte[]>(Assets, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Copies each header/footer property one by one; a property added to the config or the draft
    /// must be added here and in ToConfig, or it is lost on the round trip.
    /// </summary>
    private static HeaderFooterDraft FromConfig(PdfHeaderFooterConfig config)
        => new() { Show = config.Show, LeftText = config.LeftText, CenterText = config.CenterText, RightText = config.RightText };

    private static PdfHeaderFooterConfig ToConfig(HeaderFooterDraft draft)
        => new() { Show = draft.Show, LeftText = draft.LeftText, CenterText = draft.CenterText, RightText = draft.RightText };

    /// <summary>
    /// Editable copy of one header or footer row, with text for the left, center and right slots.
    /// </summary>
    public class HeaderFooterDraft
    {
        public bool Show { get; set; }
        public string LeftText { get; set; } = "";
        public string CenterText { get; set; } = "";
        public string RightText { get; set; } = "";
    }

    /// <summary>
    /// Editable copy of one section entry; FromPackage and ToPackage map all three properties
    /// directly.
    /// </summary>
    public class SectionDraft
    {
        public string Key { get; set; } = "";
        public bool Enabled { get; set; }
        /// <summary>
        /// No range is checked here; any integer, including zero or a negative value, is written
        /// back unchanged by ToPackage.
        /// </summary>
        public int Columns { get; set; }
    }
}

/// <summary>
/// Declared with no members and no base type.
/// </summary>
public class PdfEditorLoc;
