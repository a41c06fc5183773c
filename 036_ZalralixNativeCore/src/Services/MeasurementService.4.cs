using Formulas;
using LiteDB;
using Zalralix.Enums;
using Zalralix.Helpers;
using Zalralix.NativeCore.Helper;
using Zalralix.NativeCore.Services.Sync;
using Zalralix.Services;
using Jalsavo.AppearanceElements.Porters.Cxf.Business;
using Jalsavo.AppearanceElements.Porters.Cxf.Data.Entities;
using Jalsavo.AppearanceElements.Porters.Cxf.Data.Enums;
using Jalsavo.AppearanceElements.Porters.Devices;
using Jalsavo.AppearanceElements.Porters.Devices.Entities.DeviceMeasurements;
using Jalsavo.AppearanceElements.Porters.Devices.SF10B;
using Jalsavo.AppearanceElements.Porters.Devices.SF10BDatabase;
using Jalsavo.AppearanceElements.Porters.Json.Business;
using Jalsavo.AppearanceElements.Porters.Rpf;
using Jalsavo.Vault.Database;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Porter.Sdk.Metrics;
using Jalsavo.SeltaVex.Helper;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Porter.Business;
using Jalsavo.Sdk.Porter.Helpers;
using Schema;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using System.Runtime.CompilerServices;

namespace Zalralix.NativeCore.Services;

public partial class MeasurementService : IMeasurementService
{
    private async Task<string> ImportDevicePayload(string name, DeviceImport device, byte[] data, string existingBundleId, CancellationToken cancellationToken, Action<double> progressCallback, string declaredSchemaName = null)
    {
        var payload = await device.Importer.ImportMeasurementsFromByteArray(data);
        var failures = payload.Results.Where(result => !result.Successful).ToList();
        RLog.Info("Import of {FileName} as {Format}: {Count} measurements, {Failed} unreadable.", name, device.Format, payload.Measurements.Count, failures.Count);
        foreach (var failure in failures)
        {
            RLog.Warning("Import of {FileName}: {Error}", name, failure.ErrorMessage ?? failure.Exception?.Message);
        }

        // Only a file with no readable record at all is rejected. If some records fail, they are
        // logged above and the readable ones are still imported.
        if (payload.Measurements.Count == 0 && failures.Count > 0)
        {
            throw new InvalidDataException($"{name}: {failures[0].ErrorMessage ?? failures[0].Exception?.Message}");
        }

        var families = await GetSchemaFamilies();

        // Append into an existing bundle when one is given, otherwise start a new one from the file.
        MeasurementBundle measurementBundle = null;
        if (!string.IsNullOrEmpty(existingBundleId))
        {
            measurementBundle = await GetMeasurementBundle(existingBundleId);
        }

        var isNewBundle = measurementBundle == null;
        if (measurementBundle == null)
        {
            measurementBundle = new MeasurementBundle
            {
                Identifier = ObjectId.NewObjectId().ToString(),
                Name = name,
                LastAccessed = DateTime.Now,
            };
        }

        // Record numbers continue after the highest index already in the bundle. If its highest
        // index is 12, three new records become 13, 14 and 15. A new bundle starts at 1.
        var nextIndex = isNewBundle ? 1 : await Database.GetMaxCompactMeasurementIndex(VaultIdInternal, measurementBundle.Identifier) + 1;

        var tuples = payload.Measurements.ToList();
        foreach (var tuple in tuples)
        {
            // Indexes are set on the tuples before conversion, so the compact rows take their
            // numbers from them.
            tuple.Meta.Index = nextIndex++;
        }

        var metricIds = new HashSet<string>();
        var categoryContext = await LoadCategoryImportContext();
        var compactMeasurements = await ConvertMeasurementTupleToCompact(tuples.AsAsyncEnumerable(), measurementBundle, metricIds, families, cancellationToken, categoryContext, failOnAnyUnknownMetric: false, loggingName: name, sourceMetrics: payload.Metrics);
        // Progress is reported once, as complete, after all tuples have been converted in one
        // pass.
        progressCallback(1d);
        StoreImportCategorySummary(measurementBundle.Identifier, categoryContext);

        // The caller names the expected schema family; make sure that schema exists locally.
        if (declaredSchemaName is not null && payload.Metrics.Count > 0)
        {
            await EnsureDeclaredSchema(declaredSchemaName, payload.Metrics, metricIds);
        }

        var (schema, deviceSchema, schemaPath) = await ResolveImportSchema(name, metricIds, families.For(metricIds), compactMeasurements, families);

        // Meta metrics are merged first. The unknown-metric pass skips any metric the bundle
        // already holds, so this order keeps meta metrics from being added a second time as device
        // columns.
        MergeMetaMetricsIntoBundle(measurementBundle, compactMeasurements);
        MergeUnknownMetricsIntoBundle(measurementBundle, schema, compactMeasurements);
        MergeSchemaMetricsIntoBundle(measurementBundle, schema, metricIds);
        ApplySchemaReference(measurementBundle, deviceSchema, schemaPath);

        // The bundle is written only after all its metrics and the schema reference are set. An
        // existing bundle is updated in place rather than added again.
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

    /// <summary>
    /// Only a file stream has a directory to read sibling files from. Any other stream gets no
    /// sibling reader (null).
    /// </summary>
    private static Func<string, byte[]> SiblingReader(Stream stream)
    {
        if (stream is not FileStream { Name: { } path })
        {
            return null;
        }
        return SiblingReaderFor(path);
    }

    private static Func<string, byte[]> SiblingReaderFor(string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (directory is null)
        {
            return null;
        }

        return relative =>
        {
            // The relative name is resolved, including any "..", before the check. A sibling
            // outside the file's own directory, or one that does not exist, yields null.
            var candidate = Path.GetFullPath(Path.Combine(directory, relative));
            // The trailing separator makes the prefix test match whole directory names, so "data2"
            // does not pass as being inside "data".
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;
            if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(candidate))
            {
                return null;
            }

            return File.ReadAllBytes(candidate);
        };
    }

    /// <summary>
    /// Reads at most maxBytes from the stream's current position. ReadAsync may return fewer bytes
    /// than asked, so the loop keeps reading until the buffer is full or the stream ends.
    /// </summary>
    private static async Task<byte[]> ReadHead(Stream stream, int maxBytes, CancellationToken cancellationToken)
    {
        var buffer = new byte[maxBytes];
        var read = 0;
        int n;
        while (read < maxBytes && (n = await stream.ReadAsync(buffer.AsMemory(read, maxBytes - read), cancellationToken)) > 0)
        {
            read += n;
        }

        // A stream shorter than the sample is returned whole, with nothing cut.
        if (read < maxBytes)
        {
            return buffer[..read];
        }

        // A full sample is cut after its last complete line, so the format profile doesn't have to
        // reject a file just because its last line was cut off by the sample size.
        var cut = Array.LastIndexOf(buffer, (byte)'\n', read - 1);
        // If there is no newline, or the only one is the first byte, the full sample is kept
        // rather than returning almost nothing.
        return cut > 0 ? buffer[..(cut + 1)] : buffer[..read];
    }

    private static async Task<byte[]> ReadStream(Stream stream, CancellationToken cancellationToken)
    {
        using var memory = new MemoryStream();
        await stream.CopyToAsync(memory, cancellationToken);
        return memory.ToArray();
    }

    /// <summary>Reads a zip entry's bytes, releasing the entry stream.</summary>
    private static async Task<byte[]> ReadZipEntry(System.IO.Compression.ZipArchiveEntry zipEntry, CancellationToken cancellationToken)
    {
        Stream entryStream = zipEntry.Open();
        try
        {
            // The entry length is only a capacity hint. Zero leaves the stream to grow as needed.
            using var memory = new MemoryStream(zipEntry.Length > 0 ? (int)zipEntry.Length : 0);
            await entryStream.CopyToAsync(memory, cancellationToken);
            return memory.ToArray();
        }
        finally
        {
            if (entryStream != null)
            {
                await entryStream.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Matches the 24-hex-digit string form of an ObjectId, such as the bundle identifiers created
    /// below.
    /// </summary>
    private static bool IsDatabaseId(string identifier)
        => identifier.Length == 24 && identifier.All(Uri.IsHexDigit);

    /// <summary>Gives source-independent records a stable content identifier shared across devices.</summary>
    private static void GiveSourceIdentifiers(List<MeasurementComponentMetaTuple> tuples, byte[] entry)
    {
        // Records that already carry source identifiers keep them. Hashing is skipped when none
        // are missing.
        if (tuples.All(tuple => tuple.Meta.SourceIdentifier is not null))
        {
            return;
        }

        // The identifier is the first 24 hex digits of the SHA-256 of the whole entry, plus the
        // record's position. The same file bytes therefore always give the same identifiers,
        // whichever device reads them.
        var contentId = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(entry))[..24];
        for (var index = 0; index < tuples.Count; index++)
        {
            if (tuples[index].Meta.SourceIdentifier is not null)
            {
                continue;
            }

            var sourceIdentifier = $"rae:{contentId}:{index}";
            tuples[index].Meta.SourceIdentifier = sourceIdentifier;
            // A component's own identifier is kept. It only takes the record's identifier when it
            // has none.
            if (tuples[index].Component.SourceIdentifier is null)
            {
                tuples[index].Component.SourceIdentifier = sourceIdentifier;
            }
        }
    }

    private async Task<string> ImportCxf(string name, Stream fileStream, string existingBundleId, CancellationToken cancellationToken, Action<double> progressCallback)
    {
        using var memory = new MemoryStream();
        await fileStream.CopyToAsync(memory, cancellationToken);
        var data = memory.ToArray();

        var importer = new CxfFileImporter();
        var payload = await importer.ImportMeasurementsFromByteArray(data);
        var schema = await GetDefaultSchema();
        var knownMetricIds = schema.Metrics.Select(metric => metric.MetricId).ToHashSet();
        // The default schema is extended with the file's metrics that it lacks, so CxF values
        // match a metric instead of becoming unknown columns.
        schema = schema with
        {
            Metrics = [.. schema.Metrics, .. payload.Metrics.Where(metric => !knownMetricIds.Contains(metric.MetricId))],
        };

        MeasurementBundle measurementBundle = null;
        if (!string.IsNullOrEmpty(existingBundleId))
        {
            measurementBundle = await GetMeasurementBundle(existingBundleId);
        }

        var isNewBundle = measurementBundle == null;
        if (measurementBundle == null)
        {
            measurementBundle = new MeasurementBundle
            {
                Identifier = ObjectId.NewObjectId().ToString(),
                Name = name,
                LastAccessed = DateTime.Now,
            };
        }

        var nextIndex = isNewBundle ? 1 : await Database.GetMaxCompactMeasurementIndex(VaultIdInternal, measurementBundle.Identifier) + 1;

        var metricIds = new HashSet<string>();
        var compactMeasurements = new List<CompactMeasurement>();
        var categoryContext = await LoadCategoryImportContext();

        // CompactMeasurement rows as decoded from the file, keyed by the CXF measurement id,
        // so reference packages can attach their tolerances to the measurements they belong to.
        var compactByRowId = new Dictionary<string, CompactMeasurement>();

        var tuples = payload.Measurements.ToList();

        var processed = 0;
        foreach (var tuple in tuples)
        {
            // Cancelling stops conversion, but the rows converted so far are still stored in the
            // bundle below.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            var rowId = tuple.Meta.MeasurementIdentifier;
            tuple.Meta.Index = nextIndex++;
            var converted = await ConvertMeasurementTupleToCompact(new[] { tuple }.AsAsyncEnumerable(), measurementBundle, metricIds, SchemaFamilies.Single(schema), cancellationToken, categoryContext);
            compactMeasurements.AddRange(converted);
            // Only a record that converts to exactly one row can be targeted by a reference
            // package.
            if (rowId is not null && converted.Count == 1)
            {
                compactByRowId[rowId] = converted[0];
            }

            // Progress is the fraction of records done. For example, 3 of 12 reports 0.25.
            progressCallback(++processed / (double)tuples.Count);
        }

        StoreImportCategorySummary(measurementBundle.Identifier, categoryContext);

        // This unsaved bundle only gathers the metric list the CxF schema needs. The stored bundle
        // is filled after the schema is resolved.
        var bundleWithUnknownMetrics = new MeasurementBundle { Name = name };
        MergeUnknownMetricsIntoBundle(bundleWithUnknownMetrics, schema, compactMeasurements);

        var bundleWithMetrics = bundleWithUnknownMetrics;
        MergeSchemaMetricsIntoBundle(bundleWithMetrics, schema, [.. metricIds]);

        // Make sure the CxF schema exists for the imported metrics.
        await EnsureDeclaredSchema(CxfSchemaName, bundleWithMetrics.Metrics, metricIds);

        var (loadedSchema, deviceSchema, schemaPath) = await ResolveImportSchema(name, metricIds, schema, compactMeasurements);

        MergeMetaMetricsIntoBundle(measurementBundle, compactMeasurements);
        MergeUnknownMetricsIntoBundle(measurementBundle, loadedSchema, compactMeasurements);
        MergeSchemaMetricsIntoBundle(measurementBundle, loadedSchema, metricIds);
        ApplySchemaReference(measurementBundle, deviceSchema, schemaPath);

        await ApplyCxfReferences(measurementBundle, payload.References, compactByRowId);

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

    private async Task ApplyCxfReferences(MeasurementBundle measurementBundle, IReadOnlyList<ReferenceDefinition> references, Dictionary<string, CompactMeasurement> compactByRowId)
    {
        if (references.Count == 0)
        {
            return;
        }

        // The colour-difference column is created only if at least one reference has a ΔE
        // tolerance. Otherwise no formula column is added.
        var deltaEMetricId = references.Any(reference => reference.DeltaETolerance is not null)
            ? await EnsureDeltaEFormulaColumn(measurementBundle)
            : null;

        foreach (var reference in references)
        {
            compactByRowId.TryGetValue(reference.StandardMeasurementIdentifier, out var compactMeasurement);
            // References whose standard record was not imported, or has no identifier yet, are
            // skipped.
            if (compactMeasurement?.Identifier is null)
            {
                continue;
            }

            var tolerance = new ReferenceTolerance
            {
                MeasurementId = compactMeasurement.Identifier,
                Name = reference.Name,
                IsManual = false,
                VisibleInGlobalReferenceManager = true,
            };

            foreach (var (metricId, bounds) in reference.Tolerances)
            {
                // Tolerances are kept only for metrics the standard record holds as a number. The
                // record's value becomes the target.
                if (compactMeasurement.Data.FirstOrDefault(d => d.MetricId == metricId)?.Value.ToNullableDouble() is not { } recordValue)
                {
                    continue;
                }

                // CxF gives a single pair of bounds, so the warning and error limits are the same.
                tolerance.Values[metricId] = new ToleranceValue
                {
                    Value = recordValue,
                    WarningLower = bounds.Lower,
                    WarningUpper = bounds.Upper,
                    ErrorLower = bounds.Lower,
                    ErrorUpper = bounds.Upper,
                };
            }

            if (reference.DeltaETolerance is { } deltaETolerance && deltaEMetricId is not null)
            {
                // ΔE is measured against the standard itself, so its target is 0 and the tolerance
                // is used as both bounds.
                tolerance.Values[deltaEMetricId] = new ToleranceValue
                {
                    Value = 0,
                    WarningLower = deltaETolerance,
                    WarningUpper = deltaETolerance,
                    ErrorLower = deltaETolerance,
                    ErrorUpper = deltaETolerance,
                };
            }

            try
            {
                var stored = await sx.ComparisonDb.AddReferenceConfig(VaultIdInternal, tolerance);
                if (stored.Identifier is not null)
                {
                    measurementBundle.ReferenceTolerances.Add(new StoredReferenceTolerance
                    {
                        ToleranceId = stored.Identifier,
                        IsActive = references.Count == 1,
                    });
                }
            }
            catch (Exception exception)
            {
                RLog.Error(exception, "Error creating reference tolerance from CXF QC set {Name}", reference.Name);
            }
        }
    }

    private async Task<string> EnsureDeltaEFormulaColumn(MeasurementBundle measurementBundle)
    {
        try
        {
            // An existing column with the same name is reused, so repeated imports do not create
            // duplicate ΔE columns.
            var existing = (await sx.FormulaDb.GetFormulaColumns(VaultIdInternal)).FirstOrDefault(existing => existing.Name == DeltaEFormulaColumnName);
            var column = existing ?? await sx.FormulaDb.AddFormulaColumn(VaultIdInternal, new FormulaColumn
            {
                Name = DeltaEFormulaColumnName,
                Formula = DeltaEFormula,
                ResultType = FormulaResultType.Number,
                DecimalPlaces = 2,
            });

            // Without a stored identifier the column cannot be linked, so ΔE tolerances are left
            // out.
            if (column.Identifier is null)
            {
                return null;
            }

            // A bundle links the column at most once.
            if (measurementBundle.FormulaColumns.All(stored => stored.FormulaColumnId != column.Identifier))
            {
                measurementBundle.FormulaColumns.Add(new StoredFormulaColumn
                {
                    FormulaColumnId = column.Identifier,
                    IsActive = true,
                });
            }

            return column.MetricId;
        }
        catch (Exception exception)
        {
            RLog.Error(exception, "Error creating dE*ab formula column for CXF import");
            return null;
        }
    }

    private static void MergeSchemaMetricsIntoBundle(MeasurementBundle measurementBundle, Schema.Schema schema, HashSet<string> metricIds)
    {
        foreach (var metric in schema.Metrics)
        {
            // A metric id also covers its indexed parts. For example, "R" brings in "R[400]" and
            // "R[410]".
            if (metricIds.Any(metricId => metric.MetricId == metricId || metric.MetricId.StartsWith(metricId + "[", StringComparison.Ordinal)))
            {
                var index = measurementBundle.Metrics.FindIndex(m => m.MetricId == metric.MetricId);
                if (index < 0)
                {
                    measurementBundle.Metrics.Add(metric);
                }
                else if (PlaceholderMetrics.IsPlaceholder(measurementBundle.Metrics[index]) && !PlaceholderMetrics.IsPlaceholder(metric))
                {
                    // Once the real metric is known, replace the placeholder with full metadata.
                    measurementBundle.Metrics[index] = metric;
                }
            }
        }
    }

    private static void MergeUnknownMetricsIntoBundle(MeasurementBundle measurementBundle, Schema.Schema schema, List<CompactMeasurement> compactMeasurements)
    {
        foreach (var data in compactMeasurements.SelectMany(compactMeasurement => compactMeasurement.Data))
        {
            // Skipped: empty values, category ids, hidden provenance fields, metrics already in
            // the bundle, and any id that is a prefix of a schema metric, such as the base of an
            // indexed metric.
            if (data.Value is null || CategoryFields.IsIdField(data.MetricId) || ProvenanceFields.IsHiddenField(data.MetricId) || measurementBundle.Metrics.Any(metric => metric.MetricId == data.MetricId) || schema.Metrics.Any(metric => metric.MetricId.StartsWith(data.MetricId)))
            {
                continue;
            }

            // Values that fit a schema condition metric are added as that metric, not as a plain
            // device column.
            if (TryDeriveConditionMetric(schema, data.MetricId, out var conditionMetric))
            {
                measurementBundle.Metrics.Add(conditionMetric);
                continue;
            }

            // Only numeric CLR values make a Number column, shown with 2 decimals. Anything else,
            // including numeric text, becomes Text.
            var metricDataType = data.Value is double or float or decimal or int or long ? DataTypes.Number : DataTypes.Text;
            measurementBundle.Metrics.Add(new Schema.Metric(data.MetricId, "device", new Dictionary<string, string> { ["en-US"] = data.MetricId }, metricDataType)
            {
                Decimals = metricDataType == DataTypes.Number ? 2 : null,
            });
        }
    }
}
