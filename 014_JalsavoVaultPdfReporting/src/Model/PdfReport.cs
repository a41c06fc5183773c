namespace Jalsavo.Vault.PdfReporting.Model;

/// <summary>Immutable data contract describing a report to render.</summary>
public record PdfReport
{
    /// <summary>
    /// Supplies the title, subtitle and date used to expand header and footer tokens.
    /// </summary>
    public required PdfDocumentInfo Info { get; init; }

    public PdfReportLabels Labels { get; init; } = new();

    /// <summary>
    /// Sections render in list order; an empty list leaves only the title block.
    /// </summary>
    public List<PdfMeasurementSection> Measurements { get; init; } = new();
}

public record PdfDocumentInfo
{
    /// <summary>Title block content shown on the cover page.</summary>
    public required string Title { get; init; }

    /// <summary>Optional product/instrument name shown next to / below the title.</summary>
    public string? Subtitle { get; init; }

    /// <summary>Creation timestamp, typically local time.</summary>
    public required DateTime CreatedAt { get; init; }

    /// <summary>Key/value fields rendered in the title block (serial numbers, version info, etc.).</summary>
    public List<PdfCoverField> CoverFields { get; init; } = new();
}

/// <summary>
/// Group is a plain string, so fields sharing a group must spell it identically.
/// </summary>
public record PdfCoverField(string Group, string Label, string Value);
