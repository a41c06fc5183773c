using Zalralix.Services;
using Zalralix.Services.Provenance;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Provides functionality for managing and processing measurement-related data, including importing, exporting, and updating measurement bundles and metadata.
/// </summary>
/// <remarks>The MeasurementService class manages the lifecycle of measurement bundles, including creation,
/// import, incremental updates, and schema alignment.
/// 
/// Compact represenation of the Measurements
/// </remarks>
public partial class MeasurementService : IMeasurementService
{
    /// <summary>
    /// Builds a per-condition variant of a schema metric from an id of the form "base@value". For
    /// example "Temp@20" copies metric "Temp", takes the id "Temp@20" and appends " 20°" to every
    /// localized name. Returns false when the base id is not in the schema.
    /// </summary>
    private static bool TryDeriveConditionMetric(Schema.Schema schema, string metricId, [NotNullWhen(true)] out Schema.Metric derived)
    {
        derived = null;

        var at = metricId.IndexOf('@');
        // The '@' must have text on both sides. "@20" (at index 0), "Temp@" (at the end) and ids
        // with no '@' (index -1) are all rejected.
        if (at <= 0 || at == metricId.Length - 1) return false;

        var baseId = metricId[..at];
        var baseMetric = Array.Find(schema.Metrics, metric => metric.MetricId == baseId);
        if (baseMetric == null) return false;

        var value = metricId[(at + 1)..];
        // A value that already ends in the degree sign is kept as is, so "20°" stays "20°" and
        // does not become "20°°".
        var conditionLabel = value.EndsWith('°') ? value : value + "°";

        // The record copy leaves the base metric untouched. When the base has no names, Names
        // stays null instead of throwing.
        var metric = baseMetric with
        {
            MetricId = metricId,
            Names = baseMetric.Names?.ToDictionary(pair => pair.Key, pair => pair.Value + " " + conditionLabel)
        };

        derived = metric;
        return true;
    }

    /// <summary>
    /// Stamps the acting person onto every resolvable row before it is persisted.
    /// </summary>
    /// <remarks>
    /// One tick for the whole batch rather than one clock read per row. Rows that already carry the field
    /// keep it — the field is never overwritten.
    /// </remarks>
    private void StampNew(IReadOnlyCollection<CompactMeasurement> rows)
    {
        // A creator read from the file is adopted first, even with no current person. Otherwise
        // the stamping below would see an empty Meta_CreatedBy and put the acting person in place
        // of the file's author.
        foreach (var row in rows) TakeForeignAuthor(row);

        var person = tb?.Current;
        if (person == null) return;

        var now = DateTimeOffset.Now;
        // The scope decides which pair gets written. A created batch gets only Created fields and
        // an imported batch only Imported fields, never both.
        var creating = ProvenanceScope.Current == ProvenanceKind.Created;

        foreach (var row in rows)
        {
            if (creating && !ProvenanceFields.Has(row, "Meta_CreatedBy")) ProvenanceFields.SetCreated(row, person, now);
            else if (!creating && !ProvenanceFields.Has(row, "Meta_ImportedBy")) ProvenanceFields.SetImported(row, person, now);
        }
    }

    /// <summary>
    /// Adopts the instrument's own check of the file when it names a real person.
    /// </summary>
    private static void TakeForeignAuthor(CompactMeasurement row)
    {
        // A row that already has a creator keeps it. That value is never replaced by the file's
        // author.
        if (ProvenanceFields.Has(row, "Meta_CreatedBy")) return;

        var author = row.GetDataFor(X3pCreatorMetric) as string;
        // Null, empty and placeholder names are treated as no author. The trim means a placeholder
        // padded with spaces still matches.
        if (string.IsNullOrEmpty(author) || PlaceholderAuthors.Contains(author.Trim())) return;

        var properties = new Dictionary<string, string> { ["Meta_CreatedBy"] = author };
        // The created time is added only when the date metric holds a DateTime. Otherwise only the
        // author is taken over.
        if (row.GetDataFor(DateMetric) is DateTime taken) properties["Meta_CreatedAt"] = ProvenanceFields.Format(taken);

        ProvenanceFields.TakeFromFile(row, properties);
    }

    /// <summary>
    /// Adds the stamped provenance fields to the bundle's meta metrics.
    /// </summary>
    private void AddStampedProvenanceMetrics(MeasurementBundle bundle)
    {
        // This mirrors StampNew. Without a current person no rows were stamped, so no empty
        // provenance columns are declared.
        if (tb?.Current == null) return;

        var fields = ProvenanceScope.Current == ProvenanceKind.Created
            ? new[] { "Meta_CreatedBy", "Meta_CreatedAt" }
            : new[] { "Meta_ImportedBy", "Meta_ImportedAt" };

        foreach (var field in fields)
        {
            // Duplicates are checked by MetricId, so calling this again on the same bundle adds
            // nothing.
            if (bundle.Meta.All(metric => metric.MetricId != field)) bundle.Meta.Add(ProvenanceFields.Metric(field));
        }
    }

    /// <summary>
    /// Declares every meta id seen on any row as a bundle meta metric, each at most once. Known
    /// visible provenance fields use their own definition. Every other id becomes a plain text
    /// metric in category "meta", with the id itself as its en-US name.
    /// </summary>
    private static void MergeMetaMetricsIntoBundle(MeasurementBundle measurementBundle, List<CompactMeasurement> compactMeasurements)
    {
        foreach (var compactMeasurement in compactMeasurements)
        {
            foreach (var metadata in compactMeasurement.Meta)
            {
                if (measurementBundle.Meta.All(m => m.MetricId != metadata.MetricId) && ProvenanceFields.IsVisibleField(metadata.MetricId))
                {
                    measurementBundle.Meta.Add(ProvenanceFields.Metric(metadata.MetricId));
                }
                else if (measurementBundle.Meta.All(m => m.MetricId != metadata.MetricId))
                {
                    measurementBundle.Meta.Add(new Schema.Metric(
                        metricId: metadata.MetricId,
                        categoryId: "meta",
                        names: new() { { "en-US", metadata.MetricId } },
                        dataType: Schema.DataTypes.Text));
                }
            }
        }
    }

    /// <summary>
    /// Imports measurements — asynchronously — from the provided sequence of meta tuples and adds them to a new measurement bundle with the specified name.
    /// </summary>
    /// <param name="metaTuples">A collection of tuples containing measurement metadata and associated binary data to be imported.</param>
    /// <param name="name">The name to assign to the newly created measurement bundle.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the import operation.</param>
    /// <returns>The identifier of the newly created measurement bundle containing the imported measurements.</returns>
    public async Task<string> ImportMeasurementComponentMetaTuples(IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, string name, CancellationToken cancellationToken, Action<double> progressCallback)
    {
        // The fixed identifier makes each import replace the previous one: the same bundle id is
        // cleared and recreated every time.
        var measurementBundle = new MeasurementBundle
        {
            // That is our dummy device id. 
            Identifier = "507f1f55bcf96cd799438110",
            Name = name,
            LastAccessed = DateTime.Now
        };

        // Resolve the device schema families once, and collect the observed metric ids across the
        // whole import.
        var families = await GetSchemaFamilies();
        var observedMetricIds = new HashSet<string>();

        // Replace every existing row of this fixed-id bundle before importing.
        try
        {
            // The old rows are removed before conversion, which may write new rows under the same
            // bundle id. Doing it afterwards would delete the fresh import too. A failure is only
            // logged, so a leftover row can survive next to the new ones.
            await Database.DeleteCompactMeasurementsByBundle(VaultIdInternal, measurementBundle.Identifier);
        }
        catch (Exception ex)
        {
            RLog.Error("Error clearing compact measurements for bundle {BundleId}: {Error}", measurementBundle.Identifier, ex);
        }

        var compactMeasurements = await ConvertMeasurementTupleToCompact(metaTuples, measurementBundle, observedMetricIds, families, cancellationToken);
        // The family is resolved only after conversion, because observedMetricIds is filled while
        // the tuples are being converted.
        var resolved = families.For(observedMetricIds);

        // Always promote the measurements' meta and data into the bundle, regardless of what the
        // resolved schema declares.
        MergeMetaMetricsIntoBundle(measurementBundle, compactMeasurements);
        // The three merges run in order: meta, then schema-declared metrics, then whatever is left
        // unknown. The unknown merge relies on the first two having already declared their ids.
        MergeSchemaMetricsIntoBundle(measurementBundle, resolved, observedMetricIds);
        MergeUnknownMetricsIntoBundle(measurementBundle, resolved, compactMeasurements);

        try
        {
            // Deleting and then adding stands in for an upsert. AddMeasurementBundle would
            // otherwise meet an existing record with the same id.
            await Database.DeleteMeasurementBundle(VaultIdInternal, measurementBundle.Identifier);
        }
        catch (Exception ex)
        {
            // If we can't delete it, maybe it doesn't exist, which is fine.
            RLog.Error("{Error}", ex);
        }
        await Database.AddMeasurementBundle(VaultIdInternal, measurementBundle);
        return measurementBundle.Identifier;
    }

    /// <summary>
    /// Appends measurements from the specified tuples to the existing measurement bundle with the given identifier. If no bundle exists with the specified identifier,
    /// a new measurement bundle is created using the provided name.
    /// </summary>
    /// <param name="name">The name to assign to the measurement bundle if a new bundle is created. This parameter is ignored when appending to an
    /// existing bundle.</param>
    /// <param name="metaTuples">A collection of tuples containing measurement metadata to be appended.</param>
    /// <param name="cancellationToken">A token that can be used to cancel the operation before it completes.</param>
    /// <param name="existingBundleId">The identifier of the measurement bundle to append measurements to. If null or empty, a new bundle will be created for the measurements.</param>
    /// <returns>The identifier of the measurement bundle that was appended to or created.</returns>
    public async Task<string> AppendMeasurementTuples(string name, IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, CancellationToken cancellationToken, string existingBundleId = null)
    {
        var families = await GetSchemaFamilies();

        MeasurementBundle measurementBundle = null;
        if (!string.IsNullOrEmpty(existingBundleId))
        {
            // An id that is given but not found falls through to a new bundle. That bundle gets a
            // fresh ObjectId, not the requested id.
            measurementBundle = await GetMeasurementBundle(existingBundleId);
        }

        bool isNewBundle = measurementBundle == null;

        if (measurementBundle == null)
        {
            measurementBundle = new MeasurementBundle
            {
                Identifier = LiteDB.ObjectId.NewObjectId().ToString(),
                Name = name,
                LastAccessed = DateTime.Now
            };
        }

        // Number the appended tuples after the highest index already in the bundle.
        int nextIndex = isNewBundle ? 1 : (await Database.GetMaxCompactMeasurementIndex(VaultIdInternal, measurementBundle.Identifier) + 1);

        var observedMetricIds = new HashSet<string>();
        // The indices are assigned lazily as the stream is consumed. Tuples without Meta pass
        // through without using up a number.
        var compactMeasurements = await ConvertMeasurementTupleToCompact(WithSequentialIndices(metaTuples, nextIndex), measurementBundle, observedMetricIds, families, cancellationToken);
        var resolved = families.For(observedMetricIds);

        MergeMetaMetricsIntoBundle(measurementBundle, compactMeasurements);
        MergeSchemaMetricsIntoBundle(measurementBundle, resolved, observedMetricIds);
        MergeUnknownMetricsIntoBundle(measurementBundle, resolved, compactMeasurements);

        measurementBundle.LastAccessed = DateTime.Now;

        // A new bundle must be added and an existing one updated. Swapping the two calls would
        // fail or create a duplicate record.
        if (isNewBundle)
        {
            await Database.AddMeasurementBundle(VaultIdInternal, measurementBundle);
        }
        else
        {
            await Database.UpdateMeasurementBundle(VaultIdInternal, measurementBundle);
        }

        return measurementBundle.Identifier;
    }

    /// <inheritdoc />
    public event EventHandler<string> BundleMeasurementsChanged;

    /// <inheritdoc />
    public async Task<string> GetOrCreateManagedBundle(string managedBy, string name)
    {
        // Lookup is by the pair (managedBy, name). Calling twice with the same pair returns the
        // same id rather than creating a second bundle.
        await sx.WaitForInitialization();

        var existing = (await Database.GetMeasurementBundles(VaultIdInternal))
            .FirstOrDefault(bundle => bundle.ManagedBy == managedBy && bundle.Name == name);
        if (existing != null) return existing.Identifier;

        var bundle = new MeasurementBundle
        {
            Identifier = LiteDB.ObjectId.NewObjectId().ToString(),
            Name = name,
            ManagedBy = managedBy,
            LastAccessed = DateTime.Now
        };
        await Database.AddMeasurementBundle(VaultIdInternal, bundle);
        return bundle.Identifier;
    }

    /// <inheritdoc />
    public async Task SyncMeasurementTuples(string bundleId, IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, CancellationToken cancellationToken)
    {
        var existingBundle = await GetMeasurementBundle(bundleId);
        // Sync never creates a bundle. The target must already exist.
        var measurementBundle = existingBundle ?? throw new InvalidOperationException($"Measurement bundle {bundleId} does not exist.");

        var families = await GetSchemaFamilies();

        var observedMetricIds = new HashSet<string>();
        // The trailing true argument is passed only by sync. The event below fires only when at
        // least one row was converted.
        var compactMeasurements = await ConvertMeasurementTupleToCompact(metaTuples, measurementBundle, observedMetricIds, families, cancellationToken, null, true);
        var resolved = families.For(observedMetricIds);

        MergeMetaMetricsIntoBundle(measurementBundle, compactMeasurements);
        MergeSchemaMetricsIntoBundle(measurementBundle, resolved, observedMetricIds);
        MergeUnknownMetricsIntoBundle(measurementBundle, resolved, compactMeasurements);

        measurementBundle.LastAccessed = DateTime.Now;
        await Database.UpdateMeasurementBundle(VaultIdInternal, measurementBundle);

        if (compactMeasurements.Count > 0) BundleMeasurementsChanged?.Invoke(this, bundleId);
    }

    /// <inheritdoc />
    public async Task<int> CopyMeasurementsToBundle(string targetBundleId, IReadOnlyCollection<string> measurementIds, CancellationToken cancellationToken = default)
    {
        // Empty input returns before the target lookup. That means a missing target does not throw
        // in this case.
        if (measurementIds.Count == 0) return 0;

        var target = await GetMeasurementBundle(targetBundleId)
            ?? throw new InvalidOperationException($"Measurement bundle {targetBundleId} does not exist.");

        // Rebuild each selected measurement as meta tuples from its vault state.
        int copied = 0;
        // This is a lazy iterator. It runs, and copied is counted, only while
        // AppendMeasurementTuples consumes it, so copied is final only after the awaited append.
        async IAsyncEnumerable<MeasurementComponentMetaTuple> tuples()
        {
            foreach (var measurementId in measurementIds)
            {
                cancellationToken.ThrowIfCancellationRequested();

                Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement compact;
                try { compact = await Database.GetCompactMeasurement(VaultIdInternal, measurementId); }
                catch (Exception) { continue; } // a measurement row may legitimately be absent
                if (compact == null) continue;

                yield return new MeasurementComponentMetaTuple
                {
                    Meta = BuildMeasurementMeta(measurementId, compact),
                    Components = new List<MeasurementComponent> { new() { Data = compact } }
                };
                copied++;
            }
        }

        // Appending to the target gives the copies index numbers after the target's existing rows.
        await AppendMeasurementTuples(target.Name, tuples(), cancellationToken, targetBundleId);
        if (copied > 0) BundleMeasurementsChanged?.Invoke(this, targetBundleId);
        return copied;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<string>> GetMeasurementSourceIdentifiers(string bundleId)
    {
        var ids = await Database.GetCompactMeasurementIds(VaultIdInternal, bundleId);
        var sourceIdentifiers = new List<string>(ids.Count);

        foreach (var measurementId in ids)
        {
            try
            {
                var meta = await Database.GetMeasurementMeta(VaultIdInternal, measurementId);
                // Rows with no meta, or meta without a source identifier, add nothing. The result
                // can therefore be shorter than the row count.
                if (meta?.SourceIdentifier != null)
                {
                    sourceIdentifiers.Add(meta.SourceIdentifier);
                }
            }
            catch (Exception)
            {
                // Measurement might not have meta or something, skip it.
            }
        }
        
        return sourceIdentifiers;
    }

    /// <inheritdoc />
    public async Task<int> DeleteMeasurementsBySourceIdentifiers(string bundleId, IReadOnlyCollection<string> sourceIdentifiers)
    {
        var deletedMeasurementIds = new List<string>();

        foreach (var sourceId in sourceIdentifiers)
        {
            var meta = await Database.GetMeasurementMetaBySourceIdentifier(VaultIdInternal, sourceId);

            // Unknown source identifiers are skipped. Meta rows are deleted one by one, then the
            // compact rows in a single batch.
            if (meta?.MeasurementIdentifier != null)
            {
                await Database.DeleteMeasurement(VaultIdInternal, meta.MeasurementIdentifier);
                deletedMeasurementIds.Add(meta.MeasurementIdentifier);
            }
        }

        // This call also runs with an empty list. The event fires only when something was deleted.
        await Database.DeleteCompactMeasurements(VaultIdInternal, deletedMeasurementIds);
        if (deletedMeasurementIds.Count > 0) BundleMeasurementsChanged?.Invoke(this, bundleId);
        return deletedMeasurementIds.Count;
    }

    /// <inheritdoc />
    public async Task<int> DeleteMeasurementsNotIn(string bundleId, IReadOnlyCollection<string> keepSourceIdentifiers)
    {
        // The sender is authoritative: anything here that it did not send has been deleted there.
        var keep = new HashSet<string>(keepSourceIdentifiers, StringComparer.Ordinal);

        var ids = await Database.GetCompactMeasurementIds(VaultIdInternal, bundleId);
        var doomed = new List<string>();

        foreach (var measurementId in ids)
        {
            string sourceIdentifier = null;
            try
            {
                var meta = await Database.GetMeasurementMeta(VaultIdInternal, measurementId);
                sourceIdentifier = meta?.SourceIdentifier;
            }
            catch (Exception)
            {
                // No meta row of its own, so it cannot be matched, and an unmatchable row is not the
                // sender's to keep.
            }

            // Rows with no source identifier are always deleted, because the sender can never name
            // them.
            if (sourceIdentifier == null || !keep.Contains(sourceIdentifier)) doomed.Add(measurementId);
        }

        if (doomed.Count == 0) return 0;

        RLog.Info("Reducing bundle {BundleId} to the sender's {KeepCount} measurements: deleting {DeleteCount} rows that are no longer part of it.",
            bundleId, keep.Count, doomed.Count);

        return await DeleteMeasurements(bundleId, doomed);
    }

    /// <inheritdoc />
    public async Task<int> DeleteMeasurements(string bundleId, IReadOnlyCollection<string> measurementIds)
    {
        // Delete the meta rows too, not only the compact measurements.
        foreach (var measurementId in measurementIds)
        {
            // Meta rows are deleted first and compact rows after. The returned count is that of
            // the compact rows.
            await Database.DeleteMeasurement(VaultIdInternal, measurementId);
        }

        var deleted = await Database.DeleteCompactMeasurements(VaultIdInternal, measurementIds.ToList());
        if (deleted > 0) BundleMeasurementsChanged?.Invoke(this, bundleId);
        return deleted;
    }

    private static async IAsyncEnumerable<MeasurementComponentMetaTuple> WithSequentialIndices(IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, int nextIndex)
    {
        await foreach (var tuple in metaTuples)
        {
            if (tuple.Meta != null) tuple.Meta.Index = nextIndex++;
            yield return tuple;
        }
    }

    /// <summary>
    /// Resolves the schema for an import's metric ids, asking the user when none is known.
    /// </summary>
    private async Task<(Schema.Schema schema, DeviceSchema userDefinedSchema, string hash)> ResolveImportSchema(string fileName, IReadOnlyCollection<string> metricIds, Schema.Schema bestGuessBase, List<CompactMeasurement> compactMeasurements, SchemaFamilies families = null)
    {
        // No data values at all (e.g. the optical payload reads as zero columns) — keep the best guess.
        if (metricIds.Count == 0)
        {
            return (bestGuessBase, null, null);
        }

        // The hash covers only the metric ids, so two files with the same ids share one schema
        // entry.
        var hash = Schema.SchemaHash.Compute(metricIds);

        // An exact match wins outright — measurements are never re-labelled.
        var known = await sy.FindSchemaByHash(hash);

        // An exact hash match is definitive. A family match is not, so family candidates are validated
        // against the observed data before they are applied.
        if (known == null && families != null)
        {
            // A family match is tried only when there is no exact hash match. A family found this
            // way is applied without asking the user.
            var family = await FindBuiltInFamily(families, compactMeasurements);
            if (family != null)
            {
                RLog.Info("Schema for {FileName}: built-in {SchemaName} defines all its values, applied without asking.", fileName, family.Name);
                return (family.ToSchema(), family, hash);
            }
        }

        // A schema resolved by hash is tried only after the family check has failed.
        known ??= await sy.ResolveSchema(hash);

        if (known != null)
        {
            if (known.IsBestGuess)
            {
                // Best-guess schemas get their placeholder metrics filled from the base guess.
                // They are written back only when something was actually filled.
                var filled = PlaceholderMetrics.Repair(known.Metrics, bestGuessBase);
                if (filled > 0) await sy.UpdateSchema(known);
            }

            return (known.ToSchema(), known, hash);
        }

        // Unknown schema — derive a best guess from the data and hand it to the user.
        var untracked = new MeasurementBundle { Name = fileName };
        // Unknown metrics are merged before schema metrics here, unlike in the public import
        // paths. The bundle is temporary and is used only to collect guessed metrics for the
        // prompt.
        MergeUnknownMetricsIntoBundle(untracked, bestGuessBase, compactMeasurements);
        var observedIds = new HashSet<string>();
        foreach (var observedId in metricIds) observedIds.Add(observedId);
        MergeSchemaMetricsIntoBundle(untracked, bestGuessBase, observedIds);

        var userSchema = await PromptOrPersistGuess(fileName, hash, metricIds.ToArray(), untracked.Metrics);

        return (userSchema.ToSchema(), userSchema, hash);
    }

    /// <summary>
    /// Finds a built-in device schema whose value parameters the measurements really contain.
    /// Returns null when no family covers unambiguously.
    /// </summary>
    private async Task<DeviceSchema> FindBuiltInFamily(SchemaFamilies families, List<CompactMeasurement> compactMeasurements)
    {
        var observed = compactMeasurements
            .SelectMany(compactMeasurement => compactMeasurement.Data)
            .Where(data => data.Value != null && !CategoryFields.IsIdField(data.MetricId) && !ProvenanceFields.IsHiddenField(data.MetricId))
            .Select(data => data.MetricId)
            .ToHashSet(StringComparer.Ordinal);

        var match = families.Unambiguous(observed);
        if (match == null) return null;

        var builtIns = await sy.GetBuiltInSchemas();
        // Family and built-in schema are matched by Name. Renaming either one breaks the link and
        // gives null.
        return builtIns.FirstOrDefault(builtIn => builtIn.Name == match.Name);
    }

    /// <summary>
    /// Asks for a schema for an unknown hash and persists it, falling back to a best guess when none is given.
    /// </summary>
    private async Task<DeviceSchema> PromptOrPersistGuess(string fileName, string hash, IReadOnlyList<string> metricIds, List<Schema.Metric> bestGuessMetrics)
    {
        var response = await sz.HandleUnknownSchema(new UnknownSchemaContext(fileName, hash, metricIds, bestGuessMetrics));
        // If the user gives no answer, the guess is saved as a best-guess schema named after the
        // file without its extension.
        var userSchema = response ?? new DeviceSchema
        {
            Name = RText.GetOr("{0} (best guess)", Path.GetFileNameWithoutExtension(fileName) + " (best guess)", Path.GetFileNameWithoutExtension(fileName)),
            Hashes = new List<string> { hash },
            IsBestGuess = true,
            Metrics = bestGuessMetrics.ToList()
        };

        // A schema with no identifier is new and gets created. The hash is added first so that
        // later imports of the same data match it exactly.
        if (string.IsNullOrEmpty(userSchema.Identifier))
        {
            if (!userSchema.Hashes.Contains(hash))
                userSchema.Hashes.Add(hash);
            return await sy.CreateSchema(userSchema);
        }

        // An existing schema is written back only when this hash is new to it.
        if (!userSchema.Hashes.Contains(hash))
        {
            userSchema.Hashes.Add(hash);
            await sy.UpdateSchema(userSchema);
        }

        return userSchema;
    }

    /// <summary>
    /// Points the bundle at its schema. No-op when nothing could be resolved — null identifiers mean that.
    /// </summary>
    private static void ApplySchemaReference(MeasurementBundle bundle, DeviceSchema schema, string hash)
    {
        // Existing schema references are left as they are when nothing was resolved.
        if (schema == null) return;
        bundle.SchemaId = schema.Identifier;
        bundle.SchemaHash = hash;
    }

    private async Task<Schema.Schema> GetDefaultSchema()
    {
        var builtIn = await sy.GetBuiltInSchema();
        return builtIn.ToSchema();
    }

    /// <summary>
    /// Pairs every built-in device schema with its Schema, for family (metric-set) matching.
    /// </summary>
    private async Task<SchemaFamilies> GetSchemaFamilies()
    {
        var schemas = new List<Schema.Schema>();
        schemas.AddRange((await sy.GetBuiltInSchemas()).Select(schema => schema.ToSchema()));
        return new SchemaFamilies(schemas);
    }
}
