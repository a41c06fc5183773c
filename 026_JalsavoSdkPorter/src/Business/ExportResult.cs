/*
 * Holds the outcome of exporting one measurement. The exporter returns a sequence of these
 * alongside the bytes or JSON it produced. Successful defaults to false until it is set.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalsavo.Sdk.Porter.Business;

public record ExportResult
{
    public ExportResult()
    {
    }

    /// <summary>
    /// SetsRequiredMembers lets callers of this copy constructor skip setting
    /// MeasurementIdentifier, because it is assigned here.
    /// </summary>
    [SetsRequiredMembers]
    protected ExportResult(ExportResult original)
    {
        MeasurementIdentifier = original.MeasurementIdentifier;
        Successful = original.Successful;
        Exception = original.Exception;
        ErrorMessage = original.ErrorMessage;
    }

    public required string MeasurementIdentifier { get; init; }
    public bool Successful { get; set; }
    public Exception? Exception { get; set; }
    public string? ErrorMessage { get; set; }
}
