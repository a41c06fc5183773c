using System.Threading;

namespace Zalralix.Porters;

/// <summary>
/// Handed to <see cref="PorterImporter.Import"/>. Collects the metrics, measurements and warnings an
/// importer finds, and carries a cancellation token.
/// </summary>
public sealed class PorterImportContext
{
    /// <summary>
    /// Ordinal comparison, so "Temp" and "temp" are two different metrics.
    /// </summary>
    private readonly Dictionary<string, PorterMetric> _metrics = new(StringComparer.Ordinal);
    private readonly List<PorterMeasurement> _measurements = [];
    private readonly List<string> _warnings = [];

    public PorterImportContext(CancellationToken cancellationToken = default)
    {
        CancellationToken = cancellationToken;
    }

    public CancellationToken CancellationToken { get; }

    public IReadOnlyCollection<PorterMetric> Metrics => _metrics.Values;

    public IReadOnlyList<PorterMeasurement> Measurements => _measurements;

    public IReadOnlyList<string> Warnings => _warnings;

    /// <summary>
    /// Returns the metric with this id, defining it on first use.
    /// </summary>
    public PorterMetric Metric(string id, string name, PorterValueType type = PorterValueType.Number, string? unit = null)
    {
        // On a repeat id the stored metric comes back unchanged; the name, type and unit passed
        // this time are ignored.
        if (_metrics.TryGetValue(id, out var existing)) return existing;
        var metric = new PorterMetric(id, name, type) { Unit = unit };
        _metrics[id] = metric;
        return metric;
    }

    public PorterMeasurement Measurement(string? name = null, DateTimeOffset? timestamp = null)
    {
        // Each new measurement is a cancellation point, so a long import stops between series.
        CancellationToken.ThrowIfCancellationRequested();
        var measurement = new PorterMeasurement(_measurements.Count) { Name = name, Timestamp = timestamp };
        _measurements.Add(measurement);
        return measurement;
    }

    /// <summary>
    /// Warnings keep their order, and duplicates are not removed.
    /// </summary>
    public void Warn(string message) => _warnings.Add(message);
}
