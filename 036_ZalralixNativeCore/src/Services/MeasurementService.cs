using CorUI;
using CorUI.Services;
using LiteDB;
using Zalralix.Entities.Business.Schemas;
using Zalralix.Native.Core.Helper;
using Zalralix.NativeCore.Domain.AccessManager;
using Zalralix.NativeCore.Entities.Business.ImageLab;
using Zalralix.NativeCore.Entities.Business.License;
using Zalralix.NativeCore.Entities.Business.Mailing;
using Zalralix.NativeCore.Entities.Business.Notifications;
using Zalralix.NativeCore.Entities.Business.PrintQueue;
using Zalralix.NativeCore.Entities.Business.Reports;
using Zalralix.NativeCore.Entities.Business.Reports.Scheduled;
using Zalralix.NativeCore.Entities.Business.Reports.Wildcards;
using Zalralix.NativeCore.Entities.Business.Tiles;
using Zalralix.NativeCore.Entities.Business.Tuples;
using Zalralix.NativeCore.Extensions;
using Zalralix.NativeCore.Factories.Images;
using Zalralix.NativeCore.Helper;
using Zalralix.NativeCore.Helper.Reporting;
using Zalralix.NativeCore.Helper.Reporting.Primitive.Text;
using Zalralix.NativeCore.Helper.Reporting.System;
using Zalralix.NativeCore.Printing;
using Zalralix.NativeCore.Providers;
using Zalralix.NativeCore.Repositories.Services.Interfaces.Images;
using Zalralix.NativeCore.Services;
using Zalralix.NativeCore.Services.Formatting;
using Zalralix.NativeCore.ViewModels.Measurement;
using Zalralix.NativeCore.ViewModels.ScheduledReport;
using Zalralix.NativeCore.ViewModels.Scripting;
using Zalralix.NativeCore.ViewModels.Tool;
using Zalralix.NativeCore.Xml;
using Zalralix.Porter.Sdk;
using Zalralix.Services;
using PorterSdk;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.DataVault.Entities.Database.PersistenceLayer.DataMapper.Cloud;
using Jalsavo.DataVault.Entities.Database.PersistenceLayer.DataMapper.CrossVault;
using Jalsavo.DataVault.Entities.Database.PersistenceLayer.DataMapper.Warranty;
using Jalsavo.Repository.Engine.Vault.Local.OutletStats;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Settings;
using Jalsavo.Vault.Database;
using RilNetCalculations;
using Schema;
using Schema.Plugins.ColorProfiledData;
using Schema.Plugins.ColorProfiledData.MeasurementDevices;
using Schema.Plugins.ColorProfiledData.MeasurementGeometries;
using System.Security.Principal;

namespace Zalralix.NativeCore.Services;


public partial class MeasurementService : IMeasurementService
{
    private readonly IFilePickerService filePickerService;
    private readonly IDbProvider dbProvider;
    private readonly ISchemaService schemaService;
    private readonly ISchemaImportInteraction schemaImportInteraction;
    private readonly Zalralix.Services.Porters.PorterProjectService? porters;

    private readonly Zalralix.Services.Provenance.IProvenanceSource? provenance;

    private Dictionary<string, CorWindow> _measurementWindows;

    private static readonly HashSet<string> IgnoredInComparison;

    private static readonly (string, Func<MeasurementMeta, string>)[] LegacyCategoryFields;

    private readonly Dictionary<string, IReadOnlyDictionary<string, IReadOnlyList<CategoryInstance>>> _importCategorySummaries;

    private const int CsvDetectionBytes = 262144;
    private const string CxfSchemaName = "CxF";
    private const string DeltaEFormulaColumnName = "dE*ab";
    private const string DeltaEFormula = "math.sqrt((LAB_L - ref.LAB_L)*(LAB_L - ref.LAB_L) + (LAB_A - ref.LAB_A)*(LAB_A - ref.LAB_A) + (LAB_B - ref.LAB_B)*(LAB_B - ref.LAB_B))";
    private const string X3pCreatorMetric = "X3P_CREATOR";

    private static readonly HashSet<string> PlaceholderAuthors;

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

public async Task<(Stream, string)> PickFile()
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
        // If an existing id was given but no bundle with it is found, a new bundle is built
        // instead; the update path below then runs for a bundle the database never held.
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

// The choice between update and add follows the argument, not whether the bundle was found.
if (!string.IsNullOrEmpty(existingBundleId))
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
}
