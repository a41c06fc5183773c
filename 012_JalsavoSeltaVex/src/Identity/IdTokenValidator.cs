/*
 * Checks an OIDC ID token and returns its claims. Issuer and JWKS location come from the discovery
 * client, and the token handler checks signature, issuer, audience (the client ID) and lifetime,
 * accepting RS256 only. The nonce is then compared when one is expected, and the realm claim is
 * compared with configuration. The signing key set is fetched once and cached across calls. A
 * token naming an unknown key ID triggers one forced refetch and a retry.
 */
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;

namespace Jalsavo.SeltaVex.Identity;

/// <summary>Validates ID tokens against the provider's discovery document and JWKS.</summary>
public sealed class IdTokenValidator
{
    private readonly HttpClient _httpClient;
    private readonly OidcClientOptions _options;
    private readonly OidcDiscoveryClient _discovery;
    /// <summary>
    /// Guards the fetch-and-assign of _keySet; other callers wait while a download is in progress.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Null until the first successful fetch, then replaced whole on a forced refresh.
    /// </summary>
    private JsonWebKeySet? _keySet;

    public IdTokenValidator(HttpClient httpClient, OidcClientOptions options, OidcDiscoveryClient discovery)
    {
        _httpClient = httpClient;
        _options = options;
        _discovery = discovery;
    }

    /// <summary>Validates signature, issuer, audience, lifetime and (optionally) the nonce.</summary>
    public async Task<IReadOnlyList<Claim>> ValidateAsync(string idToken, string? expectedNonce, CancellationToken cancellationToken = default)
    {
        OidcProviderMetadata metadata = await _discovery.GetAsync(cancellationToken);
        var handler = new JwtSecurityTokenHandler();
        // Keep raw claim names (sub, preferred_username, realm, resource_access) instead of
        // the legacy long-URI mapping.
        handler.InboundClaimTypeMap.Clear();

        ClaimsPrincipal principal;
        try
        {
            // The first attempt uses the cached keys and downloads only if none are cached yet.
            principal = handler.ValidateToken(
                idToken,
                await BuildParametersAsync(metadata, forceKeyRefresh: false, cancellationToken),
                out _);
        }
        catch (SecurityTokenSignatureKeyNotFoundException)
        {
            // Key rotation: the token references a kid the cached JWKS does not know — refresh once.
            try
            {
                // This is the only retry; if the refreshed set still lacks the key, the failure is
                // wrapped like any other.
                principal = handler.ValidateToken(
                    idToken,
                    await BuildParametersAsync(metadata, forceKeyRefresh: true, cancellationToken),
                    out _);
            }
            catch (Exception ex) when (ex is not OidcException)
            {
                throw new OidcException("invalid_id_token", ex.Message);
            }
        }
        catch (Exception ex) when (ex is not OidcException)
        {
            // The filter lets jwks_failed from key loading pass through unchanged. Handler errors
            // such as expiry or a wrong audience become invalid_id_token with the handler's
            // message.
            throw new OidcException("invalid_id_token", ex.Message);
        }

        Claim[] claims = [.. principal.Claims];
        // Refresh exchanges pass null and skip this check. A token with no nonce claim fails here,
        // because null differs from the expected string.
        if (expectedNonce is not null)
        {
            string? nonce = claims.FirstOrDefault(claim => claim.Type == "nonce")?.Value;
            if (nonce != expectedNonce)
            {
                throw new OidcException("invalid_id_token", "Nonce mismatch.");
            }
        }

        // Defence in depth, should the mapper's realm claim ever be misconfigured.
        string? tokenRealm = claims.FirstOrDefault(claim => claim.Type == "realm")?.Value;
        // A token without a realm claim gives null, which fails against any non-null configured
        // realm.
        if (tokenRealm != _options.Realm)
        {
            throw new OidcException("invalid_id_token", $"Token realm '{tokenRealm}' does not match configured realm '{_options.Realm}'.");
        }

        return claims;
    }

    private async Task<TokenValidationParameters> BuildParametersAsync(OidcProviderMetadata metadata, bool forceKeyRefresh, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_keySet is null || forceKeyRefresh)
            {
                // The lock stays held across the network call. A failed fetch leaves the previous
                // _keySet in place.
                string jwks = await _httpClient.GetStringAsync(metadata.JwksUri, cancellationToken);
                _keySet = new JsonWebKeySet(jwks);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through unwrapped. Any other failure, including malformed JSON
            // rejected by JsonWebKeySet, becomes jwks_failed.
            throw new OidcException("jwks_failed", "Unable to load signing keys from " + metadata.JwksUri + ": " + ex.Message);
        }
        finally
        {
            _lock.Release();
        }

        return new TokenValidationParameters
        {
            ValidIssuer = metadata.Issuer,
            ValidAudience = _options.ClientId,
            IssuerSigningKeys = _keySet.GetSigningKeys(),
            ValidAlgorithms = [SecurityAlgorithms.RsaSha256],
        };
    }
}
