using Newtonsoft.Json.Linq;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Jalsavo.Sdk.Devices.Business.Converters;

/// <summary>
/// Encapsulates logic for migrating persisted measurement components to updated identifiers
/// and DataVault entity shapes.
/// <para>
/// New identifiers and entity structures should be added to both <see cref="Migrate"/> and
/// <see cref="Expand"/>, as these functions can be called for live measurements and during
/// migration.
/// </para>
/// </summary>
public class MeasurementComponentMigration
{
    private const string LegacyBloomIdentifier = "Bd0001";

    /// <summary>
    /// Expanded components are appended in this order, replacing one Bd0001 entry with up to eight.
    /// </summary>
    private static readonly (string PropertyName, string JsonName, string NewIdentifier, string NewName)[] _legacyBloomFields =
    [
        new("BloomRArea",    "bloom_r_area",   "BInt0001", "bloomAreaR"),
        new("BloomGArea",    "bloom_g_area",   "BInt0002", "bloomAreaG"),
        new("BloomBArea",    "bloom_b_area",   "BInt0003", "bloomAreaB"),
        new("BloomR",        "bloom_r",        "BDbl0001", "bloomR"),
        new("BloomG",        "bloom_g",        "BDbl0002", "bloomG"),
        new("BloomB",        "bloom_b",        "BDbl0003", "bloomB"),
        new("BloomRGRatio",  "bloom_rg_ratio", "BDbl0004", "bloomRgRatio"),
        new("BloomRBRatio",  "bloom_rb_ratio", "BDbl0005", "bloomRbRatio"),
    ];

    /// <summary>
    /// Expands a single legacy Bd0001 Bloom component into eight independent BInt/BDbl components.
    /// If no Bd0001 component is present, returns the input unchanged.
    /// </summary>
    public List<MeasurementComponent> Expand(List<MeasurementComponent> components)
    {
        // When nothing needs expanding, the same list instance is returned, not a copy.
        if (components.All(c => c.SourceIdentifier != LegacyBloomIdentifier))
            return components;

        // The capacity assumes at most one Bd0001 entry. More entries only cause the list to
        // regrow.
        var result = new List<MeasurementComponent>(components.Count + _legacyBloomFields.Length);

        foreach (var component in components)
        {
            if (component.SourceIdentifier != LegacyBloomIdentifier)
            {
                result.Add(component);
                continue;
            }

            // A Bd0001 component whose data is not SingleMeasurementData, or whose value is null,
            // is dropped.
            var value = (component.Data as SingleMeasurementData)?.Value;
            if (value is null)
                continue;

            foreach (var (prop, json, newId, newName) in _legacyBloomFields)
            {
                var memberValue = ReadMember(value, prop, json);
                // Null or missing members produce no component, so fewer than eight may be added.
                if (memberValue is null)
                    continue;

                result.Add(new MeasurementComponent
                {
                    Type = MeasurementTypes.Single,
                    SourceIdentifier = newId,
                    Name = newName,
                    Data = new SingleMeasurementData { Value = memberValue },
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Reads a member value from either a typed CLR object or a <see cref="JObject"/>
    /// (the form indexed measurement values take after JSON deserialisation).
    /// </summary>
    private static object? ReadMember(object source, string propertyName, string jsonName)
    {
        if (source is JObject jObject)
        {
            // The JSON name takes precedence, and the CLR property name is the fallback.
            var token = jObject[jsonName] ?? jObject[propertyName];
            // An explicit JSON null counts as absent. Other tokens are returned as JToken, not
            // converted.
            return token?.Type == JTokenType.Null ? null : token;
        }

        // Only public instance properties are found, and a missing property yields null.
        return source.GetType().GetProperty(propertyName)?.GetValue(source);
    }

    // Add any other identifiers which have moved here, too
    private readonly Dictionary<string, string> _movedIdentifiers = new(){};
    
    /// <summary>
    /// Performs basic migration of persisted components.
    /// This updates moved identifiers to their new values, and converts data where its
    /// type has changed along with the identifier.
    /// <br />
    /// Specific logic should be added to this function in a priority order to prevent
    /// components from matching to multiple migrations.
    /// </summary>
    public void Migrate(MeasurementComponent component)
    {
        if (component.SourceIdentifier == null) return;
        
        // DblL0004 was migrated to IntL0001 - move the data
        if (component.SourceIdentifier == "DblL0004")
        {
            // This runs before the moved-identifier lookup, so any mapping for IntL0001 would also
            // apply here.
            component.SourceIdentifier = "IntL0001";
            ConvertFromDoubleListToIntList(component);
        }
        
        if (_movedIdentifiers.TryGetValue(component.SourceIdentifier, out var movedIdentifier))
        {
            component.SourceIdentifier = movedIdentifier;
        }
    }

    private void ConvertFromDoubleListToIntList(MeasurementComponent component)
    {
        // The identifier has already been renamed, while other data shapes keep their original
        // value.
        if (component.Data is not SingleMeasurementData data) return;

        var dataIsNullables = data.Value as IEnumerable<double?> ?? (data.Value as JArray)?.ToObject<List<double?>>();
        var dataIsDoubles = data.Value as IEnumerable<double>;

        var newValue = new List<int>();
        // Non-nullable doubles are tried first. Null elements of nullable sequences are filtered
        // out below.
        if (dataIsDoubles is not null)
        {
            // Convert.ToInt32 rounds half to even (2.5 gives 2, 3.5 gives 4) and throws
            // OverflowException outside int range.
            newValue.AddRange(dataIsDoubles.Select(Convert.ToInt32));
        }
        else
        {
            // A value of any other type ends up as an empty list.
            newValue.AddRange((dataIsNullables ?? []).Where(d => d is not null).Select(d => Convert.ToInt32(d!.Value)));
        }

        component.Data.Value = newValue;
    }
}
