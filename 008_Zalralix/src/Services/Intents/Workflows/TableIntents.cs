using System.ComponentModel;
using Zalralix.Services.Intents.Navigation;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services.Intents.Workflows;

/// <summary>
/// <para>Points the user at measurements — selects them in a table window, or opens the comparison of
/// two. When the table is not open yet, the workflow opens it first: a table lives in a window of its
/// own.</para>
/// <para>
/// Both intents only read and are recorded on no history.
/// </para>
/// </summary>
[Intent("select_measurements", "Select measurements", Access = IntentAccess.Read, History = IntentHistory.None)]
[Description("Selects measurements in a table window, replacing the current selection, and shows the first one in the details panel; opens the table first when it is not open. Use it to point the user at measurements you talk about.")]
public sealed record SelectMeasurements(
    [property: Description("Table (bundle) id.")] string BundleId,
    [property: Description("Ids of the measurements to select.")] IReadOnlyList<string> MeasurementIds) : IIntent;

/// <summary>
/// <para>Opens the comparison window for two (or more) measurements of one table. The comparison tab
/// reads the selection of the table, so this intent opens the table first, selects the measurements
/// through SelectMeasurements and then switches the window to its comparison tab.</para>
/// </summary>
[Intent("compare_measurements", "Compare measurements", Access = IntentAccess.Read, History = IntentHistory.None)]
[Description("Opens the comparison window for at least two measurements of one table: opens the table when needed, selects them and shows the comparison.")]
public sealed record CompareMeasurements(
    [property: Description("Table (bundle) id.")] string BundleId,
    [property: Description("Ids of the measurements to compare, at least two.")] IReadOnlyList<string> MeasurementIds) : IIntent;

/// <summary>The checks the workflows share.</summary>
internal static class TableChecks
{
    /// <summary>The prerequisites for selecting measurements of one table.</summary>
    public static async Task<IReadOnlyList<Prerequisite>> Measurements(IMeasurementService measurements, string bundleId, IReadOnlyList<string> ids)
    {
        // A blank id is rejected without a lookup; the check above guarantees the table exists
        // before any measurement is looked up.
        if (string.IsNullOrWhiteSpace(bundleId) || await measurements.GetMeasurementBundle(bundleId) == null)
        {
            return new[] { Prerequisite.Unmet("table", $"There is no table '{bundleId}' in the open database.") };
        }

        var missing = new List<string>();
        // Duplicates are checked once, so each missing id is reported only once.
        foreach (var id in ids.Distinct())
        {
            if (await measurements.GetCompactMeasurement(bundleId, id) == null)
            {
                missing.Add(id);
            }
        }

        // On failure only the measurements prerequisite is returned, and it lists every missing
        // id, comma-separated.
        return missing.Count == 0
            ? new[] { Prerequisite.Met("table"), Prerequisite.Met("measurements") }
            : new[] { Prerequisite.Unmet("measurements", $"The table has no measurement {string.Join(", ", missing)}.") };
    }
}

/// <summary>Runs <see cref="SelectMeasurements"/> through the navigate intents of the table window.</summary>
public sealed class SelectMeasurementsHandler : IntentHandler<SelectMeasurements>
{
    private IMeasurementService _measurements;
    private ITableWindows _tables;

    public SelectMeasurementsHandler(IMeasurementService measurements, ITableWindows tables)
    {
        _measurements = measurements;
        _tables = tables;
    }

    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(SelectMeasurements intent, IntentContext context)
    {
        // A null or empty list fails here, before the table is looked up.
        if (intent.MeasurementIds is not { Count: > 0 })
        {
            return new[] { Prerequisite.Unmet("measurements", "Pass the ids of the measurements to select.") };
        }

        return await TableChecks.Measurements(_measurements, intent.BundleId, intent.MeasurementIds);
    }

    protected override async Task RunAsync(SelectMeasurements intent, IntentContext context)
    {
        // The table opens under the bundle's name.
        var bundle = await _measurements.GetMeasurementBundle(intent.BundleId);
        // A null name is passed through when the bundle has no record; the table is still opened
        // by its id.
        var window = await _tables.Open(intent.BundleId, bundle?.Name, context.CancellationToken);
        context.Step($"table window {window.Scope}");

        // Ids are sent to the window's select target as one comma-joined, de-duplicated value.
        var selection = await context.RunAsync(
            new Navigate("select", string.Join(",", intent.MeasurementIds.Distinct())),
            window.Scope);
        if (!selection.Succeeded)
        {
            throw new InvalidOperationException(selection.Reason ?? "The measurements could not be selected.");
        }

        context.Output["window"] = window.Scope;
    }
}

/// <summary>Runs <see cref="CompareMeasurements"/>: open and select in the table window first, then
/// switch it to its comparison tab — the tab reads the selection the table writes.</summary>
public sealed class CompareMeasurementsHandler : IntentHandler<CompareMeasurements>
{
    private IMeasurementService _measurements;
    private ITableWindows _tables;

    public CompareMeasurementsHandler(IMeasurementService measurements, ITableWindows tables)
    {
        _measurements = measurements;
        _tables = tables;
    }

    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(CompareMeasurements intent, IntentContext context)
    {
        // A null list counts as empty, and duplicates count once: for example, ["a", "a"] is one
        // id and fails the check.
        var ids = (intent.MeasurementIds?.Distinct().ToList()) ?? new List<string>();
        if (ids.Count < 2)
        {
            // The unmet prerequisite carries a SelectMeasurements intent built from the
            // de-duplicated ids.
            return new[] { Prerequisite.Unmet("selection", "Pick at least two measurements to compare.", new SelectMeasurements(intent.BundleId, ids)) };
        }

        return await TableChecks.Measurements(_measurements, intent.BundleId, ids);
    }

    protected override async Task RunAsync(CompareMeasurements intent, IntentContext context)
    {
        // Selecting opens the table when needed; the comparison tab reads the table's selection.
        var selection = await context.RunAsync(new SelectMeasurements(intent.BundleId, intent.MeasurementIds));
        if (!selection.Succeeded)
        {
            throw new InvalidOperationException(selection.Reason ?? "The measurements could not be selected.");
        }

        // The window is looked up again rather than reused from the selection step, because it may
        // have closed in between.
        var window = _tables.Find(intent.BundleId)
            ?? throw new InvalidOperationException("The table window closed.");

        var navigation = await context.RunAsync(new Navigate("compare"), window.Scope);
        if (!navigation.Succeeded)
        {
            throw new InvalidOperationException(navigation.Reason ?? "The comparison could not be opened.");
        }

        context.Output["window"] = window.Scope;
    }
}
