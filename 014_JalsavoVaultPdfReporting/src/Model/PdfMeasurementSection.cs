namespace Jalsavo.Vault.PdfReporting.Model;

/// <summary>
/// One measurement (page-break separated in the rendered report): metadata, big numbers, and charts.
/// </summary>
public record PdfMeasurementSection
{
    public required string Title { get; init; }

    /// <summary>Small key/value pairs shown in the section header (timestamps, instrument, etc.).</summary>
    public List<PdfKeyValue> Meta { get; init; } = new();

    /// <summary>
    /// Each value keeps its own unit string; nothing converts or checks units.
    /// </summary>
    public List<PdfMetricValue> Metrics { get; init; } = new();

    /// <summary>
    /// Each chart's options JSON is passed as given; its height defaults to 75 mm.
    /// </summary>
    public List<PdfChart> Charts { get; init; } = new();

    /// <summary>Freeform picture blocks shown in this section (e.g. camera captures), in order after the charts.</summary>
    public List<PdfImage> Images { get; init; } = new();
}
