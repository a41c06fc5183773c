/*
 * Carries a hash string together with its algorithm, and Newtonsoft.Json writes them under the
 * short keys alg and hash.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Jalsavo.DataVault.Entities.Base;

public record HashDataGenericDto
{
    [JsonProperty("alg")]
    public required HashAlgorithms Algorithm { get; init; }

    [JsonProperty("hash")]
    public required string Hash { get; init; }

    /// <summary>
    /// SetsRequiredMembers lets this copy constructor satisfy both required properties, because it
    /// copies them from the original.
    /// </summary>
    [SetsRequiredMembers]
    protected HashDataGenericDto(HashDataGenericDto original)
    {
        Algorithm = original.Algorithm;
        Hash = original.Hash;
    }

    public HashDataGenericDto()
    {
    }
}
