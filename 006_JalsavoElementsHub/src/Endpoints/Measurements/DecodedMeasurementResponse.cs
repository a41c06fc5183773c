/*
 * Bundles a file's name and size with its import results and measurement tuples; all four
 * properties are required, so every initializer must set each.
 */
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace Jalsavo.ElementsHub.Endpoints.Measurements;

public record DecodedMeasurementResponse
{
    public required string FileName { get; init; }

    public required long FileSize { get; init; }

    public required List<ImportResultV1Dto> ImportResults { get; init; }

    public required List<MeasurementComponentMetaTuple> Measurements { get; init; }
}
