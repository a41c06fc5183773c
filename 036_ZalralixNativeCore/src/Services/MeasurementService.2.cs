using System.Collections.Concurrent;

using Zalralix.NativeCore.Services.Entities;
using Zalralix.Services;

using Jalsavo.AppearanceElements.Engine.Security;
using Jalsavo.AppearanceElements.Porters.Devices;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.DataVault.Entities.Misc;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Vault.Database;

using Zalralix.Services.Porters;

using Schema;

namespace Zalralix.NativeCore.Services;

using global::Zalralix.NativeCore.Utilities;

public partial class MeasurementService : IMeasurementService
{
    /// <summary>
    /// Turns each imported tuple into its compact row in the given bundle and returns the rows that
    /// were stored or moved. Tuples whose stored values differ are held back when askOnChangeFor is
    /// set and sourceWins is false, and then settled in ResolveHeldBack after every other row is
    /// written. Cancellation stops reading but still flushes the buffered rows and resolves what
    /// was held back.
    /// </summary>
    private async Task<List<CompactMeasurement>> ConvertMeasurementTupleToCompact(IAsyncEnumerable<MeasurementComponentMetaTuple> measurementTuples, MeasurementBundle measurementBundle, HashSet<string> metricIds, SchemaFamilies schemas, CancellationToken cancellationToken = default, CategoryImportContext? categoryContext = null, bool sourceWins = false, string? askOnChangeFor = null, IReadOnlyList<Metric>? declaredMetrics = null)
    {
        var heldBack = new List<HeldBackMeasurement>();

        var result = new List<CompactMeasurement>();
        // New rows are inserted in batches rather than one statement per row.
        var insertBatch = new List<CompactMeasurement>();

        categoryContext ??= await LoadCategoryImportContext();

        var attempted = 0;
        var failedImports = new List<string>();
        var failedCompactMoves = new List<string>();

        await foreach (var tuple in measurementTuples)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            attempted++;

            // Identifiers from the source are cleared so that only ids assigned by the database
            // are written, whether by AddMeasurement or copied from the stored meta below.
            tuple.Meta.Identifier = null;
            tuple.Component.Identifier = null;

            try
            {
                // Reads stored before `Split` are scalars; the tree viewer and
                // every tolerance walk read `Components`.
                LegacyComponentMigration.Apply(tuple.Component);

                var compactMeasurement = new CompactMeasurement
                {
                    Identifier = tuple.Meta.MeasurementIdentifier!,
                    MeasurementBundleId = measurementBundle.Identifier!
                };

                var isNewMeasurement = false;
                var stored = tuple.Component;

                // A tuple with no source identifier cannot be matched against the store. It gets
                // no meta and no component data, and it is still treated as an existing row that
                // is upserted or moved.
                if (tuple.Meta.SourceIdentifier != null)
                {
                    var meta = await Database.GetMeasurementMetaBySourceIdentifier(VaultIdInternal, tuple.Meta.SourceIdentifier);

                    isNewMeasurement = meta == null;

                    // Categories are applied before the branch, so new and existing measurements
                    // both get them, with the stored meta (null when new) as the baseline.
                    await ApplyCategoryAssignments(tuple.Meta, meta, compactMeasurement, categoryContext, sourceWins);

                    if (isNewMeasurement)
                    {
                        var added = await Database.AddMeasurement(VaultIdInternal, tuple.Component, tuple.Meta);

                        tuple.Meta.Identifier = added.Meta.Identifier;
                        tuple.Component.Identifier = added.Component.Identifier;
                        compactMeasurement.Identifier = added.Meta.MeasurementIdentifier!;
                        tuple.Meta.MeasurementIdentifier = added.Meta.MeasurementIdentifier;

                        // When the component carries files that are not stored yet, the tree is
                        // read from the added component, which holds the stored form, rather than
                        // from the incoming one.
                        if (HasUnstoredFiles(tuple.Component))
                            stored = added.Component;
                    }
                    else if (sourceWins && meta!.MeasurementIdentifier != null)
                    {
                        // The file's values win: overwrite the stored meta and measurement, keep the Id from the database.
                        tuple.Meta.Identifier = meta.Identifier;
                        tuple.Meta.MeasurementIdentifier = meta.MeasurementIdentifier;

                        await Database.UpdateMeasurementMeta(VaultIdInternal, tuple.Meta);

                        tuple.Component.Identifier = meta.MeasurementIdentifier;
                        await Database.UpdateMeasurement(VaultIdInternal, tuple.Component);

                        compactMeasurement.Identifier = meta.MeasurementIdentifier!;
                    }

                    if (!isNewMeasurement)
                    {
                        if (meta?.MeasurementIdentifier != null)
                        {
                            // With sourceWins the identifier is already the database id. This
                            // covers the other existing rows, whose identifier still came from the
                            // tuple.
                            if (compactMeasurement.Identifier == null || !IsDatabaseId(compactMeasurement.Identifier))
                                compactMeasurement.Identifier = meta.MeasurementIdentifier;

                            // Comparing is only done when the operator can be asked: with no
                            // askOnChangeFor, or when the file wins, stored2 stays null and no
                            // conflict is raised.
                            var stored2 = !sourceWins && askOnChangeFor != null
                                ? await Database.GetMeasurement(VaultIdInternal, meta.MeasurementIdentifier, decompress: false)
                                : null;

                            if (stored2 != null)
                            {
                                // The stored index is kept, so a row that is rebuilt or held back
                                // keeps its place in the bundle rather than taking the file's
                                // position.
                                tuple.Meta.Index = meta.Index;

                                var changes = Changes(stored2, tuple.Component, schemas, declaredMetrics);

                                if (changes.Count > 0)
                                {
                                    // Held back until the end of the run, where the operator decides which values win.
                                    heldBack.Add(new HeldBackMeasurement(tuple, meta, compactMeasurement, stored2, new ReimportConflict(tuple.Meta.SourceIdentifier!, meta.Name ?? tuple.Meta.Name, changes)));

                                    // A held-back tuple goes into neither the batch nor result
                                    // here. ResolveHeldBack adds it once the operator has
                                    // answered.
                                    continue;
                                }

                                stored = stored2;
                            }
                            else if (HasUnstoredFiles(tuple.Component))
                            {
                                // This is the same lookup as stored2, made only when there was no
                                // comparison. If the stored measurement is missing, the incoming
                                // component is used.
                                var re = await Database.GetMeasurement(VaultIdInternal, meta.MeasurementIdentifier, decompress: false);

                                stored = re ?? tuple.Component;
                            }
                        }
                    }

                    // Always emit meta data, whether the measurement was found or created.
                    ProcessMeta(tuple.Meta, compactMeasurement);

                    // Skipped when the stored measurement has no component tree.
                    if (stored.Components != null)
                        ProcessComponentsRecursively(stored.Components, compactMeasurement, metricIds, schemas.For(stored));
                }

                // New rows are buffered and written together. Any other row
                // still moves one at a time.
                if (isNewMeasurement)
                {
                    insertBatch.Add(compactMeasurement);

                    // With 256 buffered rows per statement, a run of 1000 new rows makes four
                    // inserts, the last one from the final flush after the loop.
                    if (insertBatch.Count >= 256)
                        await FlushCompactMeasurements(insertBatch);
                }
                else
                {
                    // A row whose move failed is counted here so the closing
                    // error line reports it.
                    try
                    {
                        // An existing row goes through the same stamping as a batch before it is
                        // upserted or moved on its own.
                        StampNew([compactMeasurement]);

                        await Database.UpsertOrMoveCompactMeasurement(VaultIdInternal, compactMeasurement);
                    }
                    catch (Exception ex)
                    {
                        RLog.Error("{Error}", ex);

                        failedCompactMoves.Add(tuple.Meta.SourceIdentifier ?? "(no source identifier)");
                    }
                }

                // A row is added to result even when its move failed, so callers see it in the
                // bundle while the closing log reports it as not moved.
                result.Add(compactMeasurement);
            }
            catch (Exception ex)
            {
                RLog.Error("Error while trying to import tuple from AE: {Error}", ex);

                failedImports.Add(tuple.Meta.SourceIdentifier ?? "(no source identifier)");
            }
        }

        // Rows left over from a partial batch, or from a cancelled run, are written here before
        // any held-back row is resolved.
        await FlushCompactMeasurements(insertBatch);

        if (heldBack.Count > 0)
            await ResolveHeldBack(heldBack, askOnChangeFor!, metricIds, schemas, result, failedCompactMoves);

        if (failedImports.Count > 0)
            RLog.Error("Import from AE: {FailedCount} of {AttemptedCount} measurements could not be stored: {SourceIdentifiers}.", failedImports.Count, attempted, string.Join(", ", failedImports));

        if (failedCompactMoves.Count > 0)
            RLog.Error("Import from AE: {FailedCount} of {AttemptedCount} measurements were stored but not moved into the bundle: {SourceIdentifiers}.", failedCompactMoves.Count, attempted, string.Join(", ", failedCompactMoves));

        return result;
    }

    /// <summary>
    /// Lists the metrics whose described value differs between stored and incoming, ordered by
    /// metric id with ordinal comparison. A metric missing from the file is shown as "(no value)".
    /// A metric new in the file keeps a null stored value.
    /// </summary>
    private static List<ReimportChange> Changes(MeasurementComponent stored, MeasurementComponent incoming, SchemaFamilies schemas, IReadOnlyList<Metric>? declaredMetrics)
    {
        Dictionary<string, string> Values(CompactMeasurement row)
        {
            // When a metric repeats, the last value wins, so only the final reading of each metric
            // is compared.
            return row.Data.Where(d => !IgnoredInComparison.Contains(d.MetricId)).GroupBy(d => d.MetricId).ToDictionary(group => group.Key, group => PorterImport.Describe(group.Last().Value), StringComparer.Ordinal);
        }

        var before = Values(ProcessOnly(stored));
        var after = Values(ProcessOnly(incoming));

        // Compared under the incoming file's own declaration, the same way the
        // import normalises it: a store written before normalisation existed
        // otherwise holds metrics no declaration will ever produce again, so
        // every file from that vendor reports every one of them as a change --
        // including the file that wrote them, a moment earlier in the same pass.
        var schema = schemas.For(incoming);

        return before.Keys.Union(after.Keys).Select(name =>
        {
            var existing = before.GetValueOrDefault(name);
            var arriving = after.GetValueOrDefault(name);

            // A value present on only one side, or any value with no schema or declaration to
            // normalise it, is compared as the raw description.
            if (existing == null || arriving == null || schema == null || declaredMetrics == null)
                return (name, existing, arriving);

            var metric = declaredMetrics.FirstOrDefault(m => m.MetricIds.Contains(name) || string.Equals(m.MetricName, name, StringComparison.OrdinalIgnoreCase));

            if (metric == null)
                return (name, existing, arriving);

            // The first of the metric's ids that the schema treats as a value component picks the
            // format. Without one, the metric name is used.
            var key = metric.MetricIds.FirstOrDefault(schema.ValueComponentKeys.Contains) ?? metric.MetricName;

            return (name,
                ValueFormat.Decide(key, before[name].Trim(), metric, schema).Text,
                ValueFormat.Decide(key, after[name].Trim(), metric, schema).Text);
        }).Where(change => change.Item2 != change.Item3).OrderBy(change => change.Item1, StringComparer.Ordinal).Select(change => new ReimportChange(change.Item1, change.Item2, change.Item3 ?? "(no value)")).ToList();
    }

    /// <summary>
    /// The held-back measurements of one file, shown together at the end of the
    /// run. Each waits on its own answer -- a file can differ in any of its measurements.
    /// </summary>
    private async Task ResolveHeldBack(List<HeldBackMeasurement> heldBack, string fileName, HashSet<string> metricIds, SchemaFamilies schemas, List<CompactMeasurement> result, List<string> failedCompactMoves)
    {
        ReimportResolution resolution;

        try
        {
            resolution = await importInteraction.ResolveReimport(new ReimportContext(fileName, heldBack.Select(item => item.Conflict).ToList()));
        }
        catch (Exception ex)
        {
            // Nobody to ask, so the stored measurements stand.
            RLog.Warning("Re-import decision for {File} failed, keeping the stored measurements: {Message}", fileName, ex.Message);

            resolution = ReimportResolution.KeepAll;
        }

        // The count of values that take the file's values is worked out from the answer before any
        // write is made. A failed write later does not lower it.
        RLog.Info("Re-import of {File}: {Changed} measurement(s) differ from the stored ones, {TakeNew} take the file's values.", fileName, heldBack.Count, heldBack.Count(item => resolution.TakeNew.Contains(item.Conflict.SourceIdentifier)));

        // In the order they were read, so the record reads like the file it came from.
        foreach (var item in heldBack)
        {
            try
            {
                var component = item.StoredComponent;
                var meta = item.StoredMeta;

                if (resolution.TakeNew.Contains(item.Conflict.SourceIdentifier))
                {
                    var tuple = item.Tuple;

                    // Taking the file's values keeps the stored identifiers, so the meta and
                    // measurement are overwritten in place and not duplicated.
                    tuple.Meta.Identifier = item.StoredMeta.Identifier;
                    tuple.Meta.MeasurementIdentifier = item.StoredMeta.MeasurementIdentifier;

                    await Database.UpdateMeasurementMeta(VaultIdInternal, tuple.Meta);

                    tuple.Component.Identifier = item.StoredMeta.MeasurementIdentifier;
                    await Database.UpdateMeasurement(VaultIdInternal, tuple.Component);

                    // As in the first pass, files that are not stored yet make the tree come from
                    // the database copy, falling back to the file's own component.
                    component = HasUnstoredFiles(tuple.Component) ? await Database.GetMeasurement(VaultIdInternal, item.StoredMeta.MeasurementIdentifier!, decompress: false) ?? tuple.Component : tuple.Component;
                    meta = tuple.Meta;
                }

                // The compact row is rebuilt either way: a taken file's new
                // values have to replace what the first import filed, and the
                // same rebuild is what would have run had there been no prompt.
                var compact = item.Row;

                ProcessMeta(meta, compact);

                if (component.Components != null)
                    ProcessComponentsRecursively(component.Components, compact, metricIds, schemas.For(component));

                StampNew([compact]);

                await Database.UpsertOrMoveCompactMeasurement(VaultIdInternal, compact);

                result.Add(compact);
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "Re-import of {SourceIdentifier} failed", item.Conflict.SourceIdentifier);

                // A failed resolution is reported as a failed move, because the measurement itself
                // was already stored in the first pass.
                failedCompactMoves.Add(item.Conflict.SourceIdentifier);
            }
        }
    }

    /// <summary>
    /// The porters built into this installation, loaded from the vendor's own
    /// project where one was installed. Empty without a licensed project:
    /// there is no catalogue to fall back on, and nothing a table could default to.
    /// </summary>
    private async Task<IReadOnlyList<LoadedPorter>> LoadedPorters()
    {
        if (porterService == null)
            return Array.Empty<LoadedPorter>();

        await porterService.Initialize();

        // A service that failed to initialise still throws out of Initialize. Only an unlicensed
        // one yields no porters.
        return porterService.IsLicensed ? porterService.Porters : Array.Empty<LoadedPorter>();
    }

    /// <summary>Every extension the project claims.</summary>
    private async Task<HashSet<string>> PorterExtensions()
    {
        var porters = await LoadedPorters();

        // Extensions are normalised to a lower-case, dot-prefixed form, so "CSV" and ".csv" count
        // as one entry. Porters that failed to load add nothing.
        return porters.Where(porter => porter.Succeeded).SelectMany(porter => porter.Manifest?.Extensions ?? []).Select(extension => extension.StartsWith('.') ? extension.ToLowerInvariant() : "." + extension.ToLowerInvariant()).ToHashSet();
    }

    /// <summary>The porters that claim this file, strongest first.</summary>
    private async Task<List<PorterCandidate>> PorterCandidates(string name, byte[] data, Func<string, byte[]?>? sibling)
    {
        var porters = await LoadedPorters();

        return PorterImport.Detect(porters, name, data, sibling).Where(candidate => candidate.Confidence != PorterMatch.None).ToList();
    }

    /// <summary>
    /// Chooses between the claimants for one file. The import asks only when
    /// the file named its porter, or when several claimants are equally sure:
    /// everywhere else the answer is the obvious one, and popping up per file
    /// would train the operator to dismiss prompts.
    /// </summary>
    private async Task<PorterCandidate?> ChoosePorter(string name, List<PorterCandidate> candidates, bool userAsked)
    {
        if (candidates.Count == 0)
            return null;

        // Without userAsked, only the candidates equal in confidence to the first are offered,
        // which relies on Detect returning the strongest first.
        var offered = userAsked ? candidates : candidates.Where(candidate => candidate.Confidence == candidates[0].Confidence).ToList();

        if (offered.Count == 1 && !userAsked)
            return offered[0];

        var chosen = await importInteraction.ChooseImporter(new ImporterChoiceContext(name, offered.Select(candidate => new ImporterOption(candidate.Label, candidate.Confidence.ToString().ToLowerInvariant())).ToList(), userAsked));

        // Both a dismissed dialog and an index out of range count as cancellation, which
        // ImportWithPorterChoice turns into an empty result.
        if (chosen == null || chosen.Value < 0 || chosen.Value >= offered.Count)
            throw new OperationCanceledException("No importer was chosen for " + name + ".");

        return offered[chosen.Value];
    }

    /// <summary>Whether the live project is available -- so the Import ribbon can say so.</summary>
    public async Task<bool> CanImportWithPorters()
    {
        return (await LoadedPorters()).Any(porter => porter.Succeeded);
    }

    /// <summary>
    /// The Import-with-porters command: the operator picks a file and names the
    /// porter for it. Runs on the normal import pipeline; the route's own
    /// operation manager (start/progress/cancel) drives it. Returns the bundle
    /// the file became part of, empty when nothing imported.
    /// </summary>
    public async Task<(string? BundleId, string? FileName)> ImportWithPorterChoice(CancellationToken cancellationToken, Action<double>? progressCallback)
    {
        var paths = await linkFilePickerService.PickFilesAsync(new CorUI.Services.FilePickerOptions { AllowMultiple = false }, default);
        var path = paths?.FirstOrDefault();

        if (path == null)
            return (null, null);

        var name = Path.GetFileName(path);
        var data = await File.ReadAllBytesAsync(path, cancellationToken);

        var directory = Path.GetDirectoryName(path);
        // Sibling lookups are limited to files under the picked file's folder. A relative path
        // that resolves outside it, such as "../x", returns null rather than reading the file.
        Func<string, byte[]?>? sibling = directory == null ? null : relative =>
        {
            var resolved = Path.GetFullPath(Path.Combine(directory, relative));

            if (!resolved.StartsWith(Path.GetFullPath(directory).TrimEndingDirectorySeparator() + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(resolved))
                return null;

            return File.ReadAllBytes(resolved);
        };

        var porters = await LoadedPorters();
        // Unlike PorterCandidates, candidates that match with confidence None are not filtered out
        // here, so the operator can still name a porter that did not recognise the file.
        var candidates = PorterImport.Detect(porters, name, data, sibling);

        PorterCandidate? porter;

        try
        {
            // With userAsked the operator is always prompted, even when only one porter applies.
            porter = await ChoosePorter(name, candidates, userAsked: true);
        }
        catch (OperationCanceledException)
        {
            return (null, null);
        }

        if (porter == null)
            return (null, null);

        string? bundleId = null;

        // Off the calling thread like the other imports: the porter's full parse
        // and the storage behind it must run with no synchronization context.
        await Task.Run(async () =>
        {
            bundleId = await ImportDevicePayload(name, new DeviceImport("Porter " + porter.Label, PorterImport.Importer(porter, name, sibling, cancellationToken)), data: data, offset: null, cancellationToken, progressCallback, source: porter.Porter.Title + " (porter)");
        }, cancellationToken);

        return (bundleId, name);
    }

    private async Task EnsureDeclaredSchema(string schemaName, IReadOnlyList<Metric> metrics, HashSet<string> metricIds)
    {
        var hash = SchemaHash.Compute(metricIds);

        // A hash match takes precedence. The name is only a fallback, and it only matches schemas
        // that are not built in.
        var schema = await schemaService.FindSchemaByHash(hash)
                     ?? (await schemaService.GetAllSchemas()).FirstOrDefault(schema => !schema.IsBuiltIn && schema.Name == schemaName);

        // Built-in schemas are never changed by a declaration.
        if (schema != null && schema.IsBuiltIn)
            return;

        if (schema == null)
        {
            await schemaService.CreateSchema(new DeviceSchema
            {
                Name = schemaName,
                Hashes = [hash],
                Metrics = metrics.ToList()
            });

            return;
        }

        // Declared metrics replace stored ones with the same MetricId. Other stored metrics are
        // kept, and the declared ones are appended after them.
        schema.Metrics = schema.Metrics.Where(metric => metrics.All(declared => declared.MetricId != metric.MetricId)).Concat(metrics).ToList();

        if (!schema.Hashes.Contains(hash))
            schema.Hashes.Add(hash);

        // Once a declaration has confirmed it, the schema is no longer marked as a best guess.
        schema.IsBestGuess = false;

        await schemaService.UpdateSchema(schema);
    }

    /// <summary>
    /// Inserts buffered rows in one statement and empties the buffer. A
    /// failure is logged and the batch abandoned rather than aborting the run.
    /// </summary>
    private async Task FlushCompactMeasurements(List<CompactMeasurement> insertBatch)
    {
        if (insertBatch.Count == 0)
            return;

        StampNew(insertBatch);

        try
        {
            await Database.AddCompactMeasurements(VaultIdInternal, insertBatch);
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Error inserting compact measurement batch");
        }

        // The buffer is cleared even after a failed insert, so those rows are lost rather than
        // retried with the next batch.
        insertBatch.Clear();
    }

    private static void ProcessMeta(MeasurementMeta meta, CompactMeasurement compactMeasurement)
    {
        // Index, name and comments are always written, even when empty. Group and mode are written
        // only when present.
        compactMeasurement.Meta.Add(new CompactData("Meta_Index", meta.Index));
        compactMeasurement.Meta.Add(new CompactData("Meta_Name", meta.Name));
        compactMeasurement.Meta.Add(new CompactData("Meta_Comments", meta.Comments));

        if (meta.GroupIdentifier != null)
            compactMeasurement.Meta.Add(new CompactData("Meta_Group", meta.GroupIdentifier));

        // The vendor's own group label -- the mode the sample was measured
        // through. Kept apart from Meta_Group, which is the operator's.
        if (meta.GroupLabel != null)
            compactMeasurement.Meta.Add(new CompactData("Meta_Mode", meta.GroupLabel));
    }

    private async Task<CategoryImportContext> LoadCategoryImportContext()
    {
        try
        {
            var context = new CategoryImportContext { IsAvailable = true };

            foreach (var category in await dAccess.CategoryDb.GetCategories(VaultIdInternal!))
                context.Categories[category.Identifier!] = category;

            foreach (var instance in await dAccess.CategoryDb.GetInstances(VaultIdInternal!, null))
            {
                // Instance names are keyed per category after trimming and lower-casing, so " Red"
                // and "red" resolve to the same instance, and a duplicate overwrites the earlier
                // one.
                context.InstancesByName[(instance.CategoryId, instance.Name.Trim().ToLowerInvariant())] = instance;
                context.InstancesById[instance.Identifier!] = instance;
            }

            return context;
        }
        catch (Exception ex)
        {
            // When loading fails, the context is marked unavailable and the import continues
            // without categories rather than failing.
            RLog.Error(ex, "Categories unavailable during import, falling back to plain meta fields");

            return new CategoryImportContext { IsAvailable = false };
        }
    }
}
