namespace Jalsavo.Vault.PdfReporting.Templates;

/// <summary>
/// Page configuration for PDF rendering.
/// </summary>
/// <param name="Format">Paper format: A4, Letter, or A3.</param>
/// <param name="Landscape">Render in landscape orientation.</param>
/// <param name="MarginTopMm">Top page margin in millimetres.</param>
/// <param name="MarginBottomMm">Bottom page margin in millimetres.</param>
/// <param name="MarginLeftMm">Left page margin in millimetres.</param>
/// <param name="MarginRightMm">Right page margin in millimetres.</param>
public record PdfPageSetup()
{
    /// <summary>
    /// Paper size for PDF output. Valid values: "A4", "Letter", "A3".
    /// </summary>
    public string Format { get; init; } = "A4";

    /// <summary>
    /// Landscape swaps the paper's width and height; the margins below keep their named sides.
    /// </summary>
    public bool Landscape { get; init; } = false;

    /// <summary>
    /// Top and bottom defaults differ (22 mm vs 18 mm), leaving more room above the header band
    /// than below the footer.
    /// </summary>
    public double MarginTopMm    { get; init; } = 22;
    public double MarginBottomMm { get; init; } = 18;
    /// <summary>
    /// With defaults, A4 portrait (210 mm wide) leaves 210 - 16 - 16 = 178 mm of content width.
    /// </summary>
    public double MarginLeftMm   { get; init; } = 16;
    public double MarginRightMm  { get; init; } = 16;
}
