namespace Zalralix.Services.PdfExport;

/// <summary>
/// Caller-selected subset of a report's panels plus per-export knobs.
/// Metrics are keyed by <see cref="PdfMetricOption.Id"/>,
/// graphics by <see cref="PdfGraphicOption.Key"/>.
/// </summary>
public record PdfExportSelection
{
    /// <summary>
    /// Ids match case-sensitively under the default string comparer, and a duplicate id is stored
    /// once; both sets start empty rather than null.
    /// </summary>
    public HashSet<string> MetricIds { get; init; } = new();
    /// <summary>
    /// Keys must match PdfGraphicOption.Key exactly, not Id.
    /// </summary>
    public HashSet<string> GraphicKeys { get; init; } = new();

    /// <summary>
    /// Resolution cap for panels rasterised into the PDF. Defaults to 300.
    /// </summary>
    public int? MaxImageDpi { get; init; } = 300;

    /// <summary>
    /// JPEG quality for panels rasterised into the PDF. Defaults to 80.
    /// </summary>
    public int JpegQuality { get; init; } = 80;
}
