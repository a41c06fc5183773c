using Microsoft.Extensions.DependencyInjection;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.SeltaVex.Logger;
using Schema;
using System.Text.Json;

namespace Zalralix.Services.InlineMonitor;

/// <summary>
/// The page of one table (the readings recorded for a measurement bundle) - the same page a
/// device run has, but fed by the rows the table already holds: those recorded before the page was
/// opened are read first, and those added to the table while the page is open are read as the
/// table reports them.
///
/// A table's readings are loaded from the measurement service, a page at a time, and its limits
/// from the bundle's active references.
/// </summary>
public sealed class InlineTableReview : IDisposable
{
    private readonly IMeasurementService _measurements;
    private readonly IComparisonService _comparisons;
    private readonly IInlineMonitorStore _store;
    private int _loaded;
    private bool _disposed;

    const int PageSize = 1000;

    readonly SemaphoreSlim _loadGate = new(1, 1);
    readonly Dictionary<string, double> _factors = new(StringComparer.Ordinal);

    /// <summary>The limits the bundle holds, per metric (display factor applied) - recomputed when the table's list of references changes (<see cref="OnReferencesChanged"/>).</summary>
    Dictionary<string, InlineLimits> _limits = new(StringComparer.Ordinal);

    /// <summary>The references that contributed each metric's limits.</summary>
    Dictionary<string, List<string>> _limitSources = new(StringComparer.Ordinal);

    InlineTableReview(IMeasurementService measurements, IComparisonService comparisons, IInlineMonitorStore store, MeasurementBundle bundle, InlineRunSession session)
    {
        _measurements = measurements;
        _comparisons = comparisons;
        _store = store;
        Bundle = bundle;
        Session = session;
        foreach (var metric in bundle.Metrics.Where(metric => metric.MetricId is not null))
            _factors[metric.MetricId!] = Helpers.NumericConversion.DisplayFactor(metric);
    }

    public MeasurementBundle Bundle { get; }

    public InlineRunSession Session { get; }

    public IReadOnlyList<Metric> Metrics => Bundle.Metrics;

    public bool IsLoading { get; private set; }

    public static async Task<InlineTableReview?> Open(IMeasurementService measurements, IComparisonService comparisons, IInlineMonitorStore store, string bundleId)
    {
        var bundle = await measurements.GetMeasurementBundle(bundleId);
        if (bundle?.Identifier is null)
            return null;
        var stored = await store.GetTableView(bundle.Identifier);
        var preset = new InlineMonitorPreset
        {
            Name = bundle.Name,
            DeviceClass = "",
            Values = stored?.Values ?? [],
            TrendLength = stored?.TrendLength ?? 100
        };
        var record = new InlineRunRecord
        {
            RunId = "table-" + bundle.Identifier,
            DeviceIdentifier = "",
            DeviceClass = "",
            SerialNumber = "",
            BundleId = bundle.Identifier,
            BundleName = bundle.Name,
            Preset = preset
        };
        var status = new HubRunStatus(record.RunId, "", "", "", "table", DateTimeOffset.Now);
        var table = new InlineTableReview(measurements, comparisons, store, bundle, new InlineRunSession(record, status, new Dictionary<string, InlineLimits>()));
        // Limits are loaded before the handlers are attached and before the first read, so the
        // first readings already have their bands.
        await table.LoadLimits();
        measurements.BundleMeasurementsChanged += table.OnBundleChanged;
        comparisons.OnReferencesChanged += table.OnReferencesChanged;
        // Load is not awaited, so Open returns while the rows are still being read, with IsLoading
        // set.
        table.Load();
        return table;
    }

    /// <summary>Switches the preset the page shows - and keeps it, so the page comes back the way it was left.</summary>
    public async Task ChangePreset(InlineMonitorPreset preset)
    {
        Session.ChangePreset(preset, _limits);
        await _store.SaveTableView(new InlineTableView { BundleId = Bundle.Identifier!, Values = preset.Values, TrendLength = preset.TrendLength });
    }

    /// <summary>
    /// Sets the limits of a single value - the values are in the display units, and are written
    /// off with the value's factor.
    ///
    /// The limits are written to the table's references where they come from: the first of the
    /// references carrying the value keeps the new limits, the others are cleared - they are the
    /// same limit.
    ///
    /// A reference that is shared with another table is copied for this table instead, with its
    /// list redirected - not changed.
    ///
    /// Where no reference carries the value, the limits are written to the table's own reference.
    /// </summary>
    public async Task SetLimits(string key, InlineLimits limits)
    {
        // Limits arrive in display units and are stored without the factor. With a factor of 1000,
        // a display limit of 5 is stored as 0.005.
        var stored = limits.Unscale(Factor(key));
        var sources = _limitSources.GetValueOrDefault(key) ?? [];
        var shared = await SharedReferenceIds();
        var first = true;
        foreach (var sourceId in sources)
        {
            var reference = await _comparisons.GetReference(sourceId);
            if (reference is null)
                continue;
            // A shared reference is never edited in place. It is replaced in this bundle's list by
            // a copy, so the other tables and presets that use it keep their limits.
            var own = shared.Contains(sourceId) ? await CopyForThisTable(reference) : reference;
            // Only the first source keeps the new limits and the rest lose the key. Since
            // LoadLimits takes the strictest band per metric, a stale band left on a second
            // reference would still win.
            if (first && !stored.IsEmpty)
                own.Values[key] = InlineToleranceMapping.ToToleranceValue(stored);
            else
                own.Values.Remove(key);
            await _comparisons.UpdateReference(own);
            first = false;
        }
        // first is still true here when no source reference could be read. In that case the limits
        // go to a reference this table owns.
        if (first && !stored.IsEmpty)
        {
            var own = await OwnReference(shared);
            own.Values[key] = InlineToleranceMapping.ToToleranceValue(stored);
            await _comparisons.UpdateReference(own);
        }
        // The limits are read back from the references rather than taken from the argument. The
        // shown limits then match what the strictest-band merge makes of the stored values.
        await LoadLimits();
    }

    /// <summary>
    /// The references this table shares with others: the references shown in the global reference
    /// manager, those inline presets refer to, and every reference another bundle holds in its list.
    /// </summary>
    async Task<HashSet<string>> SharedReferenceIds()
    {
        var shared = new HashSet<string>(StringComparer.Ordinal);
        foreach (var reference in await _comparisons.GetAllReferences())
        {
            if (reference?.Identifier is not null && reference.VisibleInGlobalReferenceManager)
                shared.Add(reference.Identifier);
        }
        foreach (var inlinePreset in await _store.GetPresets())
        {
            if (inlinePreset.ToleranceId is not null)
                shared.Add(inlinePreset.ToleranceId);
        }
        foreach (var bundle in await _measurements.GetMeasurementBundles())
        {
            // This bundle's own list is left out here. Otherwise every reference it holds would
            // count as shared, and each edit would make a new copy.
            if (bundle.Identifier != Bundle.Identifier)
                shared.UnionWith(bundle.ReferenceTolerances.Select(stored => stored.ToleranceId));
        }
        return shared;
    }

    /// <summary>
    /// Copies a reference for this table: the original is deactivated in this bundle's list - the
    /// other tables keep it unchanged - and the copy is added, active, where the original had been.
    /// </summary>
    async Task<ReferenceTolerance> CopyForThisTable(ReferenceTolerance original)
    {
        var copy = await _comparisons.CreateReference(new ReferenceTolerance
        {
            Name = $"{original.Name} ({Bundle.Name})",
            MeasurementId = original.MeasurementId,
            IsManual = original.IsManual,
            VisibleInGlobalReferenceManager = false,
            Values = original.Values.ToDictionary(entry => entry.Key, entry => new ToleranceValue
            {
                Value = entry.Value.Value,
                WarningLower = entry.Value.WarningLower,
                WarningUpper = entry.Value.WarningUpper,
                ErrorLower = entry.Value.ErrorLower,
                ErrorUpper = entry.Value.ErrorUpper
            })
        });
        var stored = await _comparisons.GetStoredReferencesForBundle(Bundle.Identifier);
        // Where the original is not found in the list, the index is -1 and the copy goes in at the
        // front, so it is still added and active.
        var index = stored.FindIndex(entry => entry.ToleranceId == original.Identifier);
        if (index >= 0)
            stored[index] = stored[index] with { IsActive = false };
        stored.Insert(Math.Max(0, index), new StoredReferenceTolerance { ToleranceId = copy.Identifier, IsActive = true });
        await _comparisons.UpdateStoredReferencesForBundle(Bundle.Identifier, stored);
        RLog.Info("Inline monitor: reference {Reference} is shared, so table {Table} got the copy {Copy} for a changed limit.",
            original.Identifier ?? "-", Bundle.Identifier, copy.Identifier ?? "-");
        return copy;
    }

    /// <summary>The active reference to write a limit on: The table's own one when it already holds one, and otherwise a reference made for this table.</summary>
    async Task<ReferenceTolerance> OwnReference(HashSet<string> shared)
    {
        // Only an active reference that nothing else shares counts as the table's own. Writing to
        // any other one would change limits seen elsewhere.
        var own = (await _comparisons.GetActiveReferencesForBundle(Bundle.Identifier)).FirstOrDefault(reference => reference.Identifier is not null && !shared.Contains(reference.Identifier));
        if (own is not null)
            return own;
        var created = await _comparisons.CreateReference(new ReferenceTolerance { Name = Bundle.Name, IsManual = true, VisibleInGlobalReferenceManager = false });
        await _comparisons.AddReferenceToBundle(Bundle.Identifier, new StoredReferenceTolerance { ToleranceId = created.Identifier, IsActive = true });
        return created;
    }

    async Task LoadLimits()
    {
        var bands = new Dictionary<string, List<InlineLimits>>(StringComparer.Ordinal);
        var sources = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var reference in await _comparisons.GetActiveReferencesForBundle(Bundle.Identifier))
        {
            if (reference.Identifier is null)
                continue;
            foreach (var (key, tolerance) in reference.Values)
            {
                ListFor(bands, key).Add(InlineToleranceMapping.ToLimits(tolerance).Scale(Factor(key)));
                ListFor(sources, key).Add(reference.Identifier);
            }
        }
        // Several active references can carry the same metric, and they are merged into the
        // strictest band.
        var limits = bands.ToDictionary(entry => entry.Key, entry => InlineLimits.Strictest(entry.Value), StringComparer.Ordinal);
        _limits = limits;
        _limitSources = sources;
        // Limits are pushed again with the current preset, so the session shows the new bands
        // without the preset changing.
        Session.ChangePreset(Session.Preset, limits);
    }

    /// <summary>Reads the rows of the table not read yet, a page at a time - and starts over when the table holds fewer rows than were read.</summary>
    async Task Load()
    {
        // The gate lets only one load run at a time. A change that arrives mid-load waits here and
        // then reads on from _loaded, so no rows are added twice.
        await _loadGate.WaitAsync();
        try
        {
            IsLoading = true;
            Session.SetProblem(null);
            var count = await _measurements.GetMeasurementCount(Bundle);
            // The table has fewer rows than were read, so rows were removed. Everything read so
            // far is dropped and reading starts again from the first row.
            if (count < _loaded)
            {
                Session.Reset();
                _loaded = 0;
            }
            // _disposed is checked before each page so that a closed page stops reading, though
            // the page already being read still finishes.
            while (count > _loaded && !_disposed)
            {
                var read = 0;
                await foreach (var row in _measurements.GetSortedMeasurements(Bundle, null, true, CancellationToken.None, _loaded, PageSize))
                {
                    Session.AddReading(Reading(row));
                    read++;
                }
                // An empty page ends the loop even when the count says more rows exist, which
                // keeps the loop from spinning on a count it cannot reach.
                if (read == 0)
                    break;
                _loaded += read;
            }
        }
        catch (Exception exception)
        {
            RLog.Warning(exception, "Inline monitor: the rows of table {Table} could not be read", Bundle.Identifier);
            Session.SetProblem(exception.Message);
        }
        finally
        {
            IsLoading = false;
            _loadGate.Release();
            // The status is sent again after every load, including a failed one, so the page picks
            // up the change to IsLoading and any problem.
            Session.UpdateStatus(Session.Status);
        }
    }

    HubRunReading Reading(CompactMeasurement row)
    {
        var values = new List<HubRunValue>();
        foreach (var data in row.Data)
        {
            var value = Helpers.NumericConversion.ToNullableDouble(data.Value);
            // Readings that cannot be converted, and NaN or infinite ones, are skipped rather than
            // shown.
            if (value is not { } number || !double.IsFinite(number))
                continue;
            values.Add(new HubRunValue(data.MetricId, number * Factor(data.MetricId), data.MetricId));
        }
        return new HubRunReading(row.Index, row.Index, DateTimeOffset.Now, values, false);
    }

    /// <summary>
    /// A metric with no known factor is shown unscaled, with a factor of 1.
    /// </summary>
    double Factor(string key) => _factors.GetValueOrDefault(key, 1);

    internal static List<T> ListFor<T>(Dictionary<string, List<T>> map, string key)
    {
        if (!map.TryGetValue(key, out var list))
            return map[key] = new List<T>();
        return list;
    }

    /// <summary>The table changed - read again once a load still in progress has finished.</summary>
    void OnBundleChanged(object? sender, string bundleId)
    {
        if (bundleId == Bundle.Identifier && !_disposed)
            _ = Load();
    }

    void OnReferencesChanged()
    {
        if (_disposed)
            return;
        // The reload runs on the thread pool because the handler is synchronous. Failures are only
        // logged, and the previous limits stay in place.
        _ = Task.Run(async () =>
        {
            try
            {
                await LoadLimits();
            }
            catch (Exception exception)
            {
                RLog.Warning(exception, "Inline monitor: the limits of table {Table} could not be read", Bundle.Identifier);
            }
        });
    }

    public void Dispose()
    {
        // The flag is set before the handlers are detached, so any event that is already running
        // sees it and starts no new work.
        _disposed = true;
        _measurements.BundleMeasurementsChanged -= OnBundleChanged;
        _comparisons.OnReferencesChanged -= OnReferencesChanged;
    }
}

/// <summary>The value bands of an inline preset, in the reference tolerance form (Jalsavo.DataVault's ToleranceValue): Center plus offsets, with the offsets marking the distances from the center.</summary>
public static class InlineToleranceMapping
{
    /// <summary>The offset that stands for a bound left open.</summary>
    public const double Open = 1e12;

    /// <summary>
    /// One reference value for the limits of a single value. The center lies between the warning
    /// bounds (the error bounds where no warning bound is set), and the bounds are written as
    /// distances from it; a bound not set gets <see cref="Open"/>.
    /// </summary>
    public static ToleranceValue ToToleranceValue(InlineLimits limits)
    {
        var center = Center(limits);
        var warningLower = limits.WarningLower ?? limits.ErrorLower;
        var warningUpper = limits.WarningUpper ?? limits.ErrorUpper;
        return new ToleranceValue
        {
            Value = center,
            WarningLower = Offset(warningLower is { } lower ? center - lower : null),
            WarningUpper = Offset(warningUpper is { } upper ? upper - center : null),
            ErrorLower = Offset(limits.ErrorLower is { } errorLower ? center - errorLower : null),
            ErrorUpper = Offset(limits.ErrorUpper is { } errorUpper ? errorUpper - center : null)
        };
    }

    /// <summary>
    /// The limits of a single value, read off a reference (nothing, where there is no reference) -
    /// the bounds are read off with <see cref="ToleranceBounds"/>, and offsets of half of
    /// <see cref="Open"/> or more are left open. A warning bound equal to its error bound is left out.
    /// </summary>
    public static InlineLimits ToLimits(ToleranceValue? tolerance)
    {
        if (tolerance is null)
            return InlineLimits.None;
        // Any offset of Open / 2 or more counts as open, so a stored Open still reads as open
        // after the value has been rounded. The negated comparison also treats a NaN offset as a
        // real offset rather than an open one.
        double? Bound(double offset, int sign) =>
            !(offset >= Open / 2) ? sign < 0 ? ToleranceBounds.Lower(tolerance.Value, offset) : ToleranceBounds.Upper(tolerance.Value, offset) : null;
        var error = new InlineLimits(Bound(tolerance.ErrorLower, -1), null, null, Bound(tolerance.ErrorUpper, 1));
        var lower = Bound(tolerance.WarningLower, -1);
        var upper = Bound(tolerance.WarningUpper, 1);
        // A warning bound that equals its error bound is dropped. This matters because
        // ToToleranceValue writes the error bound into the warning slot when no warning is set,
        // and this undoes that on the way back.
        return new InlineLimits(error.ErrorLower, lower == error.ErrorLower ? null : lower, upper == error.ErrorUpper ? null : upper, error.ErrorUpper);
    }

    /// <summary>
    /// With both bounds set the center is their midpoint: lower 2 and upper 8 give 5. With only one
    /// bound the center sits on that bound, so its offset comes out as 0.
    /// </summary>
    static double Center(InlineLimits limits) =>
        (limits.WarningLower ?? limits.ErrorLower, limits.WarningUpper ?? limits.ErrorUpper) switch
        {
            ({ } lower, { } upper) => (lower + upper) / 2,
            ({ } lower, null) => lower,
            (null, { } upper) => upper,
            _ => 0
        };

    /// <summary>
    /// A negative distance, where a bound lies on the wrong side of the center, is written as 0. A
    /// missing bound is written as Open, which ToLimits reads back as no bound at all.
    /// </summary>
    static double Offset(double? distance) => distance is { } value ? Math.Max(0, value) : Open;
}
