/*
 * Immutable record for one page of a bundle's measurements, with the total and skip count beside
 * the list.
 */
using System.Collections.Generic;

namespace Zalralix.Mcp.Dtos;

public sealed record MeasurementsPageDto(
    string BundleId,
    int Total,
    int Skip,
    IReadOnlyList<MeasurementDto> Measurements)
{
    /// <summary>
    /// Filter and UnknownFields are init-only and stay null unless set in an initializer or
    /// with-expression.
    /// </summary>
    public string? Filter { get; init; }

    public IReadOnlyList<string>? UnknownFields { get; init; }
}
