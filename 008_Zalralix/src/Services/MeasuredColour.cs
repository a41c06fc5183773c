using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.SolneLia.Business.Colour;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace Zalralix.Services;

/// <summary>
/// Identifies the L*a*b* value columns a measured instrument reading carries
/// itself, and re-points reference tolerances at the condition-qualified
/// columns that stand in for them.
/// </summary>
public static partial class MeasuredColour
{
    /// <summary>
    /// The L*a*b* column sets among <paramref name="metricIds"/> that stand in
    /// <paramref name="conditions"/>, followed by the unqualified fallback set.
    /// </summary>
    public static IReadOnlyList<LabColumns> Columns(
        IReadOnlyCollection<string> metricIds, ColourConditions conditions)
    {
        // A set passed in keeps its own comparer for every lookup below. Any other collection is
        // copied into an ordinal set, so names match case-sensitively.
        var ids = metricIds as IReadOnlySet<string>
            ?? metricIds.ToHashSet(System.StringComparer.Ordinal);
        List<LabColumns> sets = [];

        void Describe(string l, string a, string b, IReadOnlyList<string> others, bool rowStatesConditions)
        {
            if (ids.Contains(l) && ids.Contains(a) && ids.Contains(b))
                sets.Add(new LabColumns(l, a, b, others.Where(ids.Contains).ToList(), rowStatesConditions));
        }

        // Qualified columns only, and only those of the requested condition.
        foreach (var l in ids.Order(System.StringComparer.Ordinal))
        {
            var match = QualifiedLightness().Match(l);
            // The condition must name the requested conditions. Other qualified lightness columns
            // fall through to the instrument-spelling check and are skipped there because they do
            // not start with `L*`.
            if (match is not null && match.Success && SameConditions(match.Groups["condition"].Value, conditions))
            {
                var condition = match.Groups["condition"].Value;
                // The condition text is reused exactly as written, so the a and b columns must
                // carry the same spelling as the lightness column.
                Describe(l, $"LAB_A@{condition}", $"LAB_B@{condition}",
                    [$"LAB_C@{condition}", $"LAB_H@{condition}"], false);
                continue;
            }

            // The instrument's own spelling: `L* (10 Deg)` with `a* (10 Deg)`,
            // `b* (10 Deg)` and the cylindrical columns sharing its suffix.
            if (l.StartsWith("L*", System.StringComparison.Ordinal) && l.Length > 2 && (l[2] is ' ' or '('))
            {
                // The reading names its own conditions; a set in any other
                // conditions would bind a reference in the wrong conditions.
                if (!SameConditions(ColourBasis.OfMetric(l)?.Conditions, conditions))
                    continue;

                // The suffix keeps its leading space or parenthesis. For example, `L* (10 Deg)`
                // gives ` (10 Deg)`, which builds `a* (10 Deg)`, `b* (10 Deg)`, `C* (10 Deg)`, `h
                // (10 Deg)` and `h° (10 Deg)`.
                var suffix = l[2..];
                Describe(l, $"a*{suffix}", $"b*{suffix}", [$"C*{suffix}", $"h{suffix}", $"h°{suffix}"], false);
            }
        }

        // The unqualified fallback, whose row states its own conditions.
        Describe("LAB_L", "LAB_A", "LAB_B", ["LAB_C", "LAB_H"], true);

        // Qualified sets come first in ordinal order and the unqualified set comes last. Find and
        // ImportComputed take the first match, so condition-specific columns win over the
        // fallback.
        return sets;
    }

    /// <summary>
    /// The first measured L*a*b* value among the column sets that lies within
    /// the plausible CIE bounds, or null when none does.
    /// </summary>
    public static (CieLab Value, LabColumns Set)? Find(
        System.Func<string, object?> value,
        IReadOnlyList<LabColumns> sets,
        ColourConditions conditions,
        bool hasSpectrum)
    {
        // The cast to a nullable tuple lets FirstOrDefault return null when nothing is plausible,
        // instead of a default tuple.
        return Candidates(value, sets, conditions, hasSpectrum)
            .Where(candidate => IsPlausible(candidate.Value))
            .Cast<(CieLab Value, LabColumns Set)?>()
            .FirstOrDefault();
    }

    /// <summary>
    /// The column sets whose measured value fell outside the plausible CIE
    /// bounds, so the caller can say why they were not used.
    /// </summary>
    public static IEnumerable<LabColumns> Implausible(
        System.Func<string, object?> value,
        IReadOnlyList<LabColumns> sets,
        ColourConditions conditions,
        bool hasSpectrum)
    {
        return Candidates(value, sets, conditions, hasSpectrum)
            .Where(candidate => !IsPlausible(candidate.Value))
            .Select(candidate => candidate.Set);
    }

    /// <summary>
    /// All bounds are inclusive. L may go as low as -1, and a and b may each range from -500 to
    /// 500.
    /// </summary>
    public static bool IsPlausible(CieLab lab) =>
        lab.L is >= -1 and <= 200
        && lab.A is >= -500 and <= 500
        && lab.B is >= -500 and <= 500;

    /// <summary>
    /// Every column set whose three values are numbers. A set whose row states
    /// its own conditions counts only when the row's colour basis has a
    /// matching source and stands in <paramref name="conditions"/>.
    /// </summary>
    private static IEnumerable<(CieLab Value, LabColumns Set)> Candidates(
        System.Func<string, object?> value,
        IReadOnlyList<LabColumns> sets,
        ColourConditions conditions,
        bool hasSpectrum)
    {
        foreach (var set in sets)
        {
            // Only the fallback set depends on what the row says. Qualified and instrument sets
            // were already filtered by condition in Columns.
            if (set.RowStatesConditions)
            {
                // The basis is read again for each fallback set, from the same row accessor.
                var basis = ColourBasis.Of(value, hasSpectrum);
                if (basis == null
                    || basis.Source is not (ColourBasisSource.ComputedFromSpectrum or ColourBasisSource.ReportedByInstrument)
                    || !SameConditions(basis.Conditions, conditions))
                    continue;
            }

            // Each component is read only when the previous one parsed, so one missing or
            // non-finite value drops the whole set.
            var l = Number(value(set.L));
            if (l == null) continue;
            var a = Number(value(set.A));
            if (a == null) continue;
            var b = Number(value(set.B));
            if (b == null) continue;

            yield return (new CieLab(l.Value, a.Value, b.Value), set);
        }
    }

    /// <summary>
    /// The set whose row states its own conditions, when the row's colour was
    /// computed from its spectrum in <paramref name="conditions"/>; otherwise null.
    /// </summary>
    public static LabColumns? ImportComputed(
        System.Func<string, object?> value,
        IReadOnlyList<LabColumns> sets,
        ColourConditions conditions,
        bool hasSpectrum)
    {
        // Without a spectrum, nothing can have been computed from one, so the answer is null
        // before the row is read.
        if (!hasSpectrum) return null;
        var basis = ColourBasis.Of(value, hasSpectrum);
        if (basis is not
            {
                Source: ColourBasisSource.ComputedFromSpectrum
            } || !SameConditions(basis.Conditions, conditions))
        {
            return null;
        }

        // Only the fallback set is returned here. A qualified or instrument set never is.
        return sets.FirstOrDefault(set => set.RowStatesConditions);
    }

    /// <summary>
    /// The metric that stands for <paramref name="metricId"/>'s L*a*b* value in the
    /// requested conditions, or null when the pane computed none.
    /// </summary>
    public static string? StandIn(string metricId, string? labConditions, IReadOnlyList<ColourConditions> active)
    {
        ColourConditions? Resolve(string? label) => active.FirstOrDefault(conditions => SameConditions(label, conditions));

        // The index lines up with Components, so `LAB_C` maps to `Col_{key}_C`.
        var component = System.Array.IndexOf(new[] { "LAB_L", "LAB_A", "LAB_B", "LAB_C", "LAB_H" }, metricId);
        if (component >= 0)
        {
            var conditions = Resolve(labConditions);
            return conditions is null ? null : MetricIdPrefix + conditions.Key + "_" + Components[component];
        }

        if (metricId.StartsWith("Dif_LAB_", System.StringComparison.Ordinal))
        {
            var conditions = Resolve(labConditions);
            return conditions is null
                ? null
                : "Dif_" + conditions.Key + "_" + metricId[("Dif_".Length + 4)..];
        }

        // A qualified reading, `LAB_L@{condition}`, stands in as that
        // condition's `Col_` column of the same component.
        var qualified = QualifiedComponent().Match(metricId);
        if (qualified is not null && qualified.Success)
        {
            var conditions = Resolve(qualified.Groups["condition"].Value);
            return conditions is null
                ? null
                : MetricIdPrefix + conditions.Key + "_" + qualified.Groups["component"].Value;
        }

        // And the instrument's own column, `L* (10 Deg)`, stands in as the
        // `Col_` column of the conditions it names.
        if (InstrumentComponent().Match(metricId) is { Success: true } instrument)
        {
            var conditions = Resolve(ColourBasis.OfMetric(metricId)?.Conditions);
            if (conditions is not null)
            {
                // Both `h°` and `h` fall through to H.
                var letter = instrument.Groups["symbol"].Value switch
                {
                    "L*" => "L",
                    "a*" => "A",
                    "b*" => "B",
                    "C*" => "C",
                    _ => "H",
                };
                return MetricIdPrefix + conditions.Key + "_" + letter;
            }
        }

        return null;
    }

    /// <summary>
    /// The reference with each tolerance moved to the condition-qualified column
    /// that stands in for it.
    /// </summary>
    public static ReferenceTolerance WithStandIns(
        ReferenceTolerance reference, string? labConditions, IReadOnlyList<ColourConditions> active)
    {
        // With no active conditions, the same instance comes back rather than a copy.
        if (active.Count == 0) return reference;

        var values = new Dictionary<string, ToleranceValue>(reference.Values.Count);
        foreach (var (chosen, value) in reference.Values)
        {
            var measured = StandIn(chosen, labConditions, active);
            if (measured is null)
            {
                values[chosen] = value;
            }
            else if (!reference.Values.ContainsKey(measured) && !values.TryAdd(measured, value))
            {
                // Where another column already took the measured spelling,
                // this one keeps its own.
                values[chosen] = value;
            }
        }

        return new()
        {
            Identifier = reference.Identifier,
            MeasurementId = reference.MeasurementId,
            Name = reference.Name,
            IsManual = reference.IsManual,
            VisibleInGlobalReferenceManager = reference.VisibleInGlobalReferenceManager,
            Values = values,
        };
    }

    /// <summary>
    /// Every reference re-pointed at the condition-qualified columns, in the
    /// conditions of its own measurement or, failing that, the first computed ones.
    /// </summary>
    public static async Task<List<ReferenceTolerance>> WithStandIns(
        IReadOnlyList<ReferenceTolerance> references,
        MeasurementBundle bundle,
        IMeasurementService measurementService,
        Analysis.IExtensionRegistry registry)
    {
        var active = await Analysis.ColourConditionsSettings.Computed(registry, bundle);
        // Without active conditions or a bundle identifier, the list is copied unchanged and no
        // measurement is fetched.
        if (active.Count == 0 || bundle.Identifier is null) return references.ToList();

        List<ReferenceTolerance> result = new(references.Count);
        foreach (var reference in references)
        {
            // Each reference with a measurement costs one awaited fetch, made in order.
            var compact = reference.MeasurementId is null
                ? null
                : await measurementService.GetCompactMeasurement(bundle.Identifier, reference.MeasurementId);
            result.Add(WithStandIns(
                reference,
                ColourBasis.Of(compact)?.Conditions ?? active[0].Label,
                active));
        }

        return result;
    }

    /// <summary>Parses a value column whatever CLR number type carries it.</summary>
    private static double? Number(object? value) => value switch
    {
        double d => double.IsFinite(d) ? d : null,
        float f => double.IsFinite(f) ? f : null,
        decimal m => (double)m,
        int i => i,
        long l => l,
        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
        _ => null,
    };

    /// <summary>The prefix of a condition-qualified colour metric id.</summary>
    public const string MetricIdPrefix = "Col_";

    /// <summary>The metric id suffix that reports which value set a <c>Col_</c> value was taken from.</summary>
    public const string SourceKey = "Src";

    /// <summary>Reported where the instrument's reading itself stands in.</summary>
    public const string Measured = "measured";

    /// <summary>Reported where the value was computed.</summary>
    public const string Computed = "computed";

    /// <summary>
    /// The source column for a condition-qualified colour metric: <c>Col_{condition}_Src</c>
    /// for <c>Col_{condition}_{component}</c>. Null for anything else.
    /// </summary>
    public static string? SourceMetricId(string metricId)
    {
        // For example, `Col_K_L` gives `Col_K_Src`. The split happens at the last underscore, so
        // keys that contain underscores still work.
        if (metricId is null || !metricId.StartsWith(MetricIdPrefix, System.StringComparison.Ordinal)) return null;
        var separator = metricId.LastIndexOf('_');
        // A trailing part that is not a component, including `Src` itself, yields null.
        if (!Components.Contains(metricId[(separator + 1)..])) return null;
        return metricId[..(separator + 1)] + SourceKey;
    }

    /// <summary>True for a <c>Col_</c> metric that names a value's source rather than a value.</summary>
    public static bool IsSourceMetric(string metricId) =>
        metricId is not null
        && metricId.StartsWith(MetricIdPrefix, System.StringComparison.Ordinal)
        && metricId.EndsWith("_" + SourceKey, System.StringComparison.Ordinal);

    /// <summary>
    /// A label that fails to parse, including null, never matches. Keys are compared without regard
    /// to case.
    /// </summary>
    public static bool SameConditions(string? label, ColourConditions conditions) =>
        ColourConditions.TryParse(label, out var parsed) && string.Equals(parsed.Key, conditions.Key, System.StringComparison.OrdinalIgnoreCase);

    private static readonly string[] Components = ["L", "A", "B", "C", "H"];

    // A qualified lightness column: `LAB_L@{condition}`.
    [GeneratedRegex(@"^LAB_L@(?<condition>.+)$")]
    private static partial Regex QualifiedLightness();

    // Any qualified component: `LAB_{component}@{condition}`.
    [GeneratedRegex(@"^LAB_(?<component>[LABCH])@(?<condition>.+)$")]
    private static partial Regex QualifiedComponent();

    // The instrument's own component names: L* (10 Deg), a* (2 Deg), b*, C* and h°.
    [GeneratedRegex(@"^(?<symbol>L\*|a\*|b\*|C\*|h°|h)(?<suffix>[ (].+)$")]
    private static partial Regex InstrumentComponent();
}
