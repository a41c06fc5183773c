using System.Globalization;
using Zalralix.Helpers;
using Zalralix.Porters;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;

namespace Zalralix.Services.Porters;

/// <summary>
/// Adapts stored measurements to the table shape exporters see.
/// </summary>
public static class PorterTableExport
{
    /// <summary>
    /// Every table-exporter the loaded porters offer, initialising the
    /// porters first when that has not happened yet.
    /// </summary>
    public static async Task<IReadOnlyList<PorterTableExporter>> Exporters(PorterProjectService porters)
    {
        // Initialisation runs lazily here, so the first caller pays for it and later callers skip
        // straight to the list.
        if (!porters.Initialized)
            await porters.Initialize();

        // Porters that failed to load contribute no exporters; the list is copied so later changes
        // to the porters do not reach it.
        return porters.Porters
            .Where(porter => porter.Succeeded)
            .SelectMany(porter => porter.TableExporters)
            .ToList();
    }

    /// <summary>
    /// Each option's declared default, so a first export needs no props.
    /// </summary>
    public static Dictionary<string, string> DefaultOptions(PorterTableExporter exporter)
    {
        // A declared default wins; otherwise a checkbox falls back to "false", a number to "0", a
        // select to its first choice, and anything else, or a select without choices, to an empty
        // string.
        return exporter.Options.ToDictionary(
            option => option.Key,
            option => option.Default ?? option.Kind switch
            {
                PorterOptionKind.Toggle => "false",
                PorterOptionKind.Number   => "0",
                PorterOptionKind.Choice   => option.Choices?.FirstOrDefault() ?? "",
                _                         => ""
            });
    }

    /// <summary>
    /// The column ids header exports offer, given what the bundle carries
    /// and what the user asked for. <paramref name="hidden"/> (the meta
    /// ids the user hid in Data setup) are never added by the metadata or
    /// list-and-file switches; the picked ids are kept as given.
    /// </summary>
    public static HashSet<string> Columns(MeasurementBundle bundle, IReadOnlyList<CompactMeasurement> rows, IReadOnlyCollection<string> picked, bool withMeta, bool withListsAndFiles, IReadOnlySet<string> hidden)
    {
        // Ordinal comparison, so ids differing only in case stay separate columns.
        var columns = new HashSet<string>(picked, StringComparer.Ordinal);

        if (withMeta)
            columns.UnionWith(bundle.Meta.Select(metric => metric.MetricId).Where(id => !hidden.Contains(id)));

        if (withListsAndFiles)
        {
            columns.UnionWith(bundle.Metrics
                .Where(metric => IsListOrFile(metric.DataType) && !hidden.Contains(metric.MetricId))
                .Select(metric => metric.MetricId));
            // File collections add their source ids from the rows themselves, so a file source the
            // bundle's metrics do not declare still becomes a column; empty or null source ids are
            // dropped.
            columns.UnionWith(rows.SelectMany(row => row.Files).Select(collection => collection.SourceId)
                .Where(id => !string.IsNullOrEmpty(id) && !hidden.Contains(id)));
        }

        return columns;
    }

    /// <summary>
    /// The single place a column counts as list or file.
    /// </summary>
    private static bool IsListOrFile(DataTypes type)
    {
        return type is DataTypes.BinaryArray or DataTypes.Binary or DataTypes.ByteArray;
    }

    /// <summary>
    /// One measurement's shaped source for every exporter alike. Columns
    /// run bundle metadata first, then case metrics, each in the metric's
    /// own order; a case metric that shares a meta metric's id yields its
    /// slot to the metadata value, so the id names one column.
    /// </summary>
    public static PorterTable Table(MeasurementBundle bundle, IReadOnlyList<CompactMeasurement> rows, IReadOnlyCollection<string> columnIds, IReadOnlyDictionary<string, string> options, Func<string, byte[]> loadFile)
    {
        var chosen = new HashSet<string>(columnIds, StringComparer.Ordinal);

        // Meta entries come first in the concatenation, so taking the first of each id group keeps
        // the metadata column when a case metric shares its id.
        var sources = bundle.Meta.Select(metric => (metric, meta: true))
            .Concat(bundle.Metrics.Select(metric => (metric, meta: false)))
            .Where(entry => chosen.Contains(entry.metric.MetricId))
            .GroupBy(entry => entry.metric.MetricId)
            .Select(group => group.First());

        var columns = sources
            .Select(entry => new PorterTableColumn(entry.metric.MetricId, MetricDisplayNames.DisplayName(entry.metric), entry.metric.Unit, entry.meta))
            .ToList();

        // A missing bundle name becomes an empty string. Options are copied, so the exporter can
        // change its dictionary without touching the caller's.
        return new PorterTable
        {
            Name = bundle.Name ?? "",
            Columns = columns,
            Rows = rows.Select(row => Row(row, chosen)).ToList(),
            Options = new Dictionary<string, string>(options),
            LoadFile = file => loadFile(file.FileId)
        };
    }

    private static PorterTableRow Row(CompactMeasurement row, HashSet<string> chosen)
    {
        // Meta first so it wins a clash with a case metric of the same id.
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        // TryAdd keeps the first value per id, which is the meta value because meta is enumerated
        // first; a later duplicate is ignored rather than throwing.
        foreach (var data in row.Meta.Concat(row.Data).Where(data => chosen.Contains(data.MetricId)))
            values.TryAdd(data.MetricId, data.Value);

        object? meta(string id) => row.Meta.FirstOrDefault(data => data.MetricId == id)?.Value;

        return new PorterTableRow
        {
            Id = row.Identifier ?? "",
            Name = row.Name ?? meta("Meta_Name") as string ?? "",
            Index = Zalralix.Helpers.NumericConversion.ToNullableDouble(meta("Meta_Index")) is { } index ? (int) index : row.Index,

            // The measured time, taken from the metadata value (text is
            // parsed culture-invariant); the stored measurement timestamp
            // is not it.
            Timestamp = meta("Meta_Timestamp") switch
            {
                DateTimeOffset offset => offset,
                DateTime dateTime => new DateTimeOffset(dateTime),
                string text when DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) => parsed,
                _ => null
            },

            Values = values,
            Files = row.Files.Where(collection => chosen.Contains(collection.SourceId)).SelectMany(collection => collection.Files.Select(file => new PorterTableFile(collection.SourceId, file.Id, file.Name ?? file.Id, file.MimeType))).ToList()
        };
    }

    /// <summary>
    /// Shapes the stored data and hands it to the exporter, writing the
    /// result to <paramref name="path"/> through a temporary file and one
    /// rename. The returned warnings are the file's exceptions: what the
    /// exporter passed rather than render, for the log panel.
    /// </summary>
    public static async Task<IReadOnlyList<string>> Export(PorterTableExporter exporter, PorterTable table, string path, CancellationToken cancellationToken = default)
    {
        // The whole export is buffered in memory so nothing reaches disk until the exporter
        // finishes.
        using var stream = new MemoryStream();
        var context = new PorterExportContext(stream, cancellationToken) { Culture = RegionalFormat.Culture };

        // The exporter runs on the thread pool; an exception it throws propagates here, before any
        // file is touched, so an existing file at the path is left as it was.
        await Task.Run(() => exporter.Export(table, context), cancellationToken);

        // A bare file name has no directory part, so nothing is created for it.
        if (Path.GetDirectoryName(path) is { Length: > 0 } directory)
            Directory.CreateDirectory(directory);

        var temporary = path + ".tmp";
        await File.WriteAllBytesAsync(temporary, stream.ToArray(), cancellationToken);
        // Overwrite is allowed; readers of the path see either the old file or the complete new
        // one, never a half-written export.
        File.Move(temporary, path, true);

        return context.Warnings;
    }
}
