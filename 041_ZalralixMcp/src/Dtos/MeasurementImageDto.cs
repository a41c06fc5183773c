/*
 * Immutable record with a source, kind, image count and format list; label and unit may be null.
 */
using System.Collections.Generic;

namespace Zalralix.Mcp.Dtos;

public sealed record MeasurementImageDto(
    string Source,
    string? Label,
    string Kind,
    string? Unit,
    int ImageCount,
    IReadOnlyList<string> Formats);
