using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Topography;

namespace Zalralix.Services;

/// <summary>
/// Service that owns background topography computation.
///
/// Workflow:
///   1. <see cref="QueueComputation"/> is called for a measurement and source metric.
///   2. The service computes a <see cref="TopographyResult"/> per measurement.
///   3. <see cref="OnTopographyResultsComputed"/> fires once results are ready so callers
///      can re-query <see cref="GetResultsForSource"/>.
/// </summary>
public interface ITopographyAnalysisService
{
    /// <summary>
    /// Fires when one or more results are ready to read.
    /// </summary>
    event Action OnTopographyResultsComputed;

    /// <summary>
    /// Returns the cached <see cref="TopographyResult"/> entries for the specified source metric.
    /// </summary>
    Task<IReadOnlyDictionary<string, TopographyResult>> GetResultsForSource(string sourceMetricId);

    /// <summary>
    /// Enqueues topography computation for the supplied <see cref="CompactMeasurement"/>.
    /// </summary>
    void QueueComputation(CompactMeasurement measurement, string sourceMetricId);

    /// <summary>Clears in-memory state. Called when switching databases.</summary>
    void Reset()
    {
    }
}

public class NoOpTopographyAnalysisService : ITopographyAnalysisService
{
    /// <summary>
    /// Subscriptions are ignored, so the event never fires and callers waiting on it will not
    /// re-query.
    /// </summary>
    public event Action OnTopographyResultsComputed
    {
        add { }
        remove { }
    }

    /// <summary>
    /// A new empty dictionary on each call, so callers may hold or read it without sharing state.
    /// </summary>
    public Task<IReadOnlyDictionary<string, TopographyResult>> GetResultsForSource(string sourceMetricId)
        => Task.FromResult<IReadOnlyDictionary<string, TopographyResult>>(new Dictionary<string, TopographyResult>());

    /// <summary>
    /// Queued work is dropped, so GetResultsForSource stays empty for every source.
    /// </summary>
    public void QueueComputation(CompactMeasurement measurement, string sourceMetricId) { }
}
