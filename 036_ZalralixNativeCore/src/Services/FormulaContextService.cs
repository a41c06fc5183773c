using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Formulas;

using Zalralix.Services;

using Schema;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Builds <see cref="FormulaBundleContext"/> instances for open bundles. Column aggregates
/// are cached per bundle so repeated visits don't reload the bundle's measurements.
/// </summary>
public class FormulaContextService : IFormulaContextService
{
    private IDbProvider _dbProvider;
    private IFormulaService _formulaService;

    // Column aggregates are computed (loading every measurement in the bundle) once per
    // bundle, so re-visiting the same bundle stays cheap. Cleared by Reset() and
    // InvalidateBundle().
    private readonly Dictionary<string, Dictionary<string, MetricAggregates>> _aggregatesCache = new();
    private readonly SemaphoreSlim _aggregatesLock = new(1, 1);
    // Bumped by Reset() and InvalidateBundle(); a load only stores its result if no
    // invalidation happened while it ran.
    private long _aggregatesGeneration;

    public FormulaContextService(IDbProvider dbProvider, IFormulaService formulaService)
    {
        _dbProvider = dbProvider;
        _formulaService = formulaService;
    }

    /// <summary>
    /// Throws when the database isn't initialised, so every query below needs an open vault.
    /// </summary>
    private string VaultId => _dbProvider.VaultId ?? throw new InvalidOperationException("Database not initialized");

    public async Task<FormulaBundleContext?> GetContextForBundle(MeasurementBundle bundle)
    {
        var columns = await _formulaService.GetActiveFormulaColumnsForBundle(bundle);
        var rules = await _formulaService.GetActiveRowRulesForBundle(bundle);
        // Null means nothing to evaluate; callers skip formula work for this bundle.
        if (columns.Count == 0 && rules.Count == 0)
            return null;

        return await BuildContext(bundle, columns, rules);
    }

    public async Task<FormulaBundleContext> BuildContext(MeasurementBundle bundle,
        IReadOnlyList<FormulaColumn> columns, IReadOnlyList<FormulaRowRule> rules)
    {
        // Formulas may reference any meta field and any non-formula metric of the bundle.
        var referenceableMetrics = bundle.Meta.Concat(bundle.Metrics.Where(metric => metric.Category != "formula")).ToList();
        var compiledSet = FormulaSet.Compile(columns, referenceableMetrics);
        var compiledRuleList = rules.Select(rule => new CompiledRowRule(rule, ParsedFormula.Parse(rule.Condition))).ToList();

        // Column aggregates are only computed when something actually requires them — a
        // pure boolean filter that references no aggregate never pays for it.
        IReadOnlyDictionary<string, MetricAggregates>? aggregates = null;
        var allExpressions = compiledSet.Columns.Select(column => column.Parsed)
            .Concat(compiledSet.Columns.SelectMany(column => column.ColorRuleConditions))
            .Concat(compiledRuleList.Select(rule => rule.Condition));
        // A bundle without an identifier has no cache key, so aggregates stay null even if
        // expressions reference them.
        if (bundle.Identifier is not null && FormulaBundleContext.NeedsAggregates(allExpressions))
            aggregates = await GetAggregates(bundle.Identifier);

        var context = new FormulaBundleContext
        {
            Set = compiledSet,
            ReferenceValues = await BuildReferenceValues(bundle),
            Aggregates = aggregates,
            RowRules = compiledRuleList,
        };
        return context;
    }

    public void Reset()
    {
        lock (_aggregatesCache)
        {
            _aggregatesGeneration++;
            _aggregatesCache.Clear();
        }
    }

    public void InvalidateBundle(string? bundleId)
    {
        // A null id has no cache entry, so there is nothing to remove.
        if (bundleId is null)
            return;

        lock (_aggregatesCache)
        {
            _aggregatesGeneration++;
            _aggregatesCache.Remove(bundleId);
        }
    }

    private async Task<IReadOnlyDictionary<string, double>?> BuildReferenceValues(MeasurementBundle bundle)
    {
        var values = new Dictionary<string, double>();
        foreach (var stored in bundle.ReferenceTolerances.Where(stored => stored.IsActive))
        {
            var config = await _dbProvider.ComparisonDb.GetReferenceConfig(VaultId, stored.ToleranceId);
            // A tolerance whose config no longer exists is skipped rather than failing the whole
            // context.
            if (config is null)
                continue;

            foreach (var (metricName, toleranceValue) in config.Values)
            {
                // When several active tolerances define the same metric, the first one in bundle
                // order wins; later ones never overwrite it.
                if (!values.ContainsKey(metricName))
                    values[metricName] = toleranceValue.Value;
            }
        }

        // An empty result is reported as null, so callers can treat "no reference values" with a
        // single check.
        return values.Count == 0 ? null : values;
    }

    // Loads all compact measurements of the bundle once and caches the resulting
    // aggregates per bundle.
    private async Task<Dictionary<string, MetricAggregates>> GetAggregates(string bundleId)
    {
        // Fast path without the semaphore; the dictionary lock keeps reads consistent with Reset()
        // and InvalidateBundle().
        lock (_aggregatesCache)
        {
            if (_aggregatesCache.TryGetValue(bundleId, out var cached))
                return cached;
        }

        // The semaphore serialises loads so concurrent misses for a bundle load its measurements
        // once; the dictionary lock alone can't be held across the await.
        await _aggregatesLock.WaitAsync();
        try
        {
            // Re-check after acquiring the semaphore: another caller may have filled the entry
            // while this one waited.
            long generation;
            lock (_aggregatesCache)
            {
                if (_aggregatesCache.TryGetValue(bundleId, out var cached))
                    return cached;
                generation = _aggregatesGeneration;
            }

            var measurements = new List<CompactMeasurement>();
            // Offset 0 and int.MaxValue as the count ask for every compact measurement of the
            // bundle, so aggregates cover the whole bundle, not one page.
            await foreach (var measurement in _dbProvider.MeasurementsDb.FindCompactMeasurementsForColumn(VaultId, bundleId, null, true, 0, int.MaxValue))
                measurements.Add(measurement);

            var aggregates = FormulaBundleContext.ComputeAggregates(measurements);

            lock (_aggregatesCache)
            {
                if (generation == _aggregatesGeneration)
                    _aggregatesCache[bundleId] = aggregates;
            }

            return aggregates;
        }
        finally
        {
            _aggregatesLock.Release();
        }
    }

}
