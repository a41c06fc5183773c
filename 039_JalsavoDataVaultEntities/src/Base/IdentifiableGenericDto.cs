/*
 * Serializable identity record whose properties Newtonsoft.Json writes under the short keys id,
 * ver and srcId.
 */
using Newtonsoft.Json;

namespace Jalsavo.DataVault.Entities.Base;

public record IdentifiableGenericDto : IIdentifiable
{
    [JsonProperty("id")]
    public string? Identifier { get; set; }

    [JsonProperty("ver")]
    public int? Version { get; set; }

    [JsonProperty("srcId")]
    public string? SourceIdentifier { get; set; }

    /// <summary>
    /// Explicit copy constructor used by with-expressions and derived records; it copies the
    /// identifier, version and source identifier from the original.
    /// </summary>
    protected IdentifiableGenericDto(IdentifiableGenericDto original)
    {
        Identifier = original.Identifier;
        Version = original.Version;
        SourceIdentifier = original.SourceIdentifier;
    }

    public IdentifiableGenericDto()
    {
    }
}
