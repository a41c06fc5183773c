using System.Text.Json;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Schema;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Holds the alternative schema definitions the server serves and picks, by metric
/// identifiers, the one that fits a measurement. Every family after the first whose
/// shared metrics agree exactly with the first family's definitions is treated as an
/// extension of it.
/// </summary>
public sealed class SchemaFamilies
{
    private readonly IReadOnlyList<(Schema.Schema Schema, HashSet<string> Ids)> _families;

    private readonly HashSet<Schema.Schema> _extensionsOfTheDefault = new();

    public SchemaFamilies(IReadOnlyList<Schema.Schema> schemas)
    {
        if (schemas.Count == 0)
        {
            throw new ArgumentException("At least one schema is required.", nameof(schemas));
        }

        _families = schemas
            .Select(schema => (schema, ids: schema.Metrics.Select(metric => metric.MetricId).ToHashSet(StringComparer.Ordinal)))
            .ToList();

        // Each later family is compared with the default only on the metric ids both define; ids
        // the default lacks never block agreement.
        var defaultMetrics = Definitions(_families[0].Schema);
        foreach (var (schema, _) in _families.Skip(1))
        {
            // One metric whose serialized definition differs from the default's keeps the whole
            // family out of the extension set.
            var agrees = Definitions(schema).All(pair =>
                !defaultMetrics.TryGetValue(pair.Key, out var value) || value == pair.Value);
            if (agrees)
            {
                _extensionsOfTheDefault.Add(schema);
            }
        }
    }

    /// <summary>
    /// Metric definitions compare as complete serialized values, not merely by id.
    /// Two families may share an ID while disagreeing about a metric's range or formatting;
    /// only an exact agreement is treated as the same shared control.
    /// </summary>
    private static Dictionary<string, string> Definitions(Schema.Schema schema) =>
        schema.Metrics
            .Where(metric => !string.IsNullOrEmpty(metric.MetricId))
            .GroupBy(metric => metric.MetricId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key,
                group => JsonSerializer.Serialize(group.First()),
                StringComparer.Ordinal);

    public static SchemaFamilies Single(Schema.Schema schema) =>
        new([schema]);

    /// <summary>
    /// The first schema given. It still answers for a measurement with no
    /// identifiers; everything else goes through <see cref="For(IEnumerable{string})"/>.
    /// </summary>
    public Schema.Schema Default => _families[0].Schema;

    /// <summary>Every definition the server holds, in the order given.</summary>
    public IEnumerable<Schema.Schema> All => _families.Select(family => family.Schema);

    /// <summary>The family with the most identified metrics; the default keeps a tie.</summary>
    public Schema.Schema For(IEnumerable<string> metricIds)
    {
        // With one family there is nothing to choose, so the id list is not even enumerated.
        if (_families.Count == 1)
        {
            return Default;
        }

        // The ids are materialized once because they are counted against every family.
        var ids = metricIds as IReadOnlyCollection<string> ?? metricIds.ToList();
        var best = _families[0];
        // Starting below zero lets the first family win even when nothing matches, and the strict
        // greater-than keeps the earlier family on a tie; for ids {a, b}, families matching 2, 2,
        // 1 give the first.
        var bestCount = -1;

        foreach (var family in _families)
        {
            var matched = ids.Count(family.Ids.Contains);
            if (matched > bestCount)
            {
                best = family;
                bestCount = matched;
            }
        }

        return best.Schema;
    }

    /// <summary>
    /// The family that contains every identifier, or <c>null</c> when no family does
    /// or when the best fit is tied. A tie is only accepted when the best fit is the
    /// default family and every other family tied with it is an extension of the default.
    /// </summary>
    public Schema.Schema? Unambiguous(IReadOnlyCollection<string> dataIds)
    {
        // No identifiers cannot single out a family, so the result is null rather than the
        // default.
        if (dataIds.Count == 0)
        {
            return null;
        }

        // OrderByDescending is a stable sort, so tied families keep their given order and the
        // default stays first among its ties.
        var candidates = _families
            .Select(family => (family.Schema, Matches: dataIds.Count(family.Ids.Contains)))
            .OrderByDescending(candidate => candidate.Matches)
            .ToList();
        var best = candidates[0];
        // A best fit that misses any identifier means no family contains them all.
        if (best.Matches != dataIds.Count)
        {
            return null;
        }
        // Tied runners-up are accepted only when the winner is the default and each of them is an
        // extension; with no ties this check passes.
        if (!candidates.Skip(1).TakeWhile(candidate => candidate.Matches == best.Matches).All(other =>
                best.Schema == Default && _extensionsOfTheDefault.Contains(other.Schema)))
        {
            return null;
        }

        return best.Schema;
    }

    /// <summary>Convenience overload resolving the schema of a measurement's data refs.</summary>
    public Schema.Schema For(MeasurementComponent measurement)
    {
        if (_families.Count == 1)
        {
            return Default;
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        CollectIds(measurement.Components, ids);
        return For(ids);
    }

    private static void CollectIds(IEnumerable<MeasurementComponent>? components, HashSet<string> ids)
    {
        if (components == null)
        {
            return;
        }

        foreach (var component in components)
        {
            // Groups are flattened recursively, so only leaf source identifiers count towards the
            // match; duplicates collapse in the set.
            if (component.Type == MeasurementTypes.Group)
            {
                CollectIds(component.Components, ids);
            }
            else if (component.SourceIdentifier != null)
            {
                ids.Add(component.SourceIdentifier);
            }
        }
    }
}
