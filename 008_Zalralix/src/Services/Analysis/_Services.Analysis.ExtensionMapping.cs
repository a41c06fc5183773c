using Zalralix.Analysis;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;
using Zalralix.Services.Gloss;

// Metric is a description of a metric, MeasurementBundle is what a script receives, so the two spaces
// meet here. ToExtensionBundle is what goes down - the metrics named plainly, each carrying what the
// studio knows about it. ToMetric and ToData are what comes back.

namespace Zalralix.Services.Analysis;

/// <summary>Translates between metric definitions and what analysis extensions exchange.</summary>
public static class ExtensionMapping
{
    /// <summary>The studio's metrics, named plainly and carrying what it knows about them, for a script to work in.</summary>
    public static ExtensionBundle ToExtensionBundle(this MeasurementBundle bundle, Func<string, bool> isExtensionMetricId)
    {
        // Metrics without an id, and those an extension itself produced, are not sent down, so a
        // script never receives its own or another extension's output as input.
        var metrics = bundle.Metrics
            .Where(metric => metric.MetricId is not null && !isExtensionMetricId(metric.MetricId))
            .Select(metric => new ExtensionBundleMetric(
                metric.MetricId!,
                metric.Category,
                metric.Names ?? new Dictionary<string, string>(),
                metric.Unit,
                IsScalar(metric.DataType),
                metric.Quantity))
            .ToList();

        // Every heightmap in this bundle, as the studio's naming convention describes it. An HDR
        // heightmap is left out.
        var dataSources = HeightmapMetricConvention.DescribeBundle(bundle)
            .Where(descriptor => !descriptor.UseHdr)
            .Select(descriptor => new ExtensionDataSource(
                descriptor.MetricId,
                descriptor.TabLabel,
                ExtractUnit(descriptor.ValueAxisLabel),
                "heightmap"))
            .ToList();

        // Every spectrum metric is offered; SPECTRUM only alongside its wavelength vector.
        var metricIds = bundle.Metrics.Select(metric => metric.MetricId).ToHashSet();
        // SPECTRUM is offered only when SPECTRUM_WAVELENGTHS is in the bundle; other spectrum
        // metrics are offered unconditionally.
        dataSources.AddRange(bundle.Metrics
            .Where(metric => metric.MetricId is not null && SpectrumData.IsSpectrumMetric(metric.MetricId) && (metric.MetricId != "SPECTRUM" || metricIds.Contains("SPECTRUM_WAVELENGTHS")))
            .Select(metric => new ExtensionDataSource(metric.MetricId!, MetricDisplayNames.DisplayName(metric), "%", "spectrum")));

        return new ExtensionBundle(metrics, dataSources);
    }

    /// <summary>The definition to store for one metric an extension produces.</summary>
    public static Metric ToMetric(ExtensionMetric metric, ExtensionInfo info) => new(
        metric.MetricId,
        info.Category,
        new Dictionary<string, string>(metric.Names),
        metric.DataType switch
        {
            ExtensionDataType.Spectrum => DataTypes.DecimalArray,
            ExtensionDataType.Text => DataTypes.String,
            _ => DataTypes.Decimal
        },
        null,
        metric.Unit,
        metric.DecimalPlaces,
        null,
        null,
        null,
        null,
        metric.StandardCompliance?.ToArray(),
        metric.CalculationMethod,
        null,
        DisplayMode.Visible);

    /// <summary>
    /// The values an extension computed that belong to the group: its declared outputs and the "@replaces" directive.
    /// </summary>
    public static Dictionary<string, object?> FilterValues(IReadOnlyDictionary<string, object?> values, ExtensionGroup group)
    {
        var outputs = group.Outputs.Select(output => output.MetricId).Append(ExtensionResultKeys.Replaces).ToHashSet(StringComparer.Ordinal);
        return values.Where(pair => outputs.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
    }

    /// <summary>The metric identifiers an extension's output states it replaces, when it says.</summary>
    public static IReadOnlyList<string> Replaced(IReadOnlyDictionary<string, object?> values)
        => values.TryGetValue("@replaces", out var replaces) && replaces is string list
            ? list.Split(',', StringSplitOptions.RemoveEmptyEntries)
            : [];

    /// <summary>The stored data an extension's output names for a measurement.</summary>
    /// <remarks>
    /// A not-a-number value is left out rather than written.
    /// </remarks>
    public static IEnumerable<CompactData> ToData(IReadOnlyDictionary<string, object?> values)
    {
        foreach (var (metricId, value) in values)
        {
            // Null, NaN and the "@replaces" directive are skipped, so only real values are stored;
            // "@replaces" is read separately by Replaced.
            if (value is null || value is double number && double.IsNaN(number) || metricId == "@replaces")
                continue;

            yield return new CompactData(metricId, value);
        }
    }

    /// <summary>The unit in an axis label's last brackets, or null when it names none.</summary>
    /// <remarks>
    /// What a label names is read from its last bracketed unit rather than its first.
    /// </remarks>
    public static string? ExtractUnit(string? axisLabel)
    {
        if (string.IsNullOrEmpty(axisLabel))
            return null;

        // Both brackets are taken from the end, so "Height [mm] [µm]" yields "µm".
        var start = axisLabel.LastIndexOf('[');
        var end = axisLabel.LastIndexOf(']');

        // Needs at least one character between brackets: "[]" or "]x[" gives null.
        return start >= 0 && end > start + 1 ? axisLabel[(start + 1)..end] : null;
    }

    static bool IsScalar(DataTypes dataType) => dataType is DataTypes.Decimal or DataTypes.Integer;
}
