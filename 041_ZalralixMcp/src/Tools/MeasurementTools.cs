using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalralix.Mcp.Dtos;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;
using Schema.Extensions;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Zalralix.Mcp.Tools;

[McpServerToolType]
public sealed class MeasurementTools(IMeasurementService measurements, ICategoryService categories = null, ITopographyExportService topography = null)
{
    /// <summary>
    /// The category and topography services may be null. Defaults and project lookups are then
    /// skipped.
    /// </summary>
    private IMeasurementService measurementService = measurements;
    private ICategoryService categoryService = categories;
    private ITopographyExportService topographyService = topography;

    /// <summary>
    /// This is the upper bound for limit in get_measurements.
    /// </summary>
    private const int MaxPageSize = 500;

    /// <summary>The field group that selects the metadata values.</summary>
    private const string MetaFields = "meta";
    /// <summary>
    /// This metric id holds a measurement's project. It is used when a bundle has no project
    /// default of its own.
    /// </summary>
    private const string ProjectField = "Meta_Project";

    /// <summary>Lists the measurement bundles with their measurement count, create time and project.</summary>
    /// <returns>The bundles.</returns>
    [McpServerTool(Name = "list_measurement_bundles"), Description("Lists all measurement bundles (named collections of measurements) stored in Zalralix, with their measurement count, creation time and project: the table's project when one is set, else the projects its measurements carry.")]
    public async Task<IReadOnlyList<BundleDto>> ListMeasurementBundles(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<MeasurementBundle> bundles = (await this.measurementService.GetMeasurementBundles()).ToList();

        // Project names are looked up only when a category service exists and some bundle has a
        // category default. Otherwise the list stays empty, so every project lookup below comes
        // back null.
        List<CategoryInstance> instances = this.categoryService is null || bundles.All(bundle => bundle.CategoryDefaults.Count == 0)
            ? new List<CategoryInstance>()
            : await this.categoryService.GetInstances("project");

        List<BundleDto> dtos = new List<BundleDto>();
        foreach (MeasurementBundle bundle in bundles)
        {
            // The with makes a separate record instance carrying the MeasurementCount.
            BundleDto dto = McpMapping.ToDto(bundle) with { MeasurementCount = await this.measurementService.GetMeasurementCount(bundle, cancellationToken) };

            /* The table's project, else the projects its measurements carry. */
            StoredCategoryDefault stored = bundle.CategoryDefaults.FirstOrDefault(candidate => candidate.CategoryId == "project");
            // A project default whose instance id matches no known instance gives null. That
            // bundle then falls through to the projects its measurements carry.
            string project = stored is not null
                ? instances.FirstOrDefault(instance => instance.Identifier == stored.InstanceId)?.Name
                : null;

            if (project is not null)
            {
                dtos.Add(dto with { Project = project });
                continue;
            }

            // At most 10 distinct values are asked for. Truncated reports that the bundle holds
            // more than that.
            DistinctFieldValues projects = await this.measurementService.GetDistinctFieldValues(bundle, ProjectField, 10, cancellationToken);

            // Null, empty and repeated names are dropped, and repeats are compared with case. For
            // example, "A", "", null and "A" give just ["A"].
            List<string> names = projects.Values.Select(value => value?.ToString()).OfType<string>().Where(name => name.Length > 0).Distinct().ToList();
            // No names gives null rather than an empty list, and an untruncated result gives null
            // rather than false.
            dtos.Add(dto with { MeasurementProjects = names.Count > 0 ? names : null, MoreMeasurementProjects = projects.Truncated ? true : null });
        }

        return dtos;
    }

    /// <summary>Lists the measurements of a bundle, with metric names and units resolved.</summary>
    /// <param name="bundleId">The bundle identifier.</param>
    /// <param name="skip">How many measurements to skip, for paging.</param>
    /// <param name="limit">The maximum number of measurements to return.</param>
    /// <param name="sortByMetricId">The metric to sort by; natural order when omitted.</param>
    /// <param name="ascending">Whether to sort ascending.</param>
    /// <param name="fields">Which values each measurement returns: <c>meta</c> for the metadata, metric ids separated by commas for further values; omitted, every value.</param>
    /// <param name="filterField">The field (metric id) the filter applies to, e.g. <c>Meta_Project</c>.</param>
    /// <param name="filterEquals">Keep only measurements where the field equals this value.</param>
    /// <param name="filterEmpty">Keep only measurements where the field has no value.</param>
    /// <returns>One page of measurements, with the total number matching.</returns>
    [McpServerTool(Name = "get_measurements"), Description("Returns a page of measurements from a bundle, with metric names and units resolved, and each measurement's sourceId: the stable key import_file recognises it by. Use skip/limit to page through large bundles, fields to read only some values, and filterField with filterEquals or filterEmpty to get only the measurements where a field has a given value or none; total then counts the matching ones.")]
    public async Task<MeasurementsPageDto> GetMeasurements(
        [Description("The bundle identifier (from list_measurement_bundles).")] string bundleId,
        [Description("Number of measurements to skip, for paging.")] int skip = 0,
        [Description("Maximum number of measurements to return (1-500).")] int limit = 50,
        [Description("Optional metric id to sort by; defaults to natural (index) order.")] string sortByMetricId = null,
        [Description("Sort ascending when true (default), descending when false.")] bool ascending = true,
        [Description("Which values to return: \"meta\" for the metadata only, or metric ids separated by commas (\"meta\" may be one of them, e.g. \"meta,GLOSS60\"); omitted, all values.")] string fields = null,
        [Description("Field (metric id, e.g. Meta_Project) the filter applies to.")] string filterField = null,
        [Description("Only measurements whose filterField equals this value.")] string filterEquals = null,
        [Description("When true, only measurements whose filterField has no value.")] bool filterEmpty = false,
        CancellationToken cancellationToken = default)
    {
        MeasurementBundle bundle = await this.measurementService.GetMeasurementBundle(bundleId) ?? throw new McpException($"Measurement bundle '{bundleId}' was not found.");
        // The metric pool resolves names, units and data types for the mapping and for the filter.
        IReadOnlyList<Metric> pool = McpMapping.MetricPool(bundle);

        FieldSelection selection = FieldSelection.Parse(fields);

        // Defaults are resolved before the filter, because the filter needs them to decide how
        // blanks and the default value behave.
        IReadOnlyDictionary<string, string> defaults = await this.Defaults(bundle);
        (CompactFieldFilter filter, string filterText) = Filter(pool, defaults, filterField, filterEquals, filterEmpty);

        IReadOnlyCollection<CompactFieldFilter> filters = filter is not null ? new[] { filter } : null;

        // The page size stays within 1..MaxPageSize, so limit 0 gives 1 and limit 1000 gives 500.
        // A negative skip is treated as 0.
        int pageSize = Math.Clamp(limit, 1, MaxPageSize);
        int offset = Math.Max(0, skip);

        // The total uses the same filters as the page but ignores skip and limit. It counts every
        // matching measurement, not just the ones returned.
        int total = await this.measurementService.GetMeasurementCount(bundle, cancellationToken, filters);

        List<CompactMeasurement> page = new List<CompactMeasurement>();
        await foreach (CompactMeasurement measurement in this.measurementService.GetSortedMeasurements(bundle, sortByMetricId, ascending, cancellationToken, offset, pageSize, filters))
        {
            page.Add(measurement);
        }

        // Source ids for the whole page come from one call rather than one call per measurement.
        IReadOnlyDictionary<string, string> sources = await this.SourceIds(page);


        // Defaults are filled in before the selection narrows the values. A selected metadata
        // field the measurement lacks still shows the table default.
        List<MeasurementDto> measurementsPage = page
            .Select(measurement => selection.Apply(McpMapping.WithDefaults(McpMapping.ToDto(measurement, pool, Source(sources, measurement)), defaults, pool)))
            .ToList();

        // These are the metric ids that actually appear in the returned page, compared without
        // case.
        HashSet<string> seen = measurementsPage
            .SelectMany(measurement => measurement.Meta.Concat(measurement.Data))
            .Select(value => value.MetricId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A requested field counts as unknown only if it is neither in the bundle's metric pool
        // nor seen on any returned measurement. When no filterField was given, the null is dropped
        // by OfType.
        List<string> unknown = selection.Ids
            .Append(filterField)
            .OfType<string>()
            .Where(id => !pool.Any(metric => string.Equals(metric.MetricId, id, StringComparison.OrdinalIgnoreCase)) && !seen.Contains(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new MeasurementsPageDto(bundleId, total, offset, measurementsPage) { Filter = filterText, UnknownFields = unknown.Count > 0 ? unknown : null };
    }

    /// <summary>Lists the height maps and images a measurement holds, with the formats each exports to: the discovery half of export_measurement_image, which writes any of this to disk.</summary>
    /// <param name="bundleId">The bundle identifier.</param>
    /// <param name="measurementId">The measurement identifier.</param>
    /// <returns>The measurement's height maps and images.</returns>
    [McpServerTool(Name = "list_measurement_images"), Description("Lists the height maps and stored images of one measurement, with the formats export_measurement_image can write each as (x3p or csv for a height map, png for an image).")]
    public async Task<IReadOnlyList<MeasurementImageDto>> ListMeasurementImages(
        [Description("The bundle identifier.")] string bundleId,
        [Description("The measurement identifier.")] string measurementId)
    {
        MeasurementBundle bundle = await this.measurementService.GetMeasurementBundle(bundleId) ?? throw new McpException($"Measurement bundle '{bundleId}' was not found.");
        CompactMeasurement measurement = await this.measurementService.GetCompactMeasurement(bundleId, measurementId) ?? throw new McpException($"Measurement '{measurementId}' was not found in bundle '{bundleId}'.");

        return new MeasurementImageExport(this.measurementService, this.topographyService).Sources(measurement, bundle).Select(source => McpMapping.ToDto(source)).ToList();
    }

    /// <summary>Returns a single measurement of a bundle, with metric names and units resolved.</summary>
    /// <param name="bundleId">The bundle identifier.</param>
    /// <param name="measurementId">The measurement identifier.</param>
    /// <returns>The measurement.</returns>
    [McpServerTool(Name = "get_measurement"), Description("Returns a single measurement from a bundle with all metric names and units resolved.")]
    public async Task<MeasurementDto> GetMeasurement(
        [Description("The bundle identifier.")] string bundleId,
        [Description("The measurement identifier.")] string measurementId)
    {
        MeasurementBundle bundle = await this.measurementService.GetMeasurementBundle(bundleId) ?? throw new McpException($"Measurement bundle '{bundleId}' was not found.");
        CompactMeasurement measurement = await this.measurementService.GetCompactMeasurement(bundleId, measurementId) ?? throw new McpException($"Measurement '{measurementId}' was not found in bundle '{bundleId}'.");

        IReadOnlyList<Metric> pool = McpMapping.MetricPool(bundle);
        IReadOnlyDictionary<string, string> sources = await this.SourceIds([measurement]);

        MeasurementDto measurementDto = McpMapping.ToDto(measurement, pool, Source(sources, measurement));

        /* The same defaults a page of measurements gets. */
        IReadOnlyDictionary<string, string> defaults = await this.Defaults(bundle);

        // The measurement gets the same defaults as a page, but no field selection, so every value
        // is returned.
        return McpMapping.WithDefaults(measurementDto, defaults, McpMapping.MetricPool(bundle));
    }

    /// <summary>Returns several measurements of one bundle, side by side, together with the bundle's metric definitions for context. To show the comparison window to the user, the compare_measurements tool is used.</summary>
    /// <param name="bundleId">The bundle identifier.</param>
    /// <param name="measurementIds">The measurement identifiers to compare.</param>
    /// <returns>The comparison.</returns>
    [McpServerTool(Name = "get_comparison"), Description("Returns several measurements from one bundle side by side, together with the bundle's metric definitions for context. To show the comparison window to the user, use compare_measurements.")]
    public async Task<ComparisonDto> CompareMeasurements(
        [Description("The bundle identifier.")] string bundleId,
        [Description("The measurement identifiers to compare.")] string[] measurementIds)
    {
        MeasurementBundle bundle = await this.measurementService.GetMeasurementBundle(bundleId) ?? throw new McpException($"Measurement bundle '{bundleId}' was not found.");

        IReadOnlyList<Metric> pool = McpMapping.MetricPool(bundle);

        List<CompactMeasurement> found = new List<CompactMeasurement>();
        // Ids that match no measurement are skipped without an error. A repeated id appears once
        // per repetition.
        foreach (string measurementId in measurementIds)
        {
            CompactMeasurement measurement = await this.measurementService.GetCompactMeasurement(bundleId, measurementId);

            if (measurement is not null)
            {
                found.Add(measurement);
            }
        }

        IReadOnlyDictionary<string, string> sources = await this.SourceIds(found);

        List<MetricDto> metrics = bundle.Metrics.Select(metric => McpMapping.ToDto(metric)).ToList();
        // These measurements get no category defaults, unlike get_measurement and
        // get_measurements.
        List<MeasurementDto> measurements = found.Select(measurement => McpMapping.ToDto(measurement, pool, Source(sources, measurement))).ToList();

        return new ComparisonDto(bundleId, metrics, measurements);
    }

    /// <summary>The values metadata metrics take from the table's category defaults when a measurement has not recorded one.</summary>
    private async Task<IReadOnlyDictionary<string, string>> Defaults(MeasurementBundle bundle) => this.categoryService is not null && bundle.CategoryDefaults.Count > 0
        ? await CategoryColumns.ResolveDefaultMetaValues(bundle, this.categoryService)
        : new Dictionary<string, string>();

    /// <summary>Builds the one stored field filter an MCP call asks for, with a text describing it.</summary>
    /// <param name="pool">The metric pool the field is resolved against.</param>
    /// <param name="defaults">The default values per field, passed on with the filter.</param>
    /// <param name="field">The metric id to filter on.</param>
    /// <param name="equals">The exact value the field must hold, or <c>null</c>.</param>
    /// <param name="empty">Whether the field must hold no value instead.</param>
    private static (CompactFieldFilter Filter, string Text) Filter(IReadOnlyList<Metric> pool, IReadOnlyDictionary<string, string> defaults, string field, string equals, bool empty)
    {
        // With no field, any value or empty request is an error. With neither, there is simply no
        // filter.
        if (string.IsNullOrWhiteSpace(field))
        {
            if (equals is not null || empty)
            {
                throw new McpException("Pass filterField: the field filterEquals or filterEmpty applies to.");
            }

            return (null, null);
        }

        // The checks run in this order, so a call that passes both values is rejected before the
        // field is checked.
        if (equals is not null && empty)
        {
            throw new McpException("Pass either filterEquals or filterEmpty, not both.");
        }

        // A field that cannot be filtered is rejected before the value requirement, and the
        // rejection carries its own message.
        if (!ComputedFields.IsFilterable(field))
        {
            throw new McpException(ComputedFields.NotFilterable(field));
        }

        if (equals is null && !empty)
        {
            throw new McpException("Pass filterEquals (the field has this value) or filterEmpty: true (the field has no value) with filterField.");
        }

        // This is the table default for the field, or null when there is none.
        string fallback = defaults.GetValueOrDefault(field);

        if (empty)
        {
            /* The empty string is the one selected value; blanks count only where no default stands in for them. */
            return (new CompactFieldFilter(field, string.Empty, false) { SelectedValues = new[] { string.Empty }, IncludeBlanks = fallback is null }, $"{field} is empty");
        }

        // A field that is not in the pool, or has any other data type, is compared as text.
        CompactFieldValueType valueType = pool.GetMetric(field)?.DataType switch
        {
            DataTypes.Decimal or DataTypes.Integer => CompactFieldValueType.Number,
            DataTypes.Boolean => CompactFieldValueType.Flag,
            _ => CompactFieldValueType.Text,
        };

        /* A decimal comma in a number is read as a decimal point. */
        string value = valueType is CompactFieldValueType.Number ? equals.Trim().Replace(',', '.') : equals;

        // The third argument is true when the table default equals the requested value, compared
        // without case. For example, a default of "A" with filterEquals "a" gives true.
        return (new CompactFieldFilter(field, value, string.Equals(fallback, value, StringComparison.OrdinalIgnoreCase)) { ValueType = valueType }, $"{field} equals {equals}");
    }

    /// <summary>The source identifier of each measurement, keyed by the measurement's own identifier: the stable key import_file recognises a measurement by.</summary>
    private Task<IReadOnlyDictionary<string, string>> SourceIds(IReadOnlyCollection<CompactMeasurement> rows)
        => this.measurementService.GetSourceIdentifiers(rows.Select(row => row.Identifier).OfType<string>().ToList());

    /// <summary>A measurement's source identifier, or <c>null</c> where it carries none.</summary>
    private static string Source(IReadOnlyDictionary<string, string> sources, CompactMeasurement row) => row.Identifier is not null && sources.TryGetValue(row.Identifier, out string source) ? source : null;

    /// <summary>Which values a tool response keeps per measurement, however the caller asked for them.</summary>
    /// <param name="All">Everything the measurement has is kept.</param>
    /// <param name="AllMeta">The <c>meta</c> group was named: every metadata value is kept.</param>
    /// <param name="Ids">The metric ids named, matched without case.</param>
    private sealed record FieldSelection(bool All, bool AllMeta, IReadOnlySet<string> Ids)
    {
        /// <summary>Parses <c>fields</c>: empty or <c>all</c> keeps everything, <c>meta</c> the metadata values, and each comma separated name keeps one value.</summary>
        public static FieldSelection Parse(string fields)
        {
            // Blank entries and surrounding spaces are dropped, so " meta, ,GLOSS60 " gives
            // ["meta", "GLOSS60"], and a null or empty fields gives no tokens.
            string[] tokens = (fields ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // "all" anywhere in the list wins over every other token. "meta,all" keeps everything.
            if (tokens.Length == 0 || tokens.Any(token => token.Equals("all", StringComparison.OrdinalIgnoreCase)))
            {
                return new FieldSelection(true, true, new HashSet<string>());
            }

            // "meta" becomes the AllMeta flag and is not kept as an id. Every other token is
            // treated as a metric id.
            return new FieldSelection(
                false,
                tokens.Any(token => token.Equals(MetaFields, StringComparison.OrdinalIgnoreCase)),
                tokens.Where(token => !token.Equals(MetaFields, StringComparison.OrdinalIgnoreCase)).ToHashSet(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>The measurement with only the values this selection keeps, metadata included.</summary>
        public MeasurementDto Apply(MeasurementDto measurement)
        {
            if (this.All)
            {
                return measurement;
            }

            return measurement with
            {
                /* Metadata is kept whole when the meta group was named, else only the values named. */
                Meta = measurement.Meta.Where(value => this.AllMeta || this.Ids.Contains(value.MetricId)).ToList(),
                Data = measurement.Data.Where(value => this.Ids.Contains(value.MetricId)).ToList(),

                /* A narrowed response carries no history. */
                History = null,
            };
        }
    }
}
