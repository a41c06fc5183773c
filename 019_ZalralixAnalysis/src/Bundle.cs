/*
 * Immutable records describing an extension bundle: metrics with a name dictionary, category, unit
 * and numeric flag, plus labelled data sources. Nothing here checks that a source's MetricId
 * matches any metric in the bundle.
 */
namespace Zalralix.Analysis;

public sealed record ExtensionBundleMetric(
    string MetricId,
    string Category,
    IReadOnlyDictionary<string, string> Names,
    string Unit,
    bool IsNumeric,
    string? Quantity = null);

public sealed record ExtensionDataSource(string MetricId, string Label, string Unit, string Kind);

public sealed record ExtensionBundle(IReadOnlyList<ExtensionBundleMetric> Metrics, IReadOnlyList<ExtensionDataSource> Sources);
