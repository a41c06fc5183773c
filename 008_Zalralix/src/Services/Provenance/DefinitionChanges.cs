using System.Text.Json;
using System.Text.Json.Nodes;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services.Provenance;
/// <summary>
/// Explains how a stored definition differs from a pending edit in domain vocabulary: the changed
/// property names and the provenance record that describes the edit.
/// </summary>
public static class DefinitionChanges
{
    // Domain-internal identities look like redefinition but are not authored change.
    private static readonly HashSet<string> Ignored = new(StringComparer.OrdinalIgnoreCase)
    {
        "Provenance",
        "Identifier",
        "ObjectId",
        "AiPrompts"
    };

    /// <summary>Names of the properties that moved between two snapshots of one definition.</summary>
    /// <remarks>
    /// Compares serialized projections rather than the objects. Properties present in only one of the
    /// snapshots count as changed; identity properties are never listed.
    /// </remarks>
    public static IReadOnlyList<string> Changed<T>(T stored, T updated)
    {
        // A null baseline means nothing to compare, so no properties are reported.
        if (stored is null)
        {
            return [];
        }

        // A snapshot that does not serialize to a JSON object counts as having no properties, so
        // every property of the other side is reported.
        var before = JsonSerializer.SerializeToNode(stored) as JsonObject ?? new JsonObject();
        var after = JsonSerializer.SerializeToNode(updated) as JsonObject ?? new JsonObject();

        // Union covers keys present on only one side; a missing key reads as null, which differs
        // from any present value.
        return before.Select(property => property.Key)
                     .Union(after.Select(property => property.Key))
                     .Where(name => !Ignored.Contains(name))
                     .Where(name => !JsonNode.DeepEquals(before[name], after[name]))
                     .ToList();
    }

    /// <summary>
    /// The Modified record for an update over the given baseline, naming exactly the properties the
    /// edit moved.
    /// </summary>
    public static DefinitionProvenance ForUpdate<T>(IProvenanceSource source, T stored, T updated, DefinitionProvenance? storedProvenance)
        => DefinitionProvenance.Modified(storedProvenance, source?.Current, DateTimeOffset.Now, Changed(stored, updated));

    /// <summary>Provenance for a definition being created from nothing: the record names no changes.</summary>
    public static DefinitionProvenance ForCreate(IProvenanceSource source)
        => DefinitionProvenance.Created(source?.Current, DateTimeOffset.Now);
}
