namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

using Jalsavo.DataVault.Entities.Business.Topography;
using Schema;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Surface-texture parameters (ISO 25178) derived from measured surface
/// data, stored as virtual per-measurement metrics.
/// </summary>
/// <remarks>
/// <para>
/// IDs: Topo_{source metric id}_{lowercase parameter key}. Fixed 3
/// decimals; units are not language dependent (the height unit for
/// height parameters, '%' as is, none for dimensionless ones).
/// </para>
/// </remarks>
public static class TopographyMetrics
{
    /// <summary>
    /// The metric parameter's unit, depending on the length unit.
    /// </summary>
    public enum ParameterUnit { Height, Dimensionless, Percent }


    /// <summary>
    /// One ISO 25178 area parameter: storage value key (the result's
    /// Values dictionary key, lowercase), metric ID segment and column
    /// symbol (as in the standard, not translated).
    /// </summary>
    public sealed record Parameter(string Key, string Symbol, ParameterUnit Unit);


    /// <summary>
    /// The supported parameters, in the domain's fixed order; this order
    /// is column order.
    /// </summary>
    public static readonly IReadOnlyList<Parameter> Parameters =
    [
        new("sa", "Sa", ParameterUnit.Height),
        new("sq", "Sq", ParameterUnit.Height),
        new("ssk", "Ssk", ParameterUnit.Dimensionless),
        new("sku", "Sku", ParameterUnit.Dimensionless),
        new("sp", "Sp", ParameterUnit.Height),
        new("sv", "Sv", ParameterUnit.Height),
        new("sz", "Sz", ParameterUnit.Height),
        new("sdq", "Sdq", ParameterUnit.Dimensionless),
        new("sdr", "Sdr", ParameterUnit.Percent)
    ];


    /// <summary>
    /// Metric category of the virtual column metrics.
    /// </summary>
    public const string Category = "topography";


    /// <summary>
    /// Prefix of all topography virtual metric IDs (for detection).
    /// </summary>
    public const string MetricIdPrefix = "Topo_";


    /// <summary>
    /// The virtual metric ID of a parameter: Topo_{source metric
    /// id}_{key}.
    /// </summary>
    public static string MetricId(string sourceMetricId, string parameterKey)
    {
        // For example, ("Step", "sa") gives "Topo_Step_sa". Splitting the id back is ambiguous
        // when the source id itself contains '_'.
        return MetricIdPrefix + sourceMetricId + "_" + parameterKey;
    }


    /// <summary>
    /// Whether the metric ID belongs to a topography virtual metric.
    /// </summary>
    public static bool IsTopographyMetricId(string? metricId)
    {
        // A null id gives false. The test is ordinal and case-sensitive.
        return metricId?.StartsWith(MetricIdPrefix, StringComparison.Ordinal) ?? false;
    }


    /// <summary>
    /// The per-measurement metric definitions of one surface-texture
    /// source metric.
    /// </summary>
    /// <param name="sourceMetricId">
    /// The source metric's id (the only reference from the values' IDs
    /// back to it).
    /// </param>
    /// <param name="sourceLabel">
    /// The source metric's name: the parameter name is built from it
    /// (Sa (Step height)) so columns are unique yet readable.
    /// </param>
    /// <param name="heightUnit">
    /// The height parameters' unit.
    /// </param>
    public static IEnumerable<Metric> ToMetrics(string sourceMetricId, string sourceLabel,
                                                string heightUnit)
    {
        // The order of Parameters sets the column order.
        foreach (var parameter in Parameters)
        {
            // Only an en-US name is set, and it is built from the symbol and the source label. The
            // dimensionless parameters get a null unit.
            yield return new Metric(
                MetricId: MetricId(sourceMetricId, parameter.Key),
                Category: Category,
                Names: new Dictionary<string, string>
                {
                    ["en-US"] = $"{parameter.Symbol} ({sourceLabel})"
                },
                DataType: DataTypes.Decimal,
                Unit: parameter.Unit switch
                {
                    TopographyMetrics.ParameterUnit.Height => heightUnit,
                    TopographyMetrics.ParameterUnit.Percent => "%",
                    _ => null
                },
                DecimalPlaces: 3);
        }
    }


    /// <summary>
    /// The measurement values of a calculation; undefined parameters
    /// (NaN) are omitted.
    /// </summary>
    public static IEnumerable<CompactData> ToData(TopographyResult result)
    {
        // Keys are used as they come from the result. They match the Parameters entries only when
        // they are the same lowercase keys.
        foreach (var (key, value) in result.Values)
        {
            // Only NaN is skipped; positive or negative infinity still produces a value.
            if (double.IsNaN(value))
                continue;

            yield return new CompactData(
                MetricId: MetricId(result.SourceMetricId, key),
                Value: value);
        }
    }


    /// <summary>
    /// The bundle without its topography virtual metrics; the bundle
    /// itself when it has none.
    /// </summary>
    public static MeasurementBundle StripVirtualMetrics(MeasurementBundle bundle)
    {
        // Detection goes by category, not by the Topo_ prefix. When nothing matches, the same
        // instance is returned rather than a copy.
        if (!bundle.Metrics.Any(metric => metric.Category == Category))
            return bundle;

        // The copy gets a new metrics list, while every other member is shared with the original.
        return bundle with
        {
            Metrics = bundle.Metrics
                            .Where(metric => metric.Category != Category)
                            .ToList()
        };
    }

}
