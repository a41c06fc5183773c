/*
 * Carries a file reference plus its raw bytes, which Newtonsoft writes as base64 text under "bin".
 */
using Newtonsoft.Json;

namespace Jalsavo.DataVault.Entities.Business.Measurements;

public record FileBinaryDataGenericDto : FileReferenceDataGenericDto
{
    [JsonProperty("bin")]
    public required byte[] BinaryData { get; init; }
}
