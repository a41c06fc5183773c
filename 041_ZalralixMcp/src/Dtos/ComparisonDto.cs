/*
 * Immutable record pairing a bundle identifier with read-only lists of metrics and measurements.
 */
using System.Collections.Generic;

namespace Zalralix.Mcp.Dtos;

public sealed record ComparisonDto(
    string BundleId,
    IReadOnlyList<MetricDto> Metrics,
    IReadOnlyList<MeasurementDto> Measurements);
