/*
 * Runs a measurement harvest from a hub into a table and stores what it returns. Run first asks
 * Holdings what the table already holds and sends that with the start request. It then follows the
 * job's event stream. Each ready item is fetched, parsed by Read and stored by Store. A copy that
 * differs from the stored one is parked in a per-job temp folder. Once the stream ends, any parked
 * copies are applied through the user's choice, read back by source identifier, and the folder is
 * deleted whatever the outcome. The nested local functions share Run's lists and counters.
 */
namespace Zalralix.Services;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.SeltaVex.Logger;

/// <summary>
/// The Harvest step of the measurement import. The hub collects its instruments' own copies
/// of the selected measurements and returns one <c>.rae</c> per measurement; each is read
/// and stored in the table.
/// </summary>
/// <remarks>
/// Cancelling cancels the job on the hub, leaves the copies awaiting the user's choice
/// unapplied, and deletes the job's waiting folder.
/// </remarks>
public sealed partial class HarvestImporter
{
    /// <summary>
    /// Reason codes written into not-imported entries. They sit alongside the codes the hub itself
    /// sends in failed items.
    /// </summary>
    public const string StoreFailed = "storeFailed";
    public const string FetchFailed = "fetchFailed";
    public const string Unreadable = "unreadable";
    public const string NotInTable = "notInTable";

    /// <summary>
    /// Counts the first try. With 3, two failures are retried and a third is reported as not
    /// imported.
    /// </summary>
    private const int StoreAttempts = 3;
    /// <summary>
    /// The metric holding the hub identity of a stored measurement. Holdings groups the table's
    /// copies by it.
    /// </summary>
    private const string MeasIdMetric = "TAMS_MEAS_ID";
    /// <summary>The level each stored copy was harvested at.</summary>
    private const string LevelMetric = "TAMS_HARVEST_LEVEL";
    /// <summary>
    /// Page size for reading the table. A page shorter than this ends the reading.
    /// </summary>
    private const int HoldingsPage = 500;

    private readonly IHubHarvestService _hub;
    private readonly IMeasurementService _measurements;

    internal TimeSpan RetryDelay { get; set; }

    public HarvestImporter(IHubHarvestService hub, IMeasurementService measurements)
    {
        _hub = hub;
        _measurements = measurements;
        RetryDelay = TimeSpan.FromSeconds(1);
        // Each job gets its own subfolder under this root, named by the hub's job id.
        WaitingRoot = Path.Combine(Path.GetTempPath(), "Zalralix", "Harvest");
    }

    internal string WaitingRoot { get; set; }

    /// <summary>
    /// What the table holds for this: for each identity, the level of the richest copy
    /// stored, from a series of bounded pages.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> Holdings(string bundleId, IReadOnlyCollection<string> measIds, CancellationToken cancellationToken)
    {
        var holdings = new Dictionary<string, string>(StringComparer.Ordinal);
        var bundle = await _measurements.GetMeasurementBundle(bundleId);
        // A missing bundle yields an empty map, so the hub is told that nothing is held.
        if (bundle is null) return holdings;

        // A null list means every identity found in the table is kept.
        var wanted = measIds is null ? null : new HashSet<string>(measIds, StringComparer.Ordinal);
        // Paging stops only on a short page. With 1200 measurements the pages hold 500, 500 and
        // 200, and reading stops after the third; with exactly 1000 a third, empty page is read to
        // end it.
        for (var offset = 0; ; offset += HoldingsPage)
        {
            var returned = 0;
            await foreach (var measurement in _measurements.GetSortedMeasurements(bundle, null, true, cancellationToken, offset, HoldingsPage))
            {
                returned++;
                // If the metric appears more than once, the last entry wins.
                var identity = measurement.Data.LastOrDefault(static data => data.MetricId == MeasIdMetric)?.Value?.ToString();
                if (string.IsNullOrEmpty(identity) || wanted is not null && !wanted.Contains(identity)) continue;
                // A copy with no level metric counts as "rows".
                var level = measurement.Data.LastOrDefault(static data => data.MetricId == LevelMetric)?.Value?.ToString() ?? "rows";
                // Keeps the higher-ranked level per identity. On a tie the first copy seen stays.
                if (!holdings.TryGetValue(identity, out var already) || HubHarvestLevels.Rank(level) > HubHarvestLevels.Rank(already))
                {
                    holdings[identity] = level;
                }
            }
            if (returned < HoldingsPage) break;
        }
        return holdings;
    }

    /// <summary>Runs a harvest to its end, or until it is cancelled, reporting as it goes.</summary>
    public async Task<HarvestReport> Run(HarvestPlan plan, IProgress<HarvestRunProgress>? progress, CancellationToken cancellationToken)
    {
        string? error = null;
        var completed = false;
        var cancelled = false;
        string? waitingFolder = null;
        var added = new List<string>();
        var upgraded = new List<string>();
        var conflicts = new List<ReimportConflict>();
        var notImported = new List<HarvestNotImported>();
        // Source identifiers of conflicting copies that arrived as upgrades, passed on so the
        // apply step can treat them as partial.
        var @partial = new HashSet<string>(StringComparer.Ordinal);
        // source identifier of the copy awaiting the user's choice, to the temp file
        // holding it and the hub identity of the same measurement.
        var waiting = new Dictionary<string, (string Path, string MeasId)>(StringComparer.Ordinal);
        var unchanged = 0;
        // Taken from the hub's progress counts rather than counted locally.
        var dealtWith = 0;
        var alreadyHeld = 0;
        long bytes = 0;
        string? label = null;

        void Report() =>
            // dealtWith, not fetched + alreadyHeld, so a hash-pending measurement still
            // closes its row.
            progress?.Report(new HarvestRunProgress(plan.MeasIds.Count, dealtWith, bytes, label, added.Count, conflicts.Count, notImported.Count));

        // Confirming runs whatever the token says; a failure is logged but never thrown.
        async Task ConfirmSoon(string jobId, string measId)
        {
            try
            {
                await _hub.Confirm(plan.DeviceIdentifier, jobId, measId, CancellationToken.None);
            }
            catch (Exception ex)
            {
                RLog.Warning("Harvest {Job}: confirming {MeasId} failed: {Message}", jobId, measId, ex.Message);
            }
        }

        // Storing is tried StoreAttempts times; a measurement that still fails is reported as not
        // imported and null is returned.
        async Task<HarvestedStoreResult?> Store(MeasurementComponentMetaTuple tuple, string measId, bool isUpgrade)
        {
            // OperationCanceledException is not caught, so a cancelled store ends the whole run
            // through Run's cancellation handler.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // Partial is set only for upgrades, that is when the hub named a copy the new
                    // one builds on.
                    return await _measurements.StoreHarvested(plan.BundleId, tuple, new HarvestStoreOptions(Partial: isUpgrade), cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Retries at once, with no wait between attempts.
                    if (attempt < StoreAttempts) continue;
                    notImported.Add(new HarvestNotImported(measId, StoreFailed, ex.Message));
                    return null;
                }
            }
        }

        async Task Import(HubHarvestReady ready, string jobId)
        {
            try
            {
                byte[] rae;
                try
                {
                    // A fetch failure skips only this measurement. Cancellation still propagates.
                    rae = await _hub.Fetch(plan.DeviceIdentifier, jobId, ready.MeasId, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    notImported.Add(new HarvestNotImported(ready.MeasId, FetchFailed, ex.Message));
                    return;
                }

                var tuple = await Read(rae);
                // Read returns null both for a file it cannot parse and for one holding no
                // measurement.
                if (tuple is null)
                {
                    notImported.Add(new HarvestNotImported(ready.MeasId, Unreadable, "The harvested file holds no readable measurement."));
                    return;
                }

                var isUpgrade = ready.UpgradeFrom is not null;
                var result = await Store(tuple, ready.MeasId, isUpgrade);
                // A null result has already been recorded as not imported by Store.
                if (result is null) return;

                switch (result.Kind)
                {
                    case HarvestedStoreKind.Added:
                        added.Add(ready.MeasId);
                        break;

                    case HarvestedStoreKind.Unchanged:
                        unchanged++;
                        break;

                    case HarvestedStoreKind.Upgraded:
                        upgraded.Add(ready.MeasId);
                        break;

                    case HarvestedStoreKind.NotInTable:
                        notImported.Add(new HarvestNotImported(ready.MeasId, NotInTable, "The table no longer holds this measurement, so the extra files have nothing to join. Harvest it again."));
                        break;

                    case HarvestedStoreKind.Changed:
                        // waitingFolder is set right after Start, before Follow yields anything,
                        // so it is non-null here.
                        Directory.CreateDirectory(waitingFolder!);
                        // Named from the conflict count before this conflict is added, so the
                        // first parked copy is 00000.rae and the second 00001.rae.
                        var path = Path.Combine(waitingFolder!, $"{conflicts.Count:D5}.rae");
                        await File.WriteAllBytesAsync(path, rae);
                        // Keyed by source identifier. A later conflict with the same source
                        // replaces the earlier path.
                        waiting[result.SourceIdentifier] = (path, ready.MeasId);
                        if (isUpgrade) @partial.Add(result.SourceIdentifier);
                        conflicts.Add(result.Conflict!);
                        break;
                }
            }
            finally
            {
                // Runs in finally, so every ready item is confirmed whether it was stored,
                // unreadable, unfetchable or conflicting.
                await ConfirmSoon(jobId, ready.MeasId);
            }
        }

        try
        {
            // Sends the held levels so that the hub can count measurements as already held.
            var holdings = await Holdings(plan.BundleId, plan.MeasIds, cancellationToken);
            var jobId = await _hub.Start(plan.DeviceIdentifier, new HubHarvestStart(plan.MeasIds, holdings, plan.Level, plan.Address, plan.Redownload), cancellationToken);
            waitingFolder = Path.Combine(WaitingRoot, jobId);
            RLog.Info("Harvest {Job} into table {Table}: {Count} measurement(s) at {Level}, {Held} held already.", jobId, plan.BundleId, plan.MeasIds.Count, plan.Level, holdings.Count);

            // Items are handled one at a time, and the progress report follows each item, whatever
            // its kind.
            await foreach (var item in _hub.Follow(plan.DeviceIdentifier, jobId, cancellationToken))
            {
                switch (item)
                {
                    case HubHarvestProgress state:
                        bytes = state.BytesDownloaded;
                        alreadyHeld = state.MeasurementsAlreadyHeld;
                        label = state.ProgressLabel;
                        // Hash-pending and failed measurements count as dealt with, along with
                        // fetched and held ones.
                        dealtWith = state.MeasurementsAlreadyHeld + state.MeasurementsFetched + state.MeasurementsFailed + state.MeasurementsHashPending;
                        break;

                    case HubHarvestReady ready:
                        await Import(ready, jobId);
                        break;

                    case HubHarvestFailed failed:
                        notImported.Add(new HarvestNotImported(failed.MeasId, failed.Code, failed.Reason));
                        break;

                    case HubHarvestEnd end:
                        completed = end.Completed;
                        // Status is compared without regard to case. An incomplete end reports the
                        // hub's error message, or its status if there is none.
                        cancelled = string.Equals(end.Status, "cancelled", StringComparison.OrdinalIgnoreCase);
                        error = end.Completed ? null : (end.ErrorMessage ?? end.Status);
                        break;
                }
                Report();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The token already fired, so this is the one call that has to outlive it.
            cancelled = true;
            // Failure to cancel on the hub is only logged. The run still reports as cancelled.
            try
            {
                await _hub.Cancel(plan.DeviceIdentifier, CancellationToken.None);
            }
            catch (Exception ex)
            {
                RLog.Warning("Harvest into {Table}: cancelling on the hub failed: {Message}", plan.BundleId, ex.Message);
            }
        }
        catch (Exception ex)
        {
            // Any other failure ends following early, but everything imported so far is kept and
            // reported.
            error = ex.Message;
            RLog.Warning(ex, "Harvest into {Table} failed", plan.BundleId);
        }

        // Stays empty when nothing is applied, for example on cancellation or when there were no
        // conflicts.
        IReadOnlySet<string> remaining = new HashSet<string>();
        try
        {
            if (conflicts.Count > 0 && !cancelled)
            {
                // The callback reads a parked copy back from disk. It yields null for an unknown
                // source or a file that is gone. CancellationToken.None keeps the user's choice
                // from being cut short by the run's token.
                remaining = await _measurements.ApplyHarvestedChanges(plan.BundleId, plan.Title, conflicts, @partial,
                    async source => waiting.TryGetValue(source, out var awaiting) && File.Exists(awaiting.Path)
                        ? await Read(await File.ReadAllBytesAsync(awaiting.Path))
                        : null, CancellationToken.None);
            }
        }
        finally
        {
            // The files are only needed while the user is still choosing, and a chooser
            // that gets interrupted would otherwise leak them into the temp directory.
            if (waitingFolder is not null) TryDelete(waitingFolder);
            // In finally, so the table's listeners are told of changes even if applying the
            // choices throws.
            _measurements.NotifyBundleMeasurementsChanged(plan.BundleId);
        }

        // Leftover source identifiers are mapped back to hub identities where known, otherwise
        // kept as they are. The resolved count is conflicts minus leftovers: with 4 conflicts and
        // 1 left, 3 count as resolved.
        return new HarvestReport(added, remaining.Select(source => waiting.TryGetValue(source, out var f) ? f.MeasId : source).ToList(),
            unchanged, conflicts.Count - remaining.Count, notImported, alreadyHeld, completed, cancelled, error, upgraded);
    }

    private static readonly IReadOnlySet<string> AcceptedOnUpgrade = new HashSet<string>(StringComparer.Ordinal) { LevelMetric };

    private static async Task<MeasurementComponentMetaTuple?> Read(byte[] rae)
    {
        try
        {
            // Only the first measurement in the file is used.
            var imported = await new RaeFileImporter().ImportMeasurementsFromByteArray(rae);
            var first = imported.Measurements.FirstOrDefault();
            // Fills a missing meta source identifier from the component, since conflicts and
            // parked files are keyed by it.
            if (first is not null && first.Meta.SourceIdentifier is null) first.Meta.SourceIdentifier = first.Component.SourceIdentifier;
            return first;
        }
        catch (Exception ex)
        {
            RLog.Warning("A harvested measurement could not be read: {Message}", ex.Message);
            return null;
        }
    }

    private static void TryDelete(string folder)
    {
        try
        {
            // Deletes recursively. A failure is logged and not thrown, so the finally block in Run
            // still goes on to notify.
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex)
        {
            RLog.Warning("The harvest's waiting folder {Folder} could not be removed: {Message}", folder, ex.Message);
        }
    }
}
