using System.Text.Json.Serialization;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;

/// <summary>
/// Body returned by the instrument for a batch-delete request.
/// </summary>
public sealed record TamsBatchDeleteBody
{
    // Wire names are camelCase.
    [JsonPropertyName("batch")] public int Batch { get; init; }
    [JsonPropertyName("deleted")] public bool Deleted { get; init; }
    /// <summary>
    /// Message is non-nullable but carries no initializer, so it stays null unless the body
    /// supplies it.
    /// </summary>
    [JsonPropertyName("message")] public string Message { get; init; }
}
