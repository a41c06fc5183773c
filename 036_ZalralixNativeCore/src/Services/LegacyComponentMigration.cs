using Newtonsoft.Json.Linq;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Older vaults store a bloom capture as one compound component, and sparkle
/// density under a legacy source id. This rewrites both to the current source ids.
/// </summary>
public static class LegacyComponentMigration {

    private const string LegacySparkleDensity = "DblL0004";
    private const string SparkleDensity = "IntL0001";
    private const string LegacyBloom = "Bd0001";

    /// <summary>
    /// Brings one measurement result's components up to the current vocabulary.
    /// False when there is nothing to change, so the caller can skip the write.
    ///
    /// Nested measurements are migrated recursively.
    /// </summary>
    public static bool Apply(MeasurementComponent measurement) {
        // A component without a list has nothing to migrate and reports no change.
        if (measurement.Components == null) {
            return false;
        }

        var changed = false;
        // Built alongside the original and swapped in only on change, so an untouched measurement
        // keeps its original list instance.
        var migrated = new List<MeasurementComponent>(measurement.Components.Count);

        foreach (var component in measurement.Components) {
            if (component.Type == MeasurementTypes.Measurement) {
                // A nested measurement migrates in its own pass.
                changed |= Apply(component);
                migrated.Add(component);
                continue;
            }

            // A bloom compound with no readable members is kept as it is rather than removed.
            if (component.SourceIdentifier == LegacyBloom && ExpandBloom(component).ToList() is { Count: > 0 } metrics) {
                migrated.AddRange(metrics);
                changed = true;
                continue;
            }

            if (component.SourceIdentifier == LegacySparkleDensity) {
                // The rename happens even when the value cannot be converted to integers, which
                // leaves the original value under the new id.
                component.SourceIdentifier = SparkleDensity;

                if (component.Data is SingleMeasurementData single) {
                    single.Value = ToIntegers(single.Value);
                }

                changed = true;
            }

            migrated.Add(component);
        }

        if (changed) {
            measurement.Components = migrated;
        }

        return changed;
    }

    /// <summary>
    /// The old compound carried every bloom metric in one value.
    /// Read it member by member, under either casing the stored documents contain.
    /// </summary>
    private static IEnumerable<MeasurementComponent> ExpandBloom(MeasurementComponent component) {
        if (component.Data is not SingleMeasurementData single || single.Value is null) {
            yield break;
        }

        foreach (var (pascal, snake, sourceId, name) in BloomFields) {
            if (ReadMember(single.Value, pascal, snake) is not { } value) {
                continue;
            }

            yield return new MeasurementComponent {
                Type = MeasurementTypes.Text,
                SourceIdentifier = sourceId,
                Name = name,
                Data = new SingleMeasurementData { Value = value }
            };
        }
    }

    private static object? ReadMember(object? source, string propertyName, string jsonName) {
        if (source is JObject document) {
            // The snake_case key is checked first, then PascalCase. Only scalar tokens count; an
            // object or array member reads as absent.
            return (document[jsonName] ?? document[propertyName]) is JValue documented ? documented.Value : null;
        }

        if (source is IDictionary<string, object?> dictionary) {
            return dictionary.TryGetValue(jsonName, out var keyed) ? keyed : dictionary.TryGetValue(propertyName, out var pascalKeyed) ? pascalKeyed : null;
        }

        // Any other value is read by reflection through its CLR property name. A null source is
        // already handled by the caller.
        return source.GetType().GetProperty(propertyName)?.GetValue(source);
    }

    /// <summary>
    /// The value as a list of integers. Unchanged when it is not a list or when an
    /// entry is not a count.
    /// </summary>
    private static object? ToIntegers(object? value) {
        // A string is enumerable too, but it is returned untouched rather than split into
        // characters.
        if (value is not System.Collections.IEnumerable items || value is string) {
            return value;
        }

        var integers = new List<int>();
        foreach (var item in items) {
            // A document read straight from disk carries its elements as JToken, which
            // refuses Convert.ToInt32 outright; the value lies inside the wrapper.
            var scalar = item is JValue wrapped ? wrapped.Value : item;

            try {
                // One null entry leaves the whole list unconverted rather than converting it
                // partly.
                if (scalar == null) {
                    return value;
                }

                // Fractions round to the nearest integer, e.g. 2.5 becomes 2 and 3.5 becomes 4.
                // Strings are parsed with invariant culture.
                integers.Add(Convert.ToInt32(scalar, System.Globalization.CultureInfo.InvariantCulture));
            } catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException) {
                return value;
            }
        }

        return integers;
    }

    /// <summary>Each member of the old compound: property name, stored name, new source id and name.</summary>
    private static readonly (string Pascal, string Snake, string SourceId, string Name)[] BloomFields = [
        ("BloomRArea", "bloom_r_area", "BInt0001", "bloomAreaR"),
        ("BloomGArea", "bloom_g_area", "BInt0002", "bloomAreaG"),
        ("BloomBArea", "bloom_b_area", "BInt0003", "bloomAreaB"),
        ("BloomR", "bloom_r", "BDbl0001", "bloomR"),
        ("BloomG", "bloom_g", "BDbl0002", "bloomG"),
        ("BloomB", "bloom_b", "BDbl0003", "bloomB"),
        ("BloomRGRatio", "bloom_rg_ratio", "BDbl0004", "bloomRgRatio"),
        ("BloomRBRatio", "bloom_rb_ratio", "BDbl0005", "bloomRbRatio")
    ];
}
