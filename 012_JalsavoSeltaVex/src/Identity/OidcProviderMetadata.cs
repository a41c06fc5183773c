/*
 * Maps the discovery document's snake_case fields onto properties. The four required ones must be
 * present for deserialisation to succeed, while the end-session and revocation endpoints may be
 * absent and then stay null.
 */
using System.Text.Json.Serialization;

namespace Jalsavo.SeltaVex.Identity;

/// <summary>The parts of the provider's discovery document the client uses.</summary>
public sealed class OidcProviderMetadata
{
    [JsonPropertyName("issuer")]
    public required string Issuer { get; init; }

    [JsonPropertyName("authorization_endpoint")]
    public required string AuthorizationEndpoint { get; init; }

    [JsonPropertyName("token_endpoint")]
    public required string TokenEndpoint { get; init; }

    [JsonPropertyName("jwks_uri")]
    public required string JwksUri { get; init; }

    [JsonPropertyName("end_session_endpoint")]
    public string? EndSessionEndpoint { get; init; }

    /// <summary>
    /// When this is null, OidcTokenClient skips revocation.
    /// </summary>
    [JsonPropertyName("revocation_endpoint")]
    public string? RevocationEndpoint { get; init; }
}
