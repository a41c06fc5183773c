/*
 * JSON form of a vault, mapping Owner and Name to the Newtonsoft property names "owner" and
 * "name".
 */
using Newtonsoft.Json;
using Jalsavo.DataVault.Entities.Base;

namespace Jalsavo.DataVault.Entities.Business.Vaults;

public record VaultGenericDto : IdentifiableGenericDto, IVault
{
    [JsonProperty("owner")]
    public required string Owner { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }
}
