using System;
using System.Collections.Generic;
using CompactMeasurement = Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Mcp.Dtos;

/// <remarks>
/// The provenance trail is carried as <c>ProvenanceChange</c> engine types.
/// </remarks>
public sealed record MeasurementDto(
    string Id,
    int Index,
    string Name,
    IReadOnlyList<ValueDto> Meta,
    IReadOnlyList<ValueDto> Data,
    IReadOnlyList<CompactMeasurement.ProvenanceChange>? History = null,
    string? SourceId = null);
