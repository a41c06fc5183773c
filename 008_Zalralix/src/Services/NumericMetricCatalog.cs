namespace Zalralix.Services;

using Schema;
using Jalsavo.DataVault.Entities.Business.Schemas;

/// <summary>
/// The measurement values a classifier may be asked to turn on, drawn from the schemas the user actually has.
/// </summary>
/// <remarks>
/// Only metrics holding a single number are offered: no arrays, no spectral or header values. Where two
/// metrics would share a label, each is told apart by its id.
/// </remarks>
public static class NumericMetricCatalog {
    /// <summary>The metrics the user's schemas describe, ordered by label.</summary>
    public static async Task<List<NumericMetricOption>> Load(ISchemaService schemaService)
        => Build(await schemaService.GetAllSchemas());

    /// <summary>The same catalogue over schemas already in hand.</summary>
    public static List<NumericMetricOption> Build(IEnumerable<DeviceSchema> schemas) {
        List<NumericMetricOption> all = [.. schemas
            .SelectMany(schema => schema.Metrics ?? [])
            .Where(IsSingleNumber)
            .GroupBy(metric => metric.MetricId)
            .Select(group => {
                // A metric id found in several schemas keeps the first schema's definition and
                // label.
                Metric metric = group.First();
                string name = MetricDisplayNames.DisplayName(metric);
                string? unit = MetricDisplayNames.UnitAfter(name, metric.Unit);
                return new NumericMetricOption(metric.MetricId, unit is null ? name : $"{name} [{unit}]");
            })];

        // Labels are compared by ordinal case here, so labels differing only in case are not
        // marked shared, though the sort below ignores case.
        HashSet<string> shared = all.GroupBy(option => option.Label).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet();
        return [.. all.Select(option => shared.Contains(option.Label) ? option with { Label = $"{option.Label} ({option.Id})" } : option)
            .OrderBy(option => option.Label, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>The catalogue's label for a metric, or the metric's own id where the catalogue does not hold it.</summary>
    public static string Label(IReadOnlyList<NumericMetricOption> options, string metricId)
        => options.FirstOrDefault(option => option.Id == metricId)?.Label ?? metricId;

    private static bool IsSingleNumber(Metric metric)
        => metric.DataType is DataTypes.Decimal or DataTypes.Integer
            && metric.IsArray != true
            && metric.MetricId is { Length: > 0 } id
            && !id.Contains('[')
            && !id.StartsWith("SPECTRAL", StringComparison.OrdinalIgnoreCase)
            && !id.Contains("HEADER", StringComparison.OrdinalIgnoreCase)
            && metric.Category?.Contains("header", StringComparison.OrdinalIgnoreCase) != true;
}
