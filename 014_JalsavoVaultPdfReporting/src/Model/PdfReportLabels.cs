/*
 * Caption texts passed to report templates, each with an English default that callers can replace
 * on init.
 */
namespace Jalsavo.Vault.PdfReporting.Model;

public record PdfReportLabels
{
    public string Metrics { get; init; } = "Metrics";
    public string Metric { get; init; } = "Metric";
    public string Value { get; init; } = "Value";
    public string Charts { get; init; } = "Graphs";
    public string Images { get; init; } = "Images";
    public string GeneratedOn { get; init; } = "Generated on";
    public string Page { get; init; } = "Page";
    public string Of { get; init; } = "of";
}
