using System.Text.Json.Serialization;
using Zalralix.Services.Intents;

namespace Zalralix.Mcp;

/// <summary>
/// A client key as it is kept in mcp-settings.json: the SHA-256 of the secret, never the secret.
/// </summary>
public sealed class McpStoredKey
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public IntentCallerRights Rights { get; set; } = IntentCallerRights.Default;

    /// <summary>Upper-case hex SHA-256 of the secret.</summary>
    public string Hash { get; set; } = "";

    /// <summary>The prefix and first characters of the secret, to tell keys apart.</summary>
    public string Hint { get; set; } = "";

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset? LastUsedAt { get; set; }

    /// <summary>The level a key of 2.2 and before carried; read once by <see cref="McpSettings.Migrate"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("Level")]
    public McpLegacyLevel? LegacyLevel { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("AllowDelete")]
    public bool? LegacyDelete { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("AllowSwitchDatabase")]
    public bool? LegacySwitchDatabase { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("SwitchWithoutAsking")]
    public bool? LegacySwitchWithoutAsking { get; set; }
}
