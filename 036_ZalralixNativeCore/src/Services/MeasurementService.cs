using CorUI;
using CorUI.Services;
using LiteDB;
using Zalralix.NativeCore.Helper;
using Zalralix.NativeCore.Services;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Vault.Database;
using Schema;
using System.Security.Principal;
using System.Collections.Concurrent;
using Jalsavo.AppearanceElements.Porters.Devices;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Zalralix.Services.Porters;
using System;
using System.Buffers;
using System.Collections;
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
using Jalsavo.AppearanceElements.Porters.Business;
using Zalralix.Services.Provenance;
using Zalralix.Helpers;
using Jalsavo.AppearanceElements.Porters.Cxf.Business;
using Jalsavo.Sdk.Porter.Business;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using System.Runtime.CompilerServices;
using Jalsavo.SeltaVex.Services.Localization;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using Zalralix.Porters;
using Zalralix.Pages;
using Zalralix.Services.Open;
using ImportDatasets = Zalralix.Services.Open.ImportDatasets;
using Jalsavo.AppearanceElements.Porters;

namespace Zalralix.NativeCore.Services;

using global::Zalralix.NativeCore.Utilities;

/// <summary>
/// Provides functionality for managing and processing measurement-related data, including importing, exporting, and updating measurement bundles and metadata.
/// </summary>
/// <remarks>The MeasurementService class manages the lifecycle of measurement bundles, including creation,
/// import, incremental updates, and schema alignment.
///
/// Compact represenation of the Measurements
/// </remarks>
/// <summary>
/// Service for measurement and component storage and retrieval.
/// </summary>
/// <remarks>
/// This class provides measurement and component storage and retrieval functionality for the Zalralix application.
/// It acts as an intermediary between client applications and the <see cref="IDataVaultDatabase"/> to produce actions on them.
/// </remarks>
public partial class MeasurementService : IMeasurementService
{
    private readonly IFilePickerService filePickerService;
    private readonly IDbProvider dbProvider;
    private readonly ISchemaService schemaService;
    private readonly ISchemaImportInteraction schemaImportInteraction;
    private readonly Zalralix.Services.Porters.PorterProjectService? porters;

    private readonly Zalralix.Services.Provenance.IProvenanceSource? provenance;

    private Dictionary<string, CorWindow> _measurementWindows;

    private static readonly HashSet<string> IgnoredInComparison = new(StringComparer.Ordinal);

    private static readonly (string, Func<MeasurementMeta, string>)[] LegacyCategoryFields =
    [
        ("project", meta => meta.Project),
        ("batch", meta => meta.Batch),
        ("customer", meta => meta.Customer),
    ];

    private readonly Dictionary<string, IReadOnlyDictionary<string, IReadOnlyList<CategoryInstance>>> _importCategorySummaries;

    private readonly Dictionary<string, List<string>> _importProblems = new();

    private const int CsvDetectionBytes = 262144;
    private const string CxfSchemaName = "CxF";
    private const string DeltaEFormulaColumnName = "dE*ab";
    private const string DeltaEFormula = "math.sqrt((LAB_L - ref.LAB_L)*(LAB_L - ref.LAB_L) + (LAB_A - ref.LAB_A)*(LAB_A - ref.LAB_A) + (LAB_B - ref.LAB_B)*(LAB_B - ref.LAB_B))";
    private const string X3pCreatorMetric = "X3P_CREATOR";

    // The creator our own topography export writes: a program, not a person.
    private static readonly HashSet<string> PlaceholderAuthors = new(StringComparer.OrdinalIgnoreCase) { "Zalralix" };

    private const string DateMetric = "DT0001";
    private const int WholeFileDetectionBytes = 16777216;

    public const string ArchiveLabel = "Appearance Elements archive";
    public const string ExportLabel = "Appearance Elements export";
    public const string CxfLabel = "CxF colour data";
    public const string CsvLabel = "Plain table (CSV)";

    public MeasurementService(
        IFilePickerService filePickerService,
        IDbProvider dbProvider,
        ISchemaService schemaService,
        ISchemaImportInteraction schemaImportInteraction,
        Zalralix.Services.Porters.PorterProjectService? porters = null,
        Zalralix.Services.Provenance.IProvenanceSource? provenance = null)
    {
        this.filePickerService = filePickerService;
        this.dbProvider = dbProvider;
        this.schemaService = schemaService;
        this.schemaImportInteraction = schemaImportInteraction;
        this.porters = porters;
        this.provenance = provenance;
        _measurementWindows = [];
        MaxMeasurementsPerPage = 200;
_importCategorySummaries = new();
    }

    private static System.Reflection.Assembly ResourceAssembly => typeof(MeasurementService).Assembly;

    private IMeasurementsDbService Database => dbProvider.MeasurementsDb;

    private string VaultIdInternal => dbProvider.VaultId ?? throw new InvalidOperationException("Database not initialized");

    public string VaultId => dbProvider.VaultId;

    public int MaxMeasurementsPerPage { get; set; }

    public MeasurementComponentMetaTuple ReferenceMeasurement { get; set; }

/// <summary>
/// The Appearance Elements archive (<c>.raa</c>) picker group.
/// </summary>
    public static readonly string[] SupportedImportExtensions =
    [
        "*.raa"
    ];

/// <summary>
/// The plain-table (<c>.csv</c>) picker group.
/// </summary>
    public static readonly string[] ImportableExtensions =
    [
        "*.csv"
    ];

    public async Task Initialize()
    {
        await dbProvider.Initialize();
    }

/// <summary>
    /// Gets whether a file can be imported, by reusing the picker's own mask: the built-in
    /// <see cref="ImportableExtensions"/> plus every extension reported by the porters.
    /// </summary>
    /// <param name="fileName">The file to import.</param>
    /// <returns><c>true</c> if the file can be imported; otherwise <c>false</c>.</returns>
public async Task<bool> CanImport(string fileName)
    {
        var lower = fileName.ToLowerInvariant();
        // Matching is by lowercase suffix only, so a name like "foo.csv" passes while the file's
        // content is not looked at here. The porter list is fetched on every call, so the answer
        // follows whatever the porters currently report.
        return ImportableExtensions.Concat(await PorterExtensions()).Any(lower.EndsWith);
    }

public async Task<(Stream stream, string fileName)> PickFile()
    {
var result = await this.filePickerService.PickFilesAsync(new FilePickerOptions { AllowMultiple = false });

        var fileNameLowerCase = result?.FirstOrDefault()?.ToLowerInvariant();
        var porterExtensions = await PorterExtensions();
// The rejection probes the same mask as the picker: the built-ins plus any porter extension.
        if (fileNameLowerCase is not null && !ImportableExtensions.Concat(porterExtensions).Any(fileNameLowerCase.EndsWith))
        {
            throw new NotSupportedException("Only .raa, .rae, .csv, .cxf, .res, .qrj, .x3p, .hdr, .aix & Specim manifest.xml files are supported");
        }

        if (result?.FirstOrDefault() is not string fileName)
        {
            // A cancelled pick yields (null, null); callers must check the stream before use.
            return (null, null);
        }

var id = Path.GetFileName(fileName);

        // The caller owns this stream and must dispose it; nothing here closes it.
        var fileStream = File.OpenRead(fileName);
        return (fileStream, id);
    }

public async Task<string> ImportRaa(
        string name,
        Stream file,
        CancellationToken cancellationToken,
        Action<double> progressCallback,
        string existingBundleId = null)
    {
        string? measurementBundleId = null;
        // The import runs on a thread-pool thread so the UI stays responsive; the assignment below
        // is only read after the awaited task completes, so the result is visible to the caller.
        await Task.Run(async () =>
        {
            try
            {
                measurementBundleId = await ImportRaaArchive(name, file, existingBundleId, cancellationToken, progressCallback);
            }
            catch (Exception e)
            {
                // The error is logged and rethrown unchanged, so callers still see the original
                // exception after awaiting.
                RLog.Error(e, "Error importing RAA file");
                throw;
            }
        });

        return measurementBundleId;
    }


public async Task<IEnumerable<MeasurementBundle>> GetMeasurementBundles()
    {
        await dbProvider.WaitForInitialization();
        return await Database.GetMeasurementBundles(VaultIdInternal);
    }

    

public async Task<MeasurementBundle> GetMeasurementBundle(string id)
    {
        var measurementBundle = await Database.GetMeasurementBundle(VaultIdInternal, id);
#pragma warning disable CS0612 // Remove deprecated metric (v1.0.12-prototype)
        // Entries with a blank MetricId are dropped each time a bundle is loaded, so every caller
        // sees metrics and meta with usable keys; the removal only affects the in-memory copy
        // until the bundle is saved again.
        measurementBundle?.Metrics.RemoveAll(metric => string.IsNullOrWhiteSpace(metric.MetricId));
        measurementBundle?.Meta.RemoveAll(metric => string.IsNullOrWhiteSpace(metric.MetricId));
#pragma warning restore CS0612
        return measurementBundle;
    }

public async Task<string> CreateMeasurementBundle(string name)
    {
        var measurementBundle = new MeasurementBundle
        {
            Identifier = ObjectId.NewObjectId().ToString(),
            Name = name,
            LastAccessed = DateTime.Now,
        };

        await Database.AddMeasurementBundle(VaultIdInternal, measurementBundle);
        return measurementBundle.Identifier;
    }

public Task DeleteMeasurementBundle(string id) => DeleteMeasurementBundle(id, null);

    public async Task DeleteMeasurementBundle(string id, IProgress<(int Done, int Total)>? progress)
    {
        await Database.DeleteMeasurementBundle(VaultIdInternal, id, progress);
        // Listeners are told only after the database delete completes; if the delete throws, no
        // event is raised.
        BundleMeasurementsChanged?.Invoke(this, id);
    }

    public async Task UpdateMeasurementBundle(MeasurementBundle bundle)
    {
        await Database.UpdateMeasurementBundle(VaultIdInternal, bundle);
    }

public async Task<int> GetMeasurementCount(
        MeasurementBundle bundle,
        CancellationToken cancellationToken = default,
        IReadOnlyCollection<CompactFieldFilter> filters = null)
    {
        return await Database.GetCompactMeasurementCount(VaultIdInternal, bundle.Identifier, filters, cancellationToken);
    }

    public async Task<List<string>> GetMeasurementIds(
        MeasurementBundle bundle,
        CancellationToken cancellationToken = default,
        IReadOnlyCollection<CompactFieldFilter> filters = null)
    {
        return await Database.GetCompactMeasurementIds(VaultIdInternal, bundle.Identifier, filters, cancellationToken);
    }

public IAsyncEnumerable<CompactMeasurement> GetSortedMeasurements(MeasurementBundle bundle, string sortByColumnId, bool ascending = true, CancellationToken cancellationToken = default, int skip = 0, int limit = 200,
        IReadOnlyCollection<CompactFieldFilter> filters = null)
    {
        return Database.FindCompactMeasurementsForColumn(VaultIdInternal, bundle.Identifier, sortByColumnId, ascending, skip, limit, filters, cancellationToken);
    }

public async Task<DistinctFieldValues> GetDistinctFieldValues(MeasurementBundle bundle, string fieldKey, int limit = 1000, CancellationToken cancellationToken = default)
    {
        return await Database.GetDistinctCompactFieldValues(VaultIdInternal, bundle.Identifier, fieldKey, limit, cancellationToken);
    }

/// <summary>
    /// Imports a plain <c>.csv</c> table as a measurement bundle: every column becomes a
    /// metric, each row a measurement. The delimiter is auto-detected via CsvHelper.
    /// </summary>
private async Task<string> ImportCsv(string name, Stream fileStream, string existingBundleId, CancellationToken cancellationToken, Action<double> progressCallback)
    {
        using var reader = new StreamReader(fileStream);
        // Bad fields and missing fields are tolerated instead of throwing, so ragged or malformed
        // rows still import with whatever cells parse; quoted line breaks are kept as field
        // content.
        var csvConfig = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
        {
            BadDataFound = null,
            MissingFieldFound = null,
            DetectDelimiter = true,
            LineBreakInQuotedFieldIsBadData = false
        };
        using var csv = new CsvHelper.CsvReader(reader, csvConfig);

// Read the header first so the bundle knows its columns.
        if (await csv.ReadAsync())
        {
            csv.ReadHeader();
        }
        // Column names are made unique before use so that two identical headers cannot map onto
        // the same metric key.
        var columnNames = UniqueColumnNames(csv.HeaderRecord ?? []);

        var measurementBundle = !string.IsNullOrEmpty(existingBundleId)
            ? await GetMeasurementBundle(existingBundleId)
            : null;
        var bundleExists = measurementBundle is not null;
        // If an existing id was given but no bundle with it is found, a new bundle is built
        // instead; it is then added rather than updated below.
        measurementBundle ??= new MeasurementBundle
        {
            Identifier = ObjectId.NewObjectId().ToString(),
            Name = name,
            LastAccessed = DateTime.Now,
        };

        var idMap = new Dictionary<string, string>();
        var createdMetricIds = new HashSet<string>();
        var insertBatch = new List<CompactMeasurement>();
        var csvProvenanceColumns = new HashSet<string>();

        while (await csv.ReadAsync())
        {
            if (cancellationToken.IsCancellationRequested)
            {
                // Cancelling stops reading but not the import: rows already read are still flushed
                // and the bundle is still saved, so a cancelled import leaves a partial bundle.
                break;
            }

            var measurement = new CompactMeasurement
            {
                Identifier = ObjectId.NewObjectId().ToString(),
                MeasurementBundleId = measurementBundle.Identifier,
            };

            // Rows are only kept when a header exists, since cells are matched to metrics by
            // header position.
            if (csv.HeaderRecord is not null)
            {
                var provenanceFields = new Dictionary<string, string>();

                for (var columnIndex = 0; columnIndex < columnNames.Count; columnIndex++)
                {
                    // A row shorter than the header yields null here, because MissingFieldFound is
                    // disabled, and that cell is skipped.
                    var rawValue = csv.GetField(columnIndex);
                    var cleanedColumnName = columnNames[columnIndex];

// Provenance columns are not measurement data: consume them
                    // into the entity's provenance fields rather than as metrics.
                    var provenanceField = ProvenanceFields.MatchColumn(cleanedColumnName);
                    if (provenanceField is not null)
                    {
                        if (rawValue is not null) provenanceFields[provenanceField] = rawValue;
                        // The column is noted even when its cell is empty, so the bundle still
                        // gets the matching meta entry afterwards.
                        csvProvenanceColumns.Add(provenanceField);
                        continue;
                    }

                    if (rawValue is null)
                    {
                        continue;
                    }

                    var parsed = CsvTypeParser.ParseValue(rawValue);
                    // Cells the type parser cannot read are skipped, so a measurement may hold
                    // fewer values than there are columns.
                    if (parsed == null)
                    {
                        continue;
                    }

                    if (!idMap.TryGetValue(cleanedColumnName, out var id))
                    {
                        // Reuse an existing bundle metric when this column already exists under
                        // the same key (MetricId) or as one of its persisted localized names,
                        // instead of shadowing it with a duplicate entry.
                        var existingMetric = measurementBundle.Metrics.FirstOrDefault(m => m.MetricId == cleanedColumnName)
                            ?? measurementBundle.Metrics.FirstOrDefault(m => m.Names is not null && m.Names.ContainsValue(cleanedColumnName));
                        if (existingMetric is not null)
                        {
                            id = existingMetric.MetricId;
                            idMap.Add(cleanedColumnName, id);
                        }
                        else
                        {
                            // A new metric takes the data type of the first cell that parsed in
                            // its column; later rows do not change that type.
                            id = cleanedColumnName;
                            measurementBundle.Metrics.Add(new Metric(
                                id,
                                "",
                                new Dictionary<string, string> { ["en-US"] = cleanedColumnName },
                                parsed.DataType,
                                null,
                                null,
                                parsed.MaxDecimalPlaces));
                            idMap.Add(cleanedColumnName, id);
                            createdMetricIds.Add(id);
                        }
                    }

                    // Decimal places only ever grow, and only for metrics created by this import,
                    // so existing bundle metrics keep their stored precision. Example: cells 1.2,
                    // 3.456 and 7 leave the metric at 3 decimal places.
                    if (createdMetricIds.Contains(id) && parsed.MaxDecimalPlaces is { } maxDecimalPlaces)
                    {
                        var metricIndex = measurementBundle.Metrics.FindIndex(metric => metric.MetricId == id);
                        if (metricIndex >= 0)
                        {
                            var current = measurementBundle.Metrics[metricIndex].DecimalPlaces ?? 0;
                            if (current < maxDecimalPlaces)
                            {
                                // Metric is a record, so a changed copy replaces the list entry
                                // instead of being modified in place.
                                measurementBundle.Metrics[metricIndex] = measurementBundle.Metrics[metricIndex] with
                                {
                                    DecimalPlaces = maxDecimalPlaces,
                                };
                            }
                        }
                    }

                    measurement.Data.Add(new CompactData(id, parsed.Value));
                }

                // Provenance: take over what the CSV carries.
                ProvenanceFields.TakeFromFile(measurement, provenanceFields);

                insertBatch.Add(measurement);

                // Flush large batches to bound in-memory buffer
                if (insertBatch.Count >= 256)
                {
                    await FlushCompactMeasurements(insertBatch);
                }
            }
        }

        // Flush any remaining measurements
        await FlushCompactMeasurements(insertBatch);

        // Resolve the bundle/file to a known measurement schema, which swaps in full
        // per-metric definitions; otherwise a guessed schema is used.
        await ApplyCsvSchema(name, measurementBundle, idMap, columnNames);

// Provenance columns found in the CSV become bundle metadata.
        AddStampedProvenanceMetrics(measurementBundle);
        // Only the two provenance fields that actually came from the file are added, and never
        // twice.
        foreach (var field in new[] { "Meta_CreatedBy", "Meta_CreatedAt" })
        {
            if (csvProvenanceColumns.Contains(field)
                && measurementBundle.Meta.All(metric => metric.MetricId != field))
            {
                measurementBundle.Meta.Add(ProvenanceFields.Metric(field));
            }
        }

// The choice between update and add follows whether the bundle was found.
if (bundleExists)
        {
            await Database.UpdateMeasurementBundle(VaultIdInternal, measurementBundle);
        }
        else
        {
            await Database.AddMeasurementBundle(VaultIdInternal, measurementBundle);
        }

        return measurementBundle.Identifier;
    }

    /// <summary>
    /// Trims the headers, names empty ones by their position and makes duplicates unique
    /// (case-insensitive) by appending a running number.
    /// </summary>
    internal static List<string> UniqueColumnNames(IReadOnlyList<string> headers)
    {
        // The comparison ignores case, so "Name" and "name" are treated as duplicates. Example:
        // headers "L", "l", "" at index 2 become "L", "l (2)", "Column 3".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>(headers.Count);
        for (var index = 0; index < headers.Count; index++)
        {
            var header = headers[index].Trim();
            if (header.Length == 0)
            {
                header = $"Column {index + 1}";
            }

            var unique = header;
            var suffix = 2;
            // The suffix loop also steps past names that already appear literally in the file.
            // Example: "A", "A (2)", "A" gives "A", "A (2)", "A (3)".
            while (!seen.Add(unique))
            {
                unique = $"{header} ({suffix})";
                suffix++;
            }

            names.Add(unique);
        }

        return names;
    }

    private async Task ApplyCsvSchema(string name, MeasurementBundle measurementBundle, Dictionary<string, string> idMap, IEnumerable<string> headers)
    {
        // With no parsed metric columns there is nothing to match, and no schema is looked up or
        // guessed.
        if (idMap.Count == 0)
        {
            return;
        }

        // The fingerprint leaves out provenance and blank headers, so adding or removing
        // provenance columns does not change which schema a file resolves to.
        var fileHeaders = headers
            .Select(header => header.Trim())
            .Where(header => header.Length > 0 && ProvenanceFields.MatchColumn(header) == null)
            .Distinct()
            .ToList();
        // When every header was blank or a provenance column, the metric keys are hashed instead.
        IEnumerable<string> hashSource = fileHeaders.Count > 0 ? fileHeaders : idMap.Keys;
        var hash = SchemaHash.Compute(hashSource);

        // Built-in schemas are loaded first so that resolving the hash can also match them.
        await schemaService.GetBuiltInSchemas();
        var deviceSchema = await schemaService.ResolveSchema(hash);

        // Files imported before provenance columns were split off were fingerprinted on the metric keys.
        var legacyHash = SchemaHash.Compute(idMap.Keys);
        if (deviceSchema is null && legacyHash != hash
            && await schemaService.FindSchemaByHash(legacyHash) is { } legacy)
        {
            deviceSchema = legacy;
            // On a legacy match, the new hash is added to that schema so later imports of the same
            // layout resolve directly. A failed save is only logged and the import goes on with
            // the legacy schema.
            if (!legacy.Hashes.Contains(hash))
            {
                try
                {
                    legacy.Hashes.Add(hash);
                    await schemaService.UpdateSchema(legacy);
                }
                catch (Exception e)
                {
                    RLog.Warning("Could not add the new CSV fingerprint to schema {Schema}: {Message}", legacy.Name, e.Message);
                }
            }
        }

        if (deviceSchema is null)
        {
            var fileMetricIds = idMap.Values.ToHashSet();
            var fileMetrics = measurementBundle.Metrics.Where(metric => fileMetricIds.Contains(metric.MetricId)).ToList();
            // When no schema matches, the user is either asked or a guess is saved, built from
            // this file's own metrics.
            deviceSchema = await PromptOrPersistGuess(name, hash, [.. idMap.Keys], fileMetrics);
        }

        for (var index = 0; index < measurementBundle.Metrics.Count; index++)
        {
            var schemaMetric = deviceSchema.Metrics.FirstOrDefault(metric => metric.MetricId == measurementBundle.Metrics[index].MetricId);
            if (schemaMetric != null)
            {
                // Schema definitions replace bundle metrics that share a MetricId, so schema
                // names, types and precision win over what the CSV inferred; metrics the schema
                // lacks are left as they are.
                measurementBundle.Metrics[index] = schemaMetric;
            }
        }

        ApplySchemaReference(measurementBundle, deviceSchema, hash);
    }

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
                                ? await Database.GetMeasurement(VaultIdInternal, meta.MeasurementIdentifier, loadFiles: false)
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
                                var re = await Database.GetMeasurement(VaultIdInternal, meta.MeasurementIdentifier, loadFiles: false);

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
    /// <summary>The values a component alone gives, as a compact row, with no schema metrics to expand arrays.</summary>
    private static CompactMeasurement ProcessOnly(MeasurementComponent component)
    {
        var row = new CompactMeasurement();
        if (component?.Components != null)
            ProcessComponentsRecursively(component.Components, row, [], new Schema.Schema("", "", []));
        return row;
    }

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

            var metric = declaredMetrics.FirstOrDefault(m => m.MetricId == name || string.Equals(m.Names.GetValueOrDefault("en-US"), name, StringComparison.OrdinalIgnoreCase));

            if (metric == null)
                return (name, existing, arriving);

            // The declared metric's id picks the format.
            var key = metric.MetricId;

            return (name,
                ValueFormat.Decide(key, before[name].Trim(), metric, schema).Text,
                ValueFormat.Decide(key, after[name].Trim(), metric, schema).Text);
        }).Where(change => change.Item2 != change.Item3).OrderBy(change => change.Item1, StringComparer.Ordinal).Select(change => new ReimportChange(change.Item1, change.Item1, change.Item2, change.Item3 ?? "(no value)")).ToList();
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
            resolution = await schemaImportInteraction.ResolveReimport(new ReimportContext(fileName, heldBack.Select(item => item.Conflict).ToList()));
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
                    component = HasUnstoredFiles(tuple.Component) ? await Database.GetMeasurement(VaultIdInternal, item.StoredMeta.MeasurementIdentifier!, loadFiles: false) ?? tuple.Component : tuple.Component;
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
        if (porters == null)
            return Array.Empty<LoadedPorter>();

        await porters.Initialize();

        // A service that failed to initialise still throws out of Initialize. Only an unlicensed
        // one yields no porters.
        return porters.IsLicensed ? porters.Porters : Array.Empty<LoadedPorter>();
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

        return PorterImport.Detect(porters, name, data, sibling).Where(candidate => candidate.Confidence != PorterConfidence.None).ToList();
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

        var chosen = await schemaImportInteraction.ChooseImporter(new ImporterChoiceContext(name, offered.Select(candidate => new ImporterOption(candidate.Label, candidate.Confidence.ToString().ToLowerInvariant())).ToList(), userAsked));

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
        var paths = await filePickerService.PickFilesAsync(new CorUI.Services.FilePickerOptions { AllowMultiple = false }, default);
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

            if (!resolved.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(resolved))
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
            bundleId = await ImportDevicePayload(name, new DeviceImport("Porter " + porter.Label, PorterImport.Importer(porter, name, sibling, cancellationToken)), data, null, cancellationToken, progressCallback, declaredSchemaName: porter.Porter.Title + " (porter)");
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

            foreach (var category in await dbProvider.CategoryDb.GetCategories(VaultIdInternal!))
                context.Categories[category.Identifier!] = category;

            foreach (var instance in await dbProvider.CategoryDb.GetInstances(VaultIdInternal!, null))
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

        var instance = await dbProvider.CategoryDb.AddInstance(VaultIdInternal, new CategoryInstance
        {
            CategoryId = categoryId,
            Name = name,
            Provenance = DefinitionChanges.ForCreate(provenance)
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
            if (component.Type is MeasurementTypes.Hierarchy or MeasurementTypes.Composite && component.Components != null)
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
                    var arrayMetrics = Array.FindAll(schema.Metrics, m => m.MetricId.Contains('[') && m.MetricId.StartsWith(component.SourceIdentifier + "[", StringComparison.Ordinal) && m.ArrayLocation.HasValue);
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
        var compactMeasurements = await ConvertMeasurementTupleToCompact(tuples.AsAsyncEnumerable(), measurementBundle, metricIds, families, cancellationToken, categoryContext, sourceWins: false, askOnChangeFor: name, declaredMetrics: payload.Metrics);
        // Progress is reported once, as complete, after all tuples have been converted in one
        // pass.
        progressCallback(1d);
        StoreImportCategorySummary(measurementBundle.Identifier, categoryContext);
        if (failures.Count > 0)
            lock (_importProblems)
                _importProblems[measurementBundle.Identifier] = [.. failures.Select(failure => $"{name}: {failure.ErrorMessage ?? failure.Exception?.Message}")];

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
                var stored = await dbProvider.ComparisonDb.AddReferenceConfig(VaultIdInternal, tolerance);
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
            var existing = (await dbProvider.FormulaDb.GetFormulaColumns(VaultIdInternal)).FirstOrDefault(existing => existing.Name == DeltaEFormulaColumnName);
            var column = existing ?? await dbProvider.FormulaDb.AddFormulaColumn(VaultIdInternal, new FormulaColumn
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
            var metricDataType = data.Value is double or float or decimal or int or long ? DataTypes.Decimal : DataTypes.String;
            measurementBundle.Metrics.Add(new Schema.Metric(data.MetricId, "device", new Dictionary<string, string> { ["en-US"] = data.MetricId }, metricDataType)
            {
                DecimalPlaces = metricDataType == DataTypes.Decimal ? 2 : null,
            });
        }
    }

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

        var person = provenance?.Current;
        if (person == null) return;

        var now = DateTimeOffset.Now;
        // The scope decides which pair gets written. A created batch gets only Created fields and
        // an imported batch only Imported fields, never both.
        var creating = ProvenanceScope.Current == ProvenanceKind.Capture;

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
        if (provenance?.Current == null) return;

        var fields = ProvenanceScope.Current == ProvenanceKind.Capture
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
                        MetricId: metadata.MetricId,
                        Category: "meta",
                        Names: new() { { "en-US", metadata.MetricId } },
                        DataType: Schema.DataTypes.String));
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
        await dbProvider.WaitForInitialization();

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

                (MeasurementComponent Component, MeasurementMeta Meta) stored;
                try { stored = await Database.GetMeasurementAndMeta(VaultIdInternal, measurementId, true); }
                catch (Exception) { continue; } // a measurement row may legitimately be absent
                if (stored.Component == null) continue;

                yield return new MeasurementComponentMetaTuple
                {
                    Meta = BuildMeasurementMeta(measurementId, stored.Meta),
                    Component = stored.Component with { Identifier = null }
                };
                copied++;
            }
        }

        // Appending to the target gives the copies index numbers after the target's existing rows.
        await AppendMeasurementTuples(target.Name, tuples(), cancellationToken, targetBundleId);
        if (copied > 0) BundleMeasurementsChanged?.Invoke(this, targetBundleId);
        return copied;
    }

    /// <summary>
    /// The stored meta of a measurement as a new row's meta: its fields without its identifiers, so the copy
    /// gets its own.
    /// </summary>
    private static MeasurementMeta BuildMeasurementMeta(string measurementId, MeasurementMeta meta) =>
        meta == null
            ? new MeasurementMeta()
            : meta with { Identifier = null, MeasurementIdentifier = null };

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

    /// <inheritdoc />
    public void NotifyBundleMeasurementsChanged(string bundleId) => BundleMeasurementsChanged?.Invoke(this, bundleId);

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<string, string>> GetSourceIdentifiers(IReadOnlyCollection<string> measurementIds)
    {
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var measurementId in measurementIds)
        {
            try
            {
                if ((await Database.GetMeasurementMeta(VaultIdInternal, measurementId))?.SourceIdentifier is { } source)
                    sources[measurementId] = source;
            }
            catch (Exception)
            {
                // No meta row, so nothing names it.
            }
        }

        return sources;
    }

    /// <inheritdoc />
    public async Task<string> GetBundleIdOfMeasurement(string measurementId)
    {
        foreach (var bundle in await Database.GetMeasurementBundles(VaultIdInternal))
        {
            if (await Database.GetCompactMeasurement(VaultIdInternal, bundle.Identifier, measurementId) != null)
                return bundle.Identifier;
        }

        return null;
    }

    /// <inheritdoc />
    public async Task<int> SetMeasurementText(string bundleId, IReadOnlyCollection<string> measurementIds, string field, string value)
    {
        var changed = 0;
        foreach (var measurementId in measurementIds)
        {
            if (await Database.GetCompactMeasurement(VaultIdInternal, bundleId, measurementId) is not { } row)
                continue;

            SetText(row, field, value);
            await Database.UpsertOrMoveCompactMeasurement(VaultIdInternal, row);
            changed++;
        }

        if (changed > 0) BundleMeasurementsChanged?.Invoke(this, bundleId);
        return changed;
    }

    /// <inheritdoc />
    public async Task<bool> RenameMeasurementBySourceIdentifier(string bundleId, string sourceIdentifier, string name, IReadOnlyDictionary<string, string> texts = null)
    {
        var meta = await Database.GetMeasurementMetaBySourceIdentifier(VaultIdInternal, sourceIdentifier);
        if (meta?.MeasurementIdentifier is null
            || await Database.GetCompactMeasurement(VaultIdInternal, bundleId, meta.MeasurementIdentifier) is not { } row)
            return false;

        meta.Name = name;
        await Database.UpdateMeasurementMeta(VaultIdInternal, meta);
        row.Name = name;
        foreach (var (field, text) in texts ?? new Dictionary<string, string>())
            SetText(row, field, text);
        await Database.UpsertOrMoveCompactMeasurement(VaultIdInternal, row);
        BundleMeasurementsChanged?.Invoke(this, bundleId);
        return true;
    }

    private static void SetText(CompactMeasurement row, string field, string value)
    {
        row.Meta.RemoveAll(data => data.MetricId == field);
        if (value != null) row.Meta.Add(new CompactData(field, value));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<string, int>> CountFieldValues(MeasurementBundle bundle, string fieldKey, IReadOnlyCollection<CompactFieldFilter> filters = null, CancellationToken cancellationToken = default)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var id in await Database.GetCompactMeasurementIds(VaultIdInternal, bundle.Identifier, filters, cancellationToken))
        {
            if (await Database.GetCompactMeasurement(VaultIdInternal, bundle.Identifier, id) is not { } row)
                continue;

            var key = Convert.ToString(row.GetMetaFor(fieldKey) ?? row.GetDataFor(fieldKey), System.Globalization.CultureInfo.InvariantCulture) ?? "";
            counts[key] = counts.GetValueOrDefault(key) + 1;
        }

        return counts;
    }

    /// <inheritdoc />
    public IReadOnlyList<string> TakeImportProblems(string bundleId)
    {
        lock (_importProblems)
            return _importProblems.Remove(bundleId, out var problems) ? problems : [];
    }

    /// <inheritdoc />
    public async Task<HarvestedStoreResult> StoreHarvested(string bundleId, MeasurementComponentMetaTuple tuple, HarvestStoreOptions options, CancellationToken cancellationToken)
    {
        var source = tuple.Meta.SourceIdentifier ?? tuple.Component.SourceIdentifier;
        var meta = source == null ? null : await Database.GetMeasurementMetaBySourceIdentifier(VaultIdInternal, source);
        var held = meta?.MeasurementIdentifier != null && await Database.GetCompactMeasurement(VaultIdInternal, bundleId, meta.MeasurementIdentifier) != null;

        if (!held)
        {
            // Extra files for a reading the table no longer holds have nothing to join.
            if (options.Partial)
                return new HarvestedStoreResult(HarvestedStoreKind.NotInTable, source);

            await SyncMeasurementTuples(bundleId, new[] { tuple }.AsAsyncEnumerable(), cancellationToken);
            return new HarvestedStoreResult(HarvestedStoreKind.Added, source);
        }

        var stored = await Database.GetMeasurement(VaultIdInternal, meta.MeasurementIdentifier, false);
        var changes = Changes(stored, tuple.Component, await GetSchemaFamilies(), null)
            .Where(change => options.AcceptedChanges == null || !options.AcceptedChanges.Contains(change.MetricId))
            .ToList();

        if (changes.Count > 0)
            return new HarvestedStoreResult(HarvestedStoreKind.Changed, source, new ReimportConflict(source, tuple.Meta.Name ?? meta.Name, changes));

        if (!options.Partial)
            return new HarvestedStoreResult(HarvestedStoreKind.Unchanged, source);

        // Same values with more files: the stored reading takes them in place.
        await SyncMeasurementTuples(bundleId, new[] { tuple }.AsAsyncEnumerable(), cancellationToken);
        return new HarvestedStoreResult(HarvestedStoreKind.Upgraded, source);
    }

    /// <inheritdoc />
    public async Task<IReadOnlySet<string>> ApplyHarvestedChanges(string bundleId, string harvestName, IReadOnlyList<ReimportConflict> conflicts, IReadOnlySet<string> partial, Func<string, Task<MeasurementComponentMetaTuple>> load, CancellationToken cancellationToken)
    {
        ReimportResolution resolution;
        try
        {
            resolution = await schemaImportInteraction.ResolveReimport(new ReimportContext(harvestName, conflicts));
        }
        catch (Exception ex)
        {
            RLog.Warning("Re-import decision for {File} failed, keeping the stored measurements: {Message}", harvestName, ex.Message);
            resolution = ReimportResolution.KeepAll;
        }

        var remaining = new HashSet<string>(StringComparer.Ordinal);
        var taken = new List<MeasurementComponentMetaTuple>();
        foreach (var conflict in conflicts)
        {
            if (resolution.TakeNew.Contains(conflict.SourceIdentifier) && await load(conflict.SourceIdentifier) is { } tuple)
                taken.Add(tuple);
            else
                remaining.Add(conflict.SourceIdentifier);
        }

        if (taken.Count > 0)
            await SyncMeasurementTuples(bundleId, taken.AsAsyncEnumerable(), cancellationToken);
        return remaining;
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
        var known = await schemaService.FindSchemaByHash(hash);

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
        known ??= await schemaService.ResolveSchema(hash);

        if (known != null)
        {
            if (known.IsBestGuess)
            {
                // Best-guess schemas get their placeholder metrics filled from the base guess.
                // They are written back only when something was actually filled.
                var filled = PlaceholderMetrics.Repair(known.Metrics, bestGuessBase);
                if (filled > 0) await schemaService.UpdateSchema(known);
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

        var builtIns = await schemaService.GetBuiltInSchemas();
        // Family and built-in schema are matched by Name. Renaming either one breaks the link and
        // gives null.
        return builtIns.FirstOrDefault(builtIn => builtIn.Name == match.Name);
    }

    /// <summary>
    /// Asks for a schema for an unknown hash and persists it, falling back to a best guess when none is given.
    /// </summary>
    private async Task<DeviceSchema> PromptOrPersistGuess(string fileName, string hash, IReadOnlyList<string> metricIds, List<Schema.Metric> bestGuessMetrics)
    {
        var response = await schemaImportInteraction.HandleUnknownSchema(new UnknownSchemaContext(fileName, hash, metricIds, bestGuessMetrics));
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
            return await schemaService.CreateSchema(userSchema);
        }

        // An existing schema is written back only when this hash is new to it.
        if (!userSchema.Hashes.Contains(hash))
        {
            userSchema.Hashes.Add(hash);
            await schemaService.UpdateSchema(userSchema);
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
        var builtIn = await schemaService.GetBuiltInSchema();
        return builtIn.ToSchema();
    }

    /// <summary>
    /// Pairs every built-in device schema with its Schema, for family (metric-set) matching.
    /// </summary>
    private async Task<SchemaFamilies> GetSchemaFamilies()
    {
        var schemas = new List<Schema.Schema>();
        schemas.AddRange((await schemaService.GetBuiltInSchemas()).Select(schema => schema.ToSchema()));
        return new SchemaFamilies(schemas);
    }

    /// <summary>
    /// Returns the number of metric definitions replaced across schemas and bundles. Any exception
    /// returns 0, even when some rows were already updated before the failure.
    /// </summary>
    public async Task<int> RepairPlaceholderMetrics()
    {
        try
        {
            // Schemas and the built-in families must be loaded before placeholders can be matched
            // against them.
            await dbProvider.WaitForInitialization();

            var families = await GetSchemaFamilies();
            var repaired = 0;

            // Stored schemas first. The schema row is where placeholder parents accumulate, so
            // once it carries real metrics every bundle laid out against it recovers with it.
            foreach (var schema in (await schemaService.GetAllSchemas()).Where(schema => schema.IsBestGuess).ToList())
            {
                // Repair changes the schema's metric list in place and returns how many entries it
                // replaced. Only the families of this schema's own metric ids are offered.
                var replaced = PlaceholderMetrics.Repair(
                    schema.Metrics, families.For(schema.Metrics.Select(metric => metric.MetricId)));

                // A best-guess schema with nothing to replace is not written back.
                if (replaced == 0)
                {
                    continue;
                }

                await schemaService.UpdateSchema(schema);

                RLog.Info(
                    "Schema {SchemaName}: replaced {Count} placeholder metrics with their built-in definitions.",
                    schema.Name,
                    replaced);

                repaired += replaced;
            }

            // The already-imported bundles: each carries its own copy of the metric list.
            foreach (var bundle in await Database.GetMeasurementBundles(VaultIdInternal))
            {
                // The listing is checked first so that only bundles with at least one placeholder
                // are loaded in full. Bundles without an identifier cannot be loaded again and are
                // skipped.
                if (!bundle.Metrics.Any(PlaceholderMetrics.IsPlaceholder) || bundle.Identifier == null)
                {
                    continue;
                }

                // The repair is applied to the freshly loaded bundle and that copy is written
                // back, rather than the listed one.
                var stored = await Database.GetMeasurementBundle(VaultIdInternal, bundle.Identifier);

                if (stored == null)
                {
                    continue;
                }

                var replaced = PlaceholderMetrics.Repair(
                    stored.Metrics, families.For(stored.Metrics.Select(metric => metric.MetricId)));

                // Nothing replaced means nothing is written and nothing is counted.
                if (replaced == 0)
                {
                    continue;
                }

                await Database.UpdateMeasurementBundle(VaultIdInternal, stored);

                RLog.Info(
                    "Bundle {BundleId} ({BundleName}): replaced {Count} placeholder metrics with their built-in definitions.",
                    stored.Identifier,
                    stored.Name,
                    replaced);

                repaired += replaced;
            }

            return repaired;
        }
        catch (Exception error)
        {
            // Failures are logged, not rethrown, so callers only see a count of zero.
            RLog.Error(error, "Repairing placeholder metrics failed");
            return 0;
        }
    }

    /// <summary>
    /// Open a new window with the given measurement bundle<br/><br/>
    ///
    /// The measurement window can handle multiple measurements, so this opens a collection of one measurement
    /// </summary>
    /// <param name="bundleId">The measurement bundle identifier</param>
    /// <param name="title">The title of the measurement</param>
    /// <param name="ownerWindow">The owner window handle</param>
    /// <param name="replaceMainWindow">If this window should be opened as main app window
    /// since Windows Store Version of the app, only one app window is allowed</param>
    /// <param name="selectMeasurementId">The measurement to select once the bundle is open</param>
    public async Task OpenMeasurement(
        string bundleId,
        string title,
        object? ownerWindow = null,
        bool replaceMainWindow = true,
        string? selectMeasurementId = null)
    {
        await CorWindow.Open<Measurement>(measurement =>
            {
                measurement.BundleId = bundleId;
                measurement.SelectMeasurementId = selectMeasurementId;
            }, 
            replaceMainWindow);
    }

    public async Task<CompactMeasurement?> GetCompactMeasurement(string bundleId, string id)
    {
        return await Database.GetCompactMeasurement(VaultIdInternal, bundleId, id);
    }

    public async Task<byte[]> LoadFile(string fileIdentifier)
    {
        return await Database.LoadFile(VaultIdInternal, fileIdentifier);
    }

    /// <summary>
    /// Get the name of the measurement bundle
    /// </summary>
    /// <param name="bundleId">The id of the measurement bundle</param>
    /// <returns></returns>
    public async Task<string?> GetNameOfBundle(string bundleId)
    {
        var measurementBundle = await this.GetMeasurementBundle(bundleId);
        return measurementBundle?.Name;
    }

    /// <summary>
    /// When a measurement was taken: the moment the device recorded if it is known, otherwise the
    /// export's own date.
    /// </summary>
    public async Task<DateTimeOffset?> GetMeasurementTimestamp(string measurementId)
    {
        try
        {
            var meta = await Database.GetMeasurementMeta(VaultIdInternal, measurementId);
            // The device's recorded moment wins. The export date is used only when that is null.
            return meta.Timestamp ?? meta.SourceTimestamp;
        }
        catch (Exception)
        {
        }

        // Any failure to read the meta, including a missing measurement, gives null rather than an
        // exception.
        return null;
    }

    public async Task<MeasurementComponent?> GetMeasurementComponent(string id)
    {
        MeasurementComponent? component;
        
        try
        {
            // With its files, which the callers show.
            component = await Database.GetMeasurement(VaultIdInternal, id, loadFiles: true);
        }
        catch (Exception exception)
        {
            RLog.Error(exception, "Error getting measurement component");
            // Callers get null both for a missing component and for a failed read.
            component = null;
        }
        
        return component;
    }

    /// <summary>
    /// File types the opener takes: the same set the in-app open dialog offers
    /// </summary>
    /// <returns></returns>
    public async Task<IReadOnlyCollection<string>> GetImportableExtensions()
    {
        // The types listed directly, followed by the formats a porter can read
        return [.. ImportableExtensions.Concat(await PorterExtensions()).Distinct()];
    }

    /// <summary>
    /// Says what a path is and how prepared it would be received.
    ///
    /// <para>
    /// Formats cannot be guessed after the fact from a name like "data.csv", which is
    /// why the caller hands over the concrete path.
    /// </para>
    /// </summary>
    public Task<ImportDescription> DescribeImport(string path, CancellationToken cancellationToken = default) =>
        Task.Run(() => Describe(path, cancellationToken), cancellationToken);

    /// <summary>
    /// Reads a file and adds its measurements to the vault<br/><br/>
    ///
    /// This is the single entry point the native file opener goes through, so drag-and-drop,
    /// the file associations and the explorer all import in exactly the same way.
    /// </summary>
    /// <param name="path">A file or an extracted dataset directory</param>
    /// <param name="importerId">
    /// An option taken off <see cref="DescribeImport"/>, or <c>null</c> for the one
    /// recommended for the file
    /// </param>
    /// <param name="cancellationToken">Checked while reading, whose length scales with the file</param>
    /// <param name="progressCallback">Records so far, scaled 0 to 1, called on the porter's thread</param>
    /// <param name="existingBundleId">
    /// The bundle this file was already imported into, so re-importing replaces its measurements
    /// in place and keeps anything measured beside them
    /// </param>
    /// <returns>The measurement bundle they were added to</returns>
    /// <exception cref="Zalralix.Services.UserMessageException">
    /// The file cannot be taken in, which is what a user reads
    /// </exception>
    public async Task<string> ImportPath(
        string path,
        string? importerId,
        CancellationToken cancellationToken,
        Action<double>? progressCallback,
        string? existingBundleId = null)
    {
        // The path is described again here rather than trusted from the caller. The file may have
        // changed since the dialog showed it, and the same rules then decide whether it imports.
        var description = await Describe(path, cancellationToken);

        // Both checks are needed. A description can refuse the import, or it can lack an entry to
        // read, as a plain folder does.
        if (!description.CanImport || description.EntryPath is not { } entry)
        {
            // The description's own words for why, where it has them
            throw description.ProblemTemplate != null
                ? new Zalralix.Services.UserMessageException(
                    description.ProblemTemplate,
                    description.ProblemArguments ?? [])
                : new Zalralix.Services.UserMessageException(
                    "{0} cannot be imported.",
                    Path.GetFileName(path));
        }

        // An explicit importer must be one of the options offered for this very file. Null skips
        // the check and uses the recommendation.
        if (importerId != null && description.Options.All(option => option.Id != importerId))
        {
            throw new Zalralix.Services.UserMessageException(
                "{0} cannot be read with the chosen importer.",
                description.DisplayName);
        }

        var name = Path.GetFileName(entry);

        string? bundleId = null;

        // Reading runs on the thread pool so that a long parse does not hold the caller's context.
        // Progress callbacks therefore arrive off that context.
        await Task.Run(async () =>
        {
            try
            {
                bundleId = await Import(entry, importerId, name, existingBundleId, cancellationToken, progressCallback);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                RLog.Error(error, "Error importing {Path} with {Importer}", entry, importerId ?? "the automatic choice");
                throw;
            }
        });

        // The awaited task either set the id or threw, so it is assigned here.
        return bundleId!;
    }

    /// <summary>
    /// What an item the opener was handed is, before anything is read.
    ///
    /// <para>
    /// Every path states its choices, so the open dialog is the only surface that
    /// decides — nothing imports a file the user never chose.
    /// </para>
    /// </summary>
    private async Task<ImportDescription> Describe(string path, CancellationToken cancellationToken)
    {
        try
        {
            // Directories are checked before files. A dataset folder resolves to the entry file
            // inside it, and is described by that entry.
            if (Directory.Exists(path))
            {
                // An extracted dataset, or a folder of loose ones
                var dataset = ImportDatasets.Resolve(path);

                if (dataset != null)
                {
                    var described = await DescribeFile(dataset.EntryPath, cancellationToken);

                    return described with
                    {
                        Path         = path,
                        Kind         = described.RecommendedId != null ? ImportItemKind.Dataset : ImportItemKind.Unsupported,
                        DisplayName  = dataset.Name,
                        Format       = dataset.Format,
                        DatasetFolder = dataset.Folder,
                    };
                }

                // A folder that is not a dataset has no entry and no options. It is only listed so
                // it can be browsed.
                return new ImportDescription(
                    Path: path,
                    Kind: ImportItemKind.Folder,
                    DisplayName: FolderName(path),
                    EntryPath: null,
                    Format: null,
                    DatasetFolder: null,
                    Options: [],
                    RecommendedId: null,
                    Ambiguous: false,
                    Problem: null);
            }

            if (!File.Exists(path))
            {
                return ImportDescription.Unsupported(path, "{0} was not found.", Path.GetFileName(path));
            }

            var file = await DescribeFile(path, cancellationToken);

            // A file a reader recognises opens as itself
            if (file.RecommendedId != null)
            {
                return file;
            }

            // A channel, drawing, listing or table the format stores beside the readings: on
            // its own it says nothing, so it opens its set
            var containing = ImportDatasets.Containing(path);

            // When the file already is the dataset's entry, describing it again would give the
            // same unrecognised result. Only a different entry is tried.
            if (containing != null
                && !string.Equals(containing.EntryPath, path, StringComparison.OrdinalIgnoreCase))
            {
                var described = await DescribeFile(containing.EntryPath, cancellationToken);

                if (described.RecommendedId != null)
                {
                    return described with
                    {
                        Path         = path,
                        Kind         = ImportItemKind.PartOfDataset,
                        DisplayName  = Path.GetFileName(path),
                        Format       = containing.Format,
                        DatasetFolder = containing.Folder,
                    };
                }
            }

            // Neither the file nor its set is recognised, so the file's own unsupported
            // description is returned.
            return file;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Cannot be examined at all, so says nothing about what can be drawn from it
            return ImportDescription.Unsupported(path, error.Message);
        }
    }

    /// <summary>
    /// What one concrete entry is, once any dataset around it has been resolved out.
    ///
    /// <para>
    /// The options are every reader that recognised the bytes, ranked, with the winner
    /// recommended — the same member the import then runs. A table is also offered as
    /// CSV, named after the built-in schema whose layout it matches when there is one.
    /// </para>
    /// </summary>
    private async Task<ImportDescription> DescribeFile(string path, CancellationToken cancellationToken)
    {
        var name      = Path.GetFileName(path);
        var extension = Path.GetExtension(path).ToLowerInvariant();

        var options        = new List<ImportOption>();
        string? recommended = null;
        string? format      = null;
        var ambiguous       = false;

        // Archive and export files are identified by extension alone, with certain confidence.
        // Their bytes are not read here.
        if (extension is ".raa" or ".rae")
        {
            format = extension == ".raa" ? ArchiveLabel : ExportLabel;

            options.Add(new ImportOption(
                "archive",
                format,
                ImportOptionKind.Archive,
                ImportConfidence.Certain));

            recommended = "archive";
        }
        else if (extension is ".cxf")
        {
            format = CxfLabel;

            options.Add(new ImportOption(
                "cxf",
                CxfLabel,
                ImportOptionKind.Cxf,
                ImportConfidence.Certain));

            recommended = "cxf";
        }
        else if (extension is ".csv" or ".txt"
                 || DeviceImporters.Extensions.Contains(extension)
                 || DeviceImporters.DatasetEntryExtensions.Contains(extension)
                 || (await PorterExtensions()).Contains(extension))
        {
            // Detection reads the file once. The built-in detector, the porters and the tabular
            // check all share these bytes.
            var data = await ReadForDetection(path, extension, cancellationToken);

            // Some formats need a neighbouring file to be recognised, so detectors can ask for one
            // by name.
            Func<string, byte[]?> sibling = SiblingReaderFor(path);

            // Built-in detector
            if (SafeDetect(name, data, sibling) is { } detected)
            {
                format      = detected.Format;
                recommended = ImportOptionIds.Device(detected.Format);

                options.Add(new ImportOption(
                    recommended,
                    detected.Format,
                    ImportOptionKind.Device,
                    ImportConfidence.Certain));
            }

            // Porters
            var candidates = PorterImport.Detect(
                await LoadedPorters(),
                name,
                data,
                sibling);

            // Candidates arrive ranked, so the first one with any confidence is the best porter.
            // Extension-only candidates are listed but never recommended.
            var top = candidates.FirstOrDefault(candidate => candidate.Confidence != PorterConfidence.None);

            foreach (var candidate in candidates)
            {
                options.Add(new ImportOption(
                    ImportOptionIds.Porter(candidate.Key),
                    candidate.Label,
                    ImportOptionKind.Porter,
                    candidate.Confidence switch
                    {
                        PorterConfidence.Certain   => ImportConfidence.Certain,
                        PorterConfidence.Possible => ImportConfidence.Possible,
                        _                          => ImportConfidence.None
                    }));
            }

            if (recommended == null && top != null)
            {
                recommended = ImportOptionIds.Porter(top.Key);
                format      = top.Label;
                // Ties at the winning confidence mark the choice as ambiguous, so the dialog can
                // ask the user. For example, two Possible candidates at the top give ambiguous =
                // true.
                ambiguous   = candidates.Count(candidate => candidate.Confidence == top.Confidence) > 1;
            }

            // A table is offered as CSV, under the name of a built-in layout when it matches one
            if ((extension == ".csv" || (extension == ".txt" && LooksTabular(data))))
            {
                var layout = await KnownCsvLayout(data) ?? CsvLabel;

                options.Add(new ImportOption(
                    "csv",
                    layout,
                    ImportOptionKind.Csv,
                    recommended == null ? ImportConfidence.Certain : ImportConfidence.Possible));

                // These assignments do not override an earlier recommendation or format.
                recommended ??= "csv";
                format      ??= layout;
            }
        }

        if (recommended == null)
        {
            // A file with no extension gets its own message, separate from a known type that no
            // reader matched.
            var (template, arguments) = string.IsNullOrEmpty(extension)
                ? ("{0} has no file type Zalralix reads.", new object[] { name })
                : ("No importer recognises {0}.", new object[] { name });

            // The options are still returned with no recommendation, so extension-only porters
            // remain visible.
            return new ImportDescription(
                Path: path,
                Kind: ImportItemKind.Unsupported,
                DisplayName: name,
                EntryPath: path,
                Format: null,
                DatasetFolder: null,
                Options: options,
                RecommendedId: null,
                Ambiguous: false,
                Problem: string.Format(CultureInfo.InvariantCulture, template, arguments),
                ProblemTemplate: template,
                ProblemArguments: arguments);
        }

        return new ImportDescription(
            Path: path,
            Kind: ImportItemKind.File,
            DisplayName: name,
            EntryPath: path,
            Format: format,
            DatasetFolder: null,
            Options: options,
            RecommendedId: recommended,
            Ambiguous: ambiguous,
            Problem: null);
    }

    /// <summary>
    /// Whether bytes read as a table rather than as free text.
    ///
    /// <para>
    /// A .txt is the file association's fallback and also where tabular instrument dumps
    /// arrive, so the opener has to decide from what is inside rather than its name. Lines
    /// separated by one recurring delimiter byte are a table; anything else is prose, and
    /// offering it the CSV importer would only ever fail.
    /// </para>
    /// </summary>
    public static bool LooksTabular(byte[] data)
    {
        // The decision holds on the first lines, so there is no reading a whole export for it
        var lines = System.Text.Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 65536))
            .Split('\n')
            .Select(line => line.TrimEnd('\r'))
            .Where(line => line.Trim().Length > 0)
            .Take(10)
            .ToList();

        // Two lines are needed before one can be said to recur
        if (lines.Count < 2)
        {
            return false;
        }

        // The head is cut wherever the read is cut, which on a long table is mid-line,
        // and a partial line read as a whole line looks no tabular at all. Whole files
        // are read whole and trust every line; a capped head judges by its complete ones.
        var judged = data.Length >= 65536 && lines.Count > 2
            ? lines[..^1]
            : lines;

        // A delimiter counts when every judged line has the same number of it, and at least one.
        // For example, "a;b;c" over "1;2;3" gives counts 2 and 2, which is a table. A prose line
        // with one comma beside a line with none is not. The lines are split on '\n' and not
        // parsed, so a delimiter inside quotes is counted too.
        return new[] { ';', ',', '\t', '|' }.Any(delimiter =>
        {
            var counts = judged.Select(line => line.Count(character => character == delimiter)).ToList();

            return counts[0] >= 1 && counts.All(count => count == counts[0]);
        });
    }

    /// <summary>
    /// The name of the built-in schema whose columns this table has, or nothing.
    /// </summary>
    private async Task<string?> KnownCsvLayout(byte[] head)
    {
        try
        {
            await using var stream = new MemoryStream(head);
            using var reader       = new StreamReader(stream);

            // The parser is lenient, with the delimiter auto-detected and bad or missing fields
            // ignored, because only the header matters here.
            using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                BadDataFound           = null,
                MissingFieldFound      = null,
                DetectDelimiter        = true,
                LineBreakInQuotedFieldIsBadData = false,
            });

            if (!await csv.ReadAsync())
            {
                return null;
            }

            csv.ReadHeader();

            // Provenance columns and duplicates are removed before hashing. The match therefore
            // depends only on the measurement columns, not their repetition or surrounding
            // metadata.
            var columns = (csv.HeaderRecord ?? [])
                .Select(header => header.Trim())
                .Where(header => header.Length > 0 && ProvenanceFields.MatchColumn(header) == null)
                .Distinct()
                .ToList();

            // A header left with no measurement columns cannot match any layout.
            if (columns.Count == 0)
            {
                return null;
            }

            // Built-in schemas are loaded before the hash lookup, so a fresh vault can still find
            // them.
            await schemaService.GetBuiltInSchemas();

            return (await schemaService.FindSchemaByHash(SchemaHash.Compute(columns)))?.Name;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A header that cannot be parsed simply means no named layout, and the CSV label is
            // used.
            return null;
        }
    }

    /// <summary>
    /// Recognition is free to take any byte shape, and a detector that misbehaves on
    /// this file must not cost the file: it counts as no match.
    /// </summary>
    private static DeviceImport? SafeDetect(string name, byte[] data, Func<string, byte[]?> sibling)
    {
        try
        {
            return DeviceImporters.Detect(name, data, sibling);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            RLog.Warning(error, "Detection of {FileName} failed", name);
            return null;
        }
    }

    /// <summary>
    /// The bytes detection is given.
    ///
    /// <para>
    /// A table, or a .txt that may be one, gives only its head. Any other file is read
    /// whole, unless it is larger than 16 MiB, where its head is all that is read.
    /// </para>
    /// </summary>
    private static async Task<byte[]> ReadForDetection(
        string path,
        string extension,
        CancellationToken cancellationToken)
    {
        // Other processes may keep the file open for writing, and it is still read. The stream is
        // opened for asynchronous reads.
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite,
            81920,
            true);

        if (extension is ".csv" or ".txt")
        {
            return await ReadHead(stream, CsvDetectionBytes, cancellationToken);
        }

        // The limit is 16 × 1024 × 1024 = 16,777,216 bytes. Files up to this size are read whole,
        // so detectors can see their full structure.
        if (stream.Length <= 16L * 1024 * 1024)
        {
            return await ReadStream(stream, cancellationToken);
        }

        var head = new byte[CsvDetectionBytes];
        await stream.ReadExactlyAsync(head, cancellationToken);

        return head;
    }

    private static string FolderName(string path)
    {
        // The separator is trimmed first so that "dir/" names "dir". A root such as "C:\" has no
        // file name and is shown as itself.
        var trimmed = Path.TrimEndingDirectorySeparator(path);
        var name    = Path.GetFileName(trimmed);

        return string.IsNullOrEmpty(name) ? trimmed : name;
    }

    /// <summary>
    /// What re-importing found in a file that has already been imported.
    /// </summary>
    /// <param name="Tuple">The measurement as this reading produced it.</param>
    /// <param name="StoredMeta">What Zalralix already has, with the records its import added on top</param>
    /// <param name="Row">The measurement as the vault stored it at last import</param>
    /// <param name="StoredComponent">The full reading Zalralix holds for it</param>
    /// <param name="Conflict">The fields that were changed inside Zalralix and would be lost</param>
    private sealed partial record HeldBackMeasurement(MeasurementComponentMetaTuple Tuple, MeasurementMeta StoredMeta,
        CompactMeasurement Row, MeasurementComponent StoredComponent, Zalralix.Services.ReimportConflict Conflict);

    /// <summary>
    /// Working state for a single import; nothing here persists beyond it.
    /// </summary>
    private sealed class CategoryImportContext
    {
        public Dictionary<string, CategoryDefinition> Categories { get; } = new();
        /// <summary>
        /// Keyed by category id plus name, so equal names under different categories stay separate
        /// entries.
        /// </summary>
        public Dictionary<(string CategoryId, string Name), CategoryInstance> InstancesByName { get; } = new();
        public Dictionary<string, CategoryInstance> InstancesById { get; } = new();
        public Dictionary<string, List<CategoryInstance>> AutoAssigned { get; } = new();

        /// <summary>Cached desktop category storage; lookups are treated as no-ops when unavailable.</summary>
        public bool IsAvailable { get; init; }

        /// <summary>
        /// Records an instance created for import; a name shared by several sweep positions keeps a single
        /// representative for the post-import count refresh.
        /// </summary>
        public void RecordAutoAssigned(string categoryId, CategoryInstance instance)
        {
            // The first record for a category creates its list, so AutoAssigned only holds
            // categories with at least one instance.
            if (!AutoAssigned.TryGetValue(categoryId, out List<CategoryInstance>? instances))
            {
                instances = [];
                AutoAssigned[categoryId] = instances;
            }

            // Dedup is by Identifier, not by reference or name, so recording the same instance
            // again, or another object with an equal Identifier, is ignored. The check scans the
            // list, making each call linear in that category's recorded count.
            if (instances.All(existing => existing.Identifier != instance.Identifier))
            {
                instances.Add(instance);
            }
        }
    }

    /// <summary>
    /// Brings a file into the catalogue through the importer the caller names. An archive, CXF or
    /// CSV file is read as a stream; a device or porter file is read as its bytes, together with a
    /// reader for the files beside it. With no importer named the file is read as an archive.
    /// </summary>
    public async Task<string> Import(string entry, string importerId, string name, string existingBundleId,
        CancellationToken cancellationToken, Action<double>? progressCallback)
    {
        RLog.Info("Import of {Path} with {Importer}", entry, importerId ?? "the automatic choice");

        // A null importer falls through to the archive case, so a missing choice reads the file as
        // an archive; the using block closes the stream when the import finishes or throws.
        switch (importerId)
        {
            case null:
            case "archive":
                await using (var file = File.OpenRead(entry))
                {
                    var importedBundleId = await ImportRaaArchive(name, file, existingBundleId, cancellationToken, progressCallback);
                    return importedBundleId;
                }
            case "cxf":
                await using (var file = File.OpenRead(entry))
                {
                    var importedBundleId = await ImportCxf(name, file, existingBundleId, cancellationToken, progressCallback);
                    return importedBundleId;
                }
            case "csv":
                await using (var file = File.OpenRead(entry))
                {
                    var importedBundleId = await ImportCsv(name, file, existingBundleId, cancellationToken, progressCallback);
                    return importedBundleId;
                }
            default:
            {
                // The whole file is read into memory here, before the prefix is checked, so an
                // unknown importer id still costs a full read before the ArgumentException.
                var data = await File.ReadAllBytesAsync(entry, cancellationToken);
                var sibling = SiblingReaderFor(entry);

                // The prefix check is ordinal and case-sensitive: "Device:x" does not match and
                // ends in the unknown-importer exception.
                if (importerId.StartsWith("device:", StringComparison.Ordinal))
                {
                    var format = importerId["device:".Length..];
                    var import = DeviceImporters.Detect(name, data, sibling);
                    // Detection runs on the content, and its format must equal the one named after
                    // the prefix; a file that detects as another format is refused rather than
                    // imported with that other reader.
                    if (import is null || import.Format != format)
                        throw new NotSupportedException($"{name} is not a {format} file.");

                    return await ImportDevicePayload(name, import, data, existingBundleId, cancellationToken, progressCallback);
                }

                if (importerId.StartsWith("porter:", StringComparison.Ordinal))
                {
                    var key = importerId["porter:".Length..];
                    // Only porters loaded at this moment are searched, so a key picked earlier
                    // fails if its porter has since been unloaded.
                    var loaded = await LoadedPorters();
                    var candidate = PorterImport.Detect(loaded, name, data, sibling)
                        .FirstOrDefault(c => c.Key == key)
                        ?? throw new NotSupportedException($"The porter chosen for {name} is no longer loaded.");

                    var import = new DeviceImport($"Porter {candidate.Label}", PorterImport.Importer(candidate, name, sibling, cancellationToken));
                    // The extra label names the porter in the imported record, so porter imports
                    // stay distinguishable from built-in device imports.
                    return await ImportDevicePayload(name, import, data, existingBundleId, cancellationToken, progressCallback,
                        candidate.Porter.Title + " (porter)");
                }

                throw new ArgumentException($"Unknown importer {importerId}.", nameof(importerId));
            }
        }
    }

    /// <summary>
    /// Passes the tuples on one at a time, numbering each as it goes, the first with
    /// <paramref name="nextIndex"/>.
    /// </summary>
    private static async IAsyncEnumerable<MeasurementComponentMetaTuple> EnumerateMetaTuples(IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, int nextIndex)
    {
        await foreach (var tuple in metaTuples)
        {
            // The index is written into the tuple's Meta as it passes through, so numbering
            // follows enumeration order; starting at 5, three tuples get 5, 6 and 7.
            tuple.Meta.Index = nextIndex++;
            yield return tuple;
        }
    }
}
