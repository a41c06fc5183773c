/*
 * Describes the metrics an extension produces, grouped by source key with the input metric ids
 * each group needs.
 */
namespace Zalralix.Analysis;

public sealed record ExtensionMetric(
    string MetricId,
    IReadOnlyDictionary<string, string> Names,
    ExtensionDataType DataType = ExtensionDataType.Decimal,
    string? Unit = null,
    int? DecimalPlaces = null,
    IReadOnlyList<string>? StandardCompliance = null,
    string? CalculationMethod = null);

public sealed record ExtensionGroup(
    string SourceKey,
    IReadOnlyList<string> InputMetricIds,
    IReadOnlyList<ExtensionMetric> Outputs,
    bool AnyInput = false)
{
    /// <summary>
    /// An empty input list never matches; with inputs [a, b] and only a present, this passes when
    /// AnyInput is true and fails otherwise.
    /// </summary>
    public bool HasInputs(Func<string, bool> has)
        => InputMetricIds.Count > 0
            && (AnyInput ? InputMetricIds.Any(has) : InputMetricIds.All(has));
}
