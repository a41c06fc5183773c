/*
 * Records one measurement's import outcome; only ErrorMessage is optional and may stay null.
 */
namespace Jalsavo.ElementsHub.Endpoints.Measurements;

public record ImportResultV1Dto
{
    public required string MeasurementIdentifier { get; init; }

    public required bool Successful { get; init; }

    public string? ErrorMessage { get; init; }
}
