/*
 * Holds the outcome of importing one measurement, as listed in the Results of an ImportPayload.
 * Successful stays false until it is set, and the error fields stay null.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalsavo.Sdk.Porter.Business;

public record ImportResult
{
    public ImportResult()
    {
    }

    /// <summary>
    /// SetsRequiredMembers lets callers of this copy constructor skip setting
    /// MeasurementIdentifier, because it is assigned here.
    /// </summary>
    [SetsRequiredMembers]
    protected ImportResult(ImportResult original)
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
