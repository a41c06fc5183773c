using System;
using System.Collections.Generic;
using System.IO;

namespace Jalsavo.Vault.PdfReporting.Templates;

/// <summary>
/// A logical PDF-report design: its <see cref="Template" /> (page setup, sections, theme
/// and text) plus any asset files (branding images, logos) it references by name. Assets
/// live with the design — not in a shared folder — and are embedded as data: URLs when the
/// body is rendered, so the design stays self-contained and relocatable.
///
/// <para>
/// Distinct from the final <b>PDF document</b>, which is a separate artifact produced by
/// rendering the design.
/// </para>
/// </summary>
public record PdfTemplatePackage()
{
    /// <summary>The design metadata: page setup, section list, theme and text.</summary>
    public required PdfTemplate Template { get; init; }

    /// <summary>
    /// Asset files the design references, keyed by file name (e.g. "brand.svg"): raw
    /// bytes. Asset keys are case-insensitive.
    /// </summary>
    public Dictionary<string, byte[]> Assets { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a data: URL for an asset's embedded bytes, or null if the asset is unknown.
    /// </summary>
    public string? GetAssetDataUrl(string? assetName) =>
        assetName != null && Assets.TryGetValue(assetName, out var data)
            ? $"data:{MimeTypeFor(assetName)};base64,{Convert.ToBase64String(data)}"
            : null;

    /// <summary>MIME type for a template asset file, derived from its extension.</summary>
    public static string MimeTypeFor(string fileName) =>
        Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "application/octet-stream"
        };
}
