using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Dynamic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Zalralix.AiCore.Client;
using Zalralix.NativeCore.Helper;
using Zalralix.NativeCore.Services.Export.Measurements;
using Zalralix.NativeCore.Services.Porter;
using Zalralix.Services.Importers;
using Zalralix.Services;
using Zalralix.Services.Schemas;
using Schema.Filters;
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.AppearanceElements.Porters.Devices;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Geometry;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.DataVault.Entities.Describers;
using Jalsavo.DataVault.Entities.Extensions;
using Jalsavo.Vault.Database;
using Jalsavo.Vault.Database.Model;
using LiteDB;
using Zalralix.AiCore.Entities;
using Zalralix.AiCore.Entities.Request;
using Zalralix.AiCore.Entities.Response;
using Zalralix.Services.Provenance;
using Zalralix.Tools.CurveRefinement;
using Zalralix.Tools.ProfileSmoothing;
using Schema;
using Schema.Collections;
using Jalsavo.DataVault.Entities.Business.PostProcessing;
using Jalsavo.DataVault.Entities.Business.Analysis.Interpolation.Base;
using Jalsavo.DataVault.Entities.Business.Analysis.Image.Reflection;
using Jalsavo.DataVault.Entities.Business.Analysis.Peaks;

namespace Zalralix.NativeCore.Services
{
    public partial class MeasurementService : IMeasurementService
    {
        /// <summary>
        /// The category definitions / instances the import resolved automatically (definition identifier
        /// -> created or matched instances), captured so the app can flag them for review. Consumed once.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<CategoryInstance>> TakeImportCategorySummary(string bundleId)
        {
            // Removal makes the summary a one-shot read: a second call for the same bundle returns
            // null.
            lock (_importCategorySummaries)
                return _importCategorySummaries.Remove(bundleId, out var summary) ? summary : null;
        }

        /// <summary>
        /// Promotes a measurement's category metadata (its definitions, instances and links) from the imported
        /// <paramref name="fileMeta"/> onto the <paramref name="compactMeasurement"/>.
        /// </summary>
        private async Task ApplyCategoryAssignments(MeasurementMeta fileMeta, MeasurementMeta dbMeta, CompactMeasurement compactMeasurement, CategoryImportContext context, bool sourceWins = false)
        {
            // Without a category context the legacy fields are written straight into the meta
            // under system definitions; no instances are created, resolved or recorded for review.
            if (!context.IsAvailable)
            {
                foreach (var (id, field) in LegacyCategoryFields)
                {
                    var value = field(fileMeta)?.Trim();
                    if (string.IsNullOrEmpty(value))
                        continue;

                    var definition = new CategoryDefinition { Identifier = id, IsSystem = true };
                    compactMeasurement.Meta.Add(new CompactData(CategoryFields.MetaFieldKey(definition), value));
                }
                return;
            }

            // Start from the measurement's existing assignments: an imported file only fills in the
            // categories it carries, it never wipes out the user's curated links.
            var assignments = dbMeta?.CategoryAssignments != null
                ? new Dictionary<string, string>(dbMeta.CategoryAssignments)
                : new Dictionary<string, string>();

            foreach (var (categoryId, field) in LegacyCategoryFields)
            {
                var value = field(fileMeta)?.Trim();
                // When the source wins, an empty file value clears the category, and a changed
                // value replaces the existing link. Otherwise a file value only fills a category
                // that has no link yet.
                if (sourceWins)
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        assignments.Remove(categoryId);
                    }
                    else
                    {
                        var instance = await GetOrCreateCategoryInstance(context, categoryId, value);
                        // Only a new or changed link is recorded for review, so re-importing
                        // identical values leaves the summary empty.
                        if (!assignments.TryGetValue(categoryId, out var existing) || existing != instance.Identifier)
                        {
                            assignments[categoryId] = instance.Identifier;
                            context.RecordAutoAssigned(categoryId, instance);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(value) && !assignments.ContainsKey(categoryId))
                {
                    var instance = await GetOrCreateCategoryInstance(context, categoryId, value);
                    assignments[categoryId] = instance.Identifier;
                    context.RecordAutoAssigned(categoryId, instance);
                }
            }

            // With no links left, a source-wins import clears the file's assignments; otherwise
            // whatever the file already carried is kept.
            if (assignments.Count == 0)
            {
                fileMeta.CategoryAssignments = sourceWins ? null : fileMeta.CategoryAssignments;
                return;
            }

            fileMeta.CategoryAssignments = assignments;

            foreach (var (categoryId, instanceIdentifier) in assignments)
            {
                var definition = context.Categories.GetValueOrDefault(categoryId);
                var instance = context.InstancesById.GetValueOrDefault(instanceIdentifier);
                // Links whose definition or instance are not present in the context are kept in
                // the assignments but are not mirrored into the compact measurement.
                if (definition == null || instance == null)
                    continue;

                // Mirror the user-assigned fields with their instance *names* so categorisation works the
                // same for imported measurements and ones configured in the app.
                compactMeasurement.Meta.Add(new CompactData(CategoryFields.MetaFieldKey(definition), instance.Name));
                compactMeasurement.Data.Add(new CompactData(CategoryFields.IdFieldKey(categoryId), instanceIdentifier));
            }
        }

        /// <summary>
        /// Returns the category instance for a value, creating it when no existing instance of that name
        /// belongs to the category. Newly created instances join the context.
        /// </summary>
        private async Task<CategoryInstance> GetOrCreateCategoryInstance(CategoryImportContext context, string categoryId, string name)
        {
            // Names match case-insensitively within a category, so "Red" and "red" resolve to one
            // instance; the first spelling seen is the one stored.
            var key = (categoryId, name.ToLowerInvariant());
            if (context.InstancesByName.TryGetValue(key, out var existing))
                return existing;

            var instance = await sx.CategoryDb.AddInstance(VaultIdInternal, new CategoryInstance
            {
                CategoryId = categoryId,
                Name = name,
                Provenance = DefinitionChanges.ForCreate(tb)
            });
            // Both lookups are updated so later values in the same import reuse this instance
            // instead of creating a duplicate.
            context.InstancesByName[key] = instance;
            context.InstancesById[instance.Identifier] = instance;
            return instance;
        }

        /// <summary>
        /// Records the category definitions / instances the import resolved automatically, grouped by
        /// definition identifier, for retrieval via <see cref="TakeImportCategorySummary"/>.
        /// </summary>
        private void StoreImportCategorySummary(string bundleId, CategoryImportContext context)
        {
            // An import that linked nothing stores no entry, so taking its summary yields null.
            if (context.AutoAssigned.Count == 0)
                return;

            var summary = context.AutoAssigned.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<CategoryInstance>)pair.Value);
            lock (_importCategorySummaries)
                _importCategorySummaries[bundleId] = summary;
        }

        /// <summary>
        /// Reads the file reference a file-typed component resolves to, without touching storage. A binary
        /// carries no identifier until its bytes are sent to the database; a reference already does.
        /// </summary>
        private static FileReference TryReadFileReference(MeasurementComponent component) => component.Data switch
        {
            FileBinaryData { FileIdentifier: not null } binary => new FileReference(binary.FileIdentifier, binary.Filename, binary.MimeType, binary.HashData?.Hash),
            FileReferenceData { FileIdentifier: not null } reference => new FileReference(reference.FileIdentifier, reference.Filename, reference.MimeType, reference.HashData?.Hash),
            _ => null
        };

        /// <summary>
        /// True when a component's children still carry unresolved binary data, so the file bytes must be
        /// sent to the database before the file references can be read.
        /// </summary>
        private static bool HasUnstoredFiles(MeasurementComponent component)
        {
            var entries = component.Components;
            // Recurses through the whole subtree, so a binary nested at any depth counts as
            // unstored.
            return entries != null && entries.Any(child =>
                (child.Data is FileBinaryData { FileIdentifier: null }) || HasUnstoredFiles(child));
        }

        private static void ProcessComponentsRecursively(IEnumerable<MeasurementComponent> components, CompactMeasurement compactMeasurement, HashSet<string> metricIds, Schema.Schema schema)
        {
            foreach (var component in components)
            {
                // A hierarchy without children is not skipped; it falls through and is handled
                // like any other component when it has a source identifier.
                if (component.Type == MeasurementTypes.Hierarchy && component.Components != null)
                {
                    // Recursively process nested hierarchy components
                    ProcessComponentsRecursively(component.Components, compactMeasurement, metricIds, schema);
                    continue; // Skip adding this hierarchy component itself
                }
                else if (component.SourceIdentifier != null)
                {
                    metricIds.Add(component.SourceIdentifier);

                    // File attachments (images, step traces, ...) are addressed by an opaque file
                    // identifier and exposed through `Files`.
                    switch (component.Type)
                    {
                        case MeasurementTypes.ImageFile:
                        case MeasurementTypes.StepFile:
                        {
                            var fileReference = TryReadFileReference(component);
                            if (fileReference != null)
                            {
                                // The signature is preferred over the identifier as the key, so
                                // components sharing an identifier can still keep separate file
                                // collections.
                                var fileKey = component.SourceSignature ?? component.SourceIdentifier;
                                compactMeasurement.Files.Add(new FileCollection(fileKey, new List<FileReference> { fileReference }));
                            }
                            break;
                        }
                        case MeasurementTypes.FileSeries when component is MeasurementComponent series && series.Components != null:
                        {
                            // The series collection is added even when none of its files carry an
                            // identifier yet, leaving an empty list under that key.
                            var fileCollection = new FileCollection(component.SourceSignature ?? component.SourceIdentifier, new List<FileReference>());
                            foreach (var file in series.Components)
                            {
                                if (file.Type is MeasurementTypes.ImageFile or MeasurementTypes.StepFile)
                                {
                                    var fileReference = TryReadFileReference(file);
                                    if (fileReference != null)
                                        fileCollection.Files.Add(fileReference);
                                }
                            }
                            compactMeasurement.Files.Add(fileCollection);
                            break;
                        }
                    }

                    var value = component.Data?.Value;
                    if (value != null)
                    {
                        compactMeasurement.Data.Add(new CompactData(component.SourceIdentifier, value));
                        // Check for associated array metrics and process them
                        var arrayMetrics = Array.FindAll(schema.Metrics, m => m.MetricId.Contains('[') && m.MetricId.StartsWith(component.SourceIdentifier) && m.ArrayLocation.HasValue);
                        for (var i = 0; i < arrayMetrics.Length; i++)
                        {
                            var arrayMetric = arrayMetrics[i];
                            if (arrayMetric != null)
                            {
                                var arrayIndex = arrayMetric.ArrayLocation.GetValueOrDefault();
                                if (value is IEnumerable valueList and not string)
                                {
                                    var arrayIndexValue = valueList.Cast<object>().ElementAtOrDefault(arrayIndex);
                                    if (arrayIndexValue != null)
                                        compactMeasurement.Data.Add(new CompactData(arrayMetric.MetricId, arrayIndexValue));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Imports the measurements out of every <c>.raa</c> archive in the stream as a single bundle.
        /// </summary>
        /// <param name="name">
        /// The name presented at the head of any review summary: the archive's own file name, or for an
        /// ArticPro <c>.rae</c> the name of the archive that carried it.
        /// </param>
        /// <param name="existingBundleId">
        /// When set, the measurements are added to that bundle rather than to a new one, so every
        /// measurement its archives contain lands together.
        /// </param>
        private async Task<string> ImportRaaArchive(string name, Stream fileStream, string existingBundleId, CancellationToken cancellationToken, Action<double> progressCallback)
        {
            // A .csv/.txt that neither a device importer nor a porter recognises is imported as a plain CSV
            // before the rae/zip path is tried.
            var extension = Path.GetExtension(name).ToLowerInvariant();
            // Sniffing needs a seekable stream: the head is read, then the position is rewound to
            // 0 so the detectors and the CSV import see the whole file. A non-seekable .csv/.txt
            // skips this and goes through the buffered path below.
            if ((extension is ".csv" or ".txt") && fileStream.CanSeek)
            {
                var head = await ReadHead(fileStream, CsvDetectionBytes, cancellationToken);
                fileStream.Position = 0;
                if (DeviceImporters.Detect(name, head, SiblingReader(fileStream)) == null
                    && (await PorterCandidates(name, head, SiblingReader(fileStream))).Count == 0)
                {
                    return await ImportCsv(name, fileStream, existingBundleId, cancellationToken, progressCallback);
                }
            }

            // Once the plain-CSV sniff above has declined, the file is buffered whole: first a
            // device importer is tried, then a porter, and a .csv/.txt still falls back to CSV.
            // Any other extension listed here that nothing recognises is rejected.
            if (extension is ".csv" or ".txt"
                || DeviceImporters.Extensions.Contains(extension)
                || DeviceImporters.DatasetEntryExtensions.Contains(extension)
                || (await PorterExtensions()).Contains(extension))
            {
                var data = await ReadStream(fileStream, cancellationToken);
                var sibling = SiblingReader(fileStream);

                var deviceImport = DeviceImporters.Detect(name, data, sibling);
                if (deviceImport != null)
                    return await ImportDevicePayload(name, deviceImport, data, existingBundleId, cancellationToken, progressCallback, null);

                var candidate = await ChoosePorter(name, await PorterCandidates(name, data, sibling), false);
                if (candidate != null)
                    return await ImportDevicePayload(name, new DeviceImport($"Porter {candidate.Label}", PorterImport.Importer(candidate, name, sibling, cancellationToken)), data, existingBundleId, cancellationToken, progressCallback, $"{candidate.Porter.Title} (porter)");

                if (extension is ".csv" or ".txt")
                    return await ImportCsv(name, new MemoryStream(data), existingBundleId, cancellationToken, progressCallback);

                throw new NotSupportedException($"{name} is not a readable {extension} file.");
            }

            if (name.ToLowerInvariant().EndsWith(".cxf"))
                return await ImportCxf(name, fileStream, existingBundleId, cancellationToken, progressCallback);

            var families = await GetSchemaFamilies();

            var rae = name.EndsWith(".rae", StringComparison.OrdinalIgnoreCase);
            // A .rae is a single archive entry read straight from the stream; anything else is
            // treated as a zip whose every entry is an archive. The zip holds the stream until the
            // finally block disposes it.
            var zip = rae ? null : new ZipArchive(fileStream, ZipArchiveMode.Read);
            try
            {
                // Each entry is read lazily through a delegate, so only one entry's bytes are held
                // at a time and a cancelled import never reads the remaining entries.
                var entries = zip != null
                    ? zip.Entries.Select(entry => (Func<Task<byte[]>>)(() => ReadZipEntry(entry, cancellationToken))).ToList()
                    : [() => ReadStream(fileStream, cancellationToken)];

                int fileIndex = 0;
                var importer = new RaeFileImporter();

                // Resolve the bundle a single time, before any import begins. A bundle the caller named
                // survives the import and carries only some of its measurements, so its next free index is asked
                // of the database rather than presumed to follow from this import's own count.
                MeasurementBundle measurementBundle = null;
                if (!string.IsNullOrEmpty(existingBundleId))
                    measurementBundle = await GetMeasurementBundle(existingBundleId);

                var isNewBundle = measurementBundle == null;
                if (measurementBundle == null)
                {
                    measurementBundle = new MeasurementBundle
                    {
                        Identifier = ObjectId.NewObjectId().ToString(),
                        Name = name,
                        LastAccessed = DateTime.Now
                    };
                }
                // A new bundle numbers from 1. An existing bundle continues after the highest
                // index already stored, so a bundle holding indices 1..7 receives 8, 9 and onward.
                var nextIndex = isNewBundle
                    ? 1
                    : await Database.GetMaxCompactMeasurementIndex(VaultIdInternal, measurementBundle.Identifier) + 1;

                // Every metric from every archive funnels into one resolution pass, so the pooled set either
                // matches a schema or reports the close candidate with the greatest overlap.
                var metricIds = new HashSet<string>();
                var allCompactMeasurements = new List<CompactMeasurement>();
                var categoryContext = await LoadCategoryImportContext();
                foreach (var fileEntryGetter in entries)
                {
                    // Cancellation stops between entries and falls through to the schema and save
                    // steps, so the bundle is still stored with the entries imported so far.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    fileIndex++;
                    var data = await fileEntryGetter();

                    var measurementTuple = (await importer.ImportMeasurementsFromByteArray(data)).Measurements.ToList();
                    // Indices are assigned before conversion and keep rising across entries, so
                    // measurements from later archives never reuse an earlier number.
                    foreach (var entry in measurementTuple)
                        entry.Meta.Index = nextIndex++;

                    GiveSourceIdentifiers(measurementTuple, data);

                    var compactMeasurement = await ConvertMeasurementTupleToCompact(measurementTuple.AsAsyncEnumerable(), measurementBundle, metricIds, families, cancellationToken, categoryContext, false, name, null);
                    allCompactMeasurements.AddRange(compactMeasurement);

                    // Progress is the share of entries done, e.g. the 3rd of 4 entries reports
                    // 0.75.
                    progressCallback(fileIndex / Convert.ToDouble(entries.Count));
                }

                StoreImportCategorySummary(measurementBundle.Identifier, categoryContext);

                // Schema resolution runs only after every entry, over the pooled metric ids of all
                // archives.
                var (schema, device, review) = await ResolveImportSchema(name, metricIds, families.For(metricIds), allCompactMeasurements, families);

                // The merges run after the schema is known because the unknown-metric and
                // schema-metric merges both depend on it.
                MergeMetaMetricsIntoBundle(measurementBundle, allCompactMeasurements);
                MergeUnknownMetricsIntoBundle(measurementBundle, schema, allCompactMeasurements);
                MergeSchemaMetricsIntoBundle(measurementBundle, schema, metricIds);
                ApplySchemaReference(measurementBundle, device, review);

                // The bundle is added or updated only after the merges, so a failure during import
                // stores nothing for a new bundle.
                if (isNewBundle)
                    await Database.AddMeasurementBundle(VaultIdInternal, measurementBundle);
                else
                    await Database.UpdateMeasurementBundle(VaultIdInternal, measurementBundle);

                return measurementBundle.Identifier;
            }
            finally
            {
                if (zip != null)
                    zip.Dispose();
            }
        }
    }
}
