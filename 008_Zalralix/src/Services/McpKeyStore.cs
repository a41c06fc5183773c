using Zalralix.Services.Intents;

namespace Zalralix.Services;

/// <summary>
/// What a key record names — everything about it except the secret.
/// </summary>
public sealed record McpKeyInfo(
    string Id,
    string Name,
    IntentCallerRights Rights,
    string Hint,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastUsedAt);

/// <summary>A live connection — which key it is served to.</summary>
public sealed record McpConnectionInfo(string Session, string KeyId, string KeyName, string Client, DateTimeOffset Since);
