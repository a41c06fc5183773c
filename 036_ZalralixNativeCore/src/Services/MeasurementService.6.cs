using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using CorUI;
using CsvHelper;
using CsvHelper.Configuration;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.DataVault.Entities.Business.Tuples;
using System.Threading.Tasks;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Vault.Database;
using Schema;
using Zalralix.Pages;
using Zalralix.Porters;
using Zalralix.Services.Open;
using ImportDatasets = Zalralix.Services.Open.ImportDatasets;
using Jalsavo.AppearanceElements.Porters;
using Jalsavo.AppearanceElements.Porters.Devices;
using PorterImport = Zalralix.Porters.ImportPorters;

namespace Zalralix.NativeCore.Services;

public partial class MeasurementService : Zalralix.Services.IMeasurementService
{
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
            await sx.WaitForInitialization();

            var families = await GetSchemaFamilies();
            var repaired = 0;

            // Stored schemas first. The schema row is where placeholder parents accumulate, so
            // once it carries real metrics every bundle laid out against it recovers with it.
            foreach (var schema in (await sy.GetAllSchemas()).Where(schema => schema.IsBestGuess).ToList())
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

                await sy.UpdateSchema(schema);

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
            // The component's history is journal decoration on the valuable path, and
            // nothing in this call's callers displays it
            component = await Database.GetMeasurement(VaultIdInternal, id, includeHistory: false);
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
                bundleId = await ImportEntry(entry, name, importerId, existingBundleId, cancellationToken, progressCallback);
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
                        Kind         = ImportItemKind.DatasetMember,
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
                ImportOptionKind.Appearance,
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
                        PorterConfidence.Plausible => ImportConfidence.Plausible,
                        _                          => ImportConfidence.Extension
                    }));
            }

            if (recommended == null && top != null)
            {
                recommended = ImportOptionIds.Porter(top.Key);
                format      = top.Label;
                // Ties at the winning confidence mark the choice as ambiguous, so the dialog can
                // ask the user. For example, two Plausible candidates at the top give ambiguous =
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
                    recommended == null ? ImportConfidence.Certain : ImportConfidence.Plausible));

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
            await sy.GetBuiltInSchemas();

            return (await sy.FindSchemaByHash(SchemaHash.Compute(columns)))?.Name;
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
}
