/*
 * JSON form of persisted file info, serialized with the short property names "id", "type" and
 * "hash"; the hash may be absent.
 */
using Newtonsoft.Json;
using Jalsavo.DataVault.Entities.Base;

namespace Jalsavo.Vault.Database.Contracts;

public record PersistedFileInfoGenericDto
{
    [JsonProperty("id")] 
    public required string Identifier { get; init; }

    [JsonProperty("type")] 
    public required string MimeType { get; init; }

    [JsonProperty("hash")] 
    public HashDataGenericDto? Hash { get; init; }
}
