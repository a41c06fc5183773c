using System.Collections.Generic;

namespace Jalsavo.Vault.PdfReporting.Templates;

/// <summary>
/// A named content preset — explicit ordered lists of metric / chart ids for report sections.
/// </summary>
public record PdfContentPreset()
{
    /// <summary>Ordered status ids for the metrics section.</summary>
    public List<string> MetricIds { get; init; } = [];

    /// <summary>Ordered metadata keys for the data (bar/line chart) section.</summary>
    public List<string> ChartKeys { get; init; } = [];

    /// <summary>Ordered image keys for the images section.</summary>
    public List<string> ImageKeys { get; init; } = [];
}
