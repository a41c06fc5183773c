/*
 * Persisted marks tied to a measurement, each holding an identifier, optional source, kind, label
 * and a list of X/Y points.
 */
using System.Collections.Generic;

namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// A persisted user-visible analytic mark render.
/// </summary>
public record StoredImageLabMark
{
    public required string Id { get; set; }
    public required string MeasurementId { get; set; }
    public string? SourceId { get; set; }
    public string Kind { get; set; } = "point";
    public string Label { get; set; } = "";
    /// <summary>
    /// Starts as an empty list rather than null, so points can be appended directly.
    /// </summary>
    public List<StoredImageLabMarkPoint> Points { get; set; } = [];
}

public record StoredImageLabMarkPoint
{
    public double X { get; set; }
    public double Y { get; set; }
}
