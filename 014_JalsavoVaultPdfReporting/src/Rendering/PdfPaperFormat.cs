namespace Jalsavo.Vault.PdfReporting.Rendering;

/// <summary>
/// Paper sizes of the formats a template can name ("A4", "Letter", "A3"), portrait.
/// </summary>
public static class PdfPaperFormat
{
    /// <summary>Width and height in millimetres; unknown names fall back to A4.</summary>
    public static (double WidthMm, double HeightMm) SizeMm(string? format) => format?.Trim().ToUpperInvariant() switch
    {
        "LETTER" => (215.9, 279.4),
        "A3" => (297, 420),
        _ => (210, 297)
    };
}
