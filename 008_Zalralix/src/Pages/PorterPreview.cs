using System.Globalization;
using Zalralix.Porters;

namespace Zalralix.Pages;

/// <summary>One value column of the porter test preview: the metric id and its header with unit.</summary>
public sealed record PorterPreviewColumn(string Id, string Header);

/// <summary>The porter editor's preview of a test import: columns, cells and what looks wrong.</summary>
public static class PorterPreview
{
    /// <summary>The metrics the porter defined, in order, headed "Name [unit]".</summary>
    public static IReadOnlyList<PorterPreviewColumn> Columns(PorterImportContext context) =>
        context.Metrics.Select(metric => new PorterPreviewColumn(metric.Id,
            string.IsNullOrEmpty(metric.Unit) ? metric.Name : $"{metric.Name} [{metric.Unit}]")).ToList();

    /// <summary>A cell as text: numbers invariant, arrays and files by their size; empty when the measurement has no value.</summary>
    public static string Cell(PorterMeasurement measurement, string metricId) =>
        measurement.Values.LastOrDefault(value => value.MetricId == metricId)?.Value switch
        {
            null => "",
            double number => number.ToString("G6", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            List<double> array => $"[{array.Count}]",
            PorterFileValue file => file.FileName,
            PorterHeightmap map => $"{map.Columns} x {map.Rows}",
            var other => other.ToString() ?? "",
        };

    /// <summary>Values under metric ids the porter never defined, and metrics no measurement has a value for.</summary>
    public static IEnumerable<string> Problems(PorterImportContext context)
    {
        var defined = context.Metrics.Select(metric => metric.Id).ToHashSet();
        var used = context.Measurements.SelectMany(measurement => measurement.Values).Select(value => value.MetricId).ToHashSet();
        foreach (var id in used.Where(id => !defined.Contains(id)).Order())
            yield return $"Values for \"{id}\", which no metric defines.";
        foreach (var id in defined.Where(id => !used.Contains(id)).Order())
            yield return $"Metric \"{id}\" has no value in any measurement.";
    }
}
