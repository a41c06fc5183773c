/*
 * Mutable result holding named numeric values computed for a measurement from a source metric,
 * plus optional error text.
 */
namespace Jalsavo.DataVault.Entities.Business.Topography;

public class TopographyResult
{
    public string? Identifier { get; set; }

    public string MeasurementId { get; set; } = "";

    public string SourceMetricId { get; set; } = "";

    public Dictionary<string, double> Values { get; set; } = new();

    /// <summary>
    /// Defaults to the UTC time at construction.
    /// </summary>
    public DateTimeOffset ComputedAt { get; set; } = DateTimeOffset.UtcNow;

    public int AlgorithmVersion { get; set; }

    public string? Error { get; set; }
}
