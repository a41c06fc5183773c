using System.Reflection;
using System.Text.Json;

namespace Zalralix.Services.Quantities;

/// <summary>The platform's quantity catalogue — the built-ins, and the way to resolve a metric to its meaning.</summary>
/// <remarks>
/// Built-ins are a packaged file (<c>Zalralix.Quantities.json</c>, an embedded resource rather than a file beside the
/// executable). Every lookup below resolves against <see cref="All"/> rather than reading the file directly.
/// </remarks>
public static class QuantityCatalogue
{
    /// <summary>The prefix that marks a column as a quantity rather than a recorded channel.</summary>
    public const string MetricIdPrefix = "Q_";

    /// <summary>The suffix of the companion column that keeps what was written alongside a quantity's single value.</summary>
    public const string SourceSuffix = "_Src";

    /// <summary>Every quantity the catalogue knows.</summary>
    public static IReadOnlyList<Quantity> All => BuiltIn.Value;

    /// <summary>The quantity with this id, or <c>null</c> if this installation does not define it.</summary>
    public static Quantity? Find(string id) => id == null ? null : All.FirstOrDefault(quantity => quantity.Id == id);

    /// <summary>The quantity a metric column answers to, by the column's id.</summary>
    /// <remarks>
    /// Both the quantity's own column and its <c>_Src</c> companion resolve to the quantity, so no caller needs to know
    /// which of the two it was handed, just whether there is a quantity at all.
    /// </remarks>
    public static Quantity? OfColumn(string? metricId) =>
        metricId == null || !metricId.StartsWith(MetricIdPrefix, StringComparison.Ordinal)
            ? null
            : All.FirstOrDefault(quantity => quantity.MetricId == metricId || quantity.SourceMetricId == metricId);

    /// <summary>Whether a column is the <c>_Src</c> companion a quantity writes beside its single value, rather than a measurement of its own.</summary>
    public static bool IsSourceColumn(string? metricId) =>
        metricId != null && metricId.StartsWith(MetricIdPrefix, StringComparison.Ordinal) && metricId.EndsWith(SourceSuffix, StringComparison.Ordinal);

    /// <summary>A unit string in the form every quantity is declared in — micro-symbol <c>µ</c>, not the Greek <c>μ</c>.</summary>
    public static string NormaliseUnit(string? unit) => (unit ?? "").Trim().Replace('μ', 'µ');

    /// <summary>The members of a quantity worth offering in a picker, as field names.</summary>
    /// <remarks>
    /// A curated member counts when it is present and the quantity accepts its unit.
    ///
    /// <para>
    /// A recorded channel also counts when it is stamped with the quantity's id and its unit is accepted, even though it
    /// is not one of the curated members.
    /// </para>
    /// </remarks>
    public static IReadOnlyList<string> MembersIn(Quantity quantity, IEnumerable<(string MetricId, string Unit, string Quantity)> metrics)
    {
        // A curated member is the column regardless of which quantity the porter stamped on it.
        var present = metrics.ToList();
        // Each member is matched by id against the present metrics; a member that is absent comes
        // back as the default tuple, whose null MetricId the filter drops.
        var curated = quantity.Members
            .Select(member => present.FirstOrDefault(metric => metric.MetricId == member))
            .Where(metric => metric.MetricId != null && quantity.Accepts(metric.Unit));

        // Members are left out here so that a member stamped with its own quantity is listed once,
        // in curated order, and not again in this pass.
        var recorded = present.Where(metric => metric.Quantity == quantity.Id && !quantity.Members.Contains(metric.MetricId) && quantity.Accepts(metric.Unit));

        // Curated members come first in the quantity's declared order, then stamped channels in
        // the order they arrived; Distinct removes a metric id that appears twice in the input.
        return curated.Select(metric => metric.MetricId)
            .Concat(recorded.Select(metric => metric.MetricId))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The quantity a tolerance column appears to measure, wherever the column came from.
    /// </summary>
    /// <remarks>
    /// The quantity that curates the column as a member wins; otherwise the quantity the column was mapped to is looked up
    /// through <see cref="Find"/>.
    /// </remarks>
    public static Quantity? Of(string metricId, string? mappedQuantity) =>
        All.FirstOrDefault(quantity => quantity.Members.Contains(metricId)) ?? Find(mappedQuantity!);

    // ------------------------------------------------------------------ loading

    /// <summary>Resolved once, on first use.</summary>
    private static readonly Lazy<IReadOnlyList<Quantity>> BuiltIn = new(Load);

    /// <summary>
    /// A missing resource or a JSON null body gives an empty catalogue rather than an exception, so
    /// every lookup then finds nothing.
    /// </summary>
    private static IReadOnlyList<Quantity> Load()
    {
        // The resource name must match the embedded name exactly, since the lookup is by manifest
        // name and not by file path.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zalralix.Quantities.json");
        return stream is null
            ? []
            : JsonSerializer.Deserialize<List<Quantity>>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
    }
}
