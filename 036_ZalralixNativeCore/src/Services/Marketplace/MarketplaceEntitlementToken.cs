using System.Text.Json.Serialization;

namespace Zalralix.NativeCore.Services.Marketplace;

/// <summary>One signed entitlement as the marketplace hands it out for the signed-in account.</summary>
public sealed record MarketplaceEntitlementToken
{
    [JsonPropertyName("contentId")] public string ContentId { get; init; } = "";
    [JsonPropertyName("entitlementId")] public string EntitlementId { get; init; } = "";
    [JsonPropertyName("token")] public string Token { get; init; } = "";
}
