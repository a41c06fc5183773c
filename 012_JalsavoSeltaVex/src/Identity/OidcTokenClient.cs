/*
 * Posts form-encoded requests to the provider's token and revocation endpoints, finding both
 * through the discovery client. Code redemption and refresh go through PostAsync, which turns an
 * error answer into an OidcException carrying the OAuth error code and deserialises a success into
 * TokenResponse. Revocation checks only the HTTP status.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Jalsavo.SeltaVex.Identity;

/// <summary>Calls the provider's token and revocation endpoints.</summary>
public sealed class OidcTokenClient
{
    private readonly HttpClient _httpClient;
    private readonly OidcClientOptions _options;
    private readonly OidcDiscoveryClient _discovery;

    public OidcTokenClient(HttpClient httpClient, OidcClientOptions options, OidcDiscoveryClient discovery)
    {
        _httpClient = httpClient;
        _options = options;
        _discovery = discovery;
    }

    /// <summary>
    /// The client id goes in the form, and no client secret is sent; the code verifier is the PKCE
    /// proof for the authorization request.
    /// </summary>
    public Task<TokenResponse> RedeemAuthorizationCodeAsync(string code, string redirectUri, string codeVerifier, CancellationToken cancellationToken = default)
        => PostAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirectUri,
            ["code_verifier"] = codeVerifier,
            ["client_id"] = _options.ClientId,
        }, cancellationToken);

    /// <summary>
    /// A refresh token the provider rejects comes back as invalid_grant, which IsInvalidGrant
    /// reports.
    /// </summary>
    public Task<TokenResponse> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
        => PostAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = _options.ClientId,
        }, cancellationToken);

    public async Task RevokeAsync(string token, string tokenTypeHint, CancellationToken cancellationToken = default)
    {
        OidcProviderMetadata metadata = await _discovery.GetAsync(cancellationToken);
        // Without a revocation endpoint, revoking does nothing.
        if (metadata.RevocationEndpoint is null)
        {
            return;
        }
        using HttpResponseMessage response = await _httpClient.PostAsync(metadata.RevocationEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["token"] = token,
            ["token_type_hint"] = tokenTypeHint,
            ["client_id"] = _options.ClientId,
        }), cancellationToken);
        // A failure status throws HttpRequestException, without the OAuth error parsing PostAsync
        // does.
        response.EnsureSuccessStatusCode();
    }

    private async Task<TokenResponse> PostAsync(Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        OidcProviderMetadata metadata = await _discovery.GetAsync(cancellationToken);
        using HttpResponseMessage response = await _httpClient.PostAsync(metadata.TokenEndpoint, new FormUrlEncodedContent(form), cancellationToken);
        // Read before the status check, so an error answer can be parsed.
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // OAuth error answers carry {"error": "...", "error_description": "..."}
            string error = "token_request_failed";
            // Keeps the raw body when it is not JSON or has no error field; e.g. a 502 HTML page
            // yields token_request_failed with that page as the description.
            string? description = body;
            try
            {
                using JsonDocument document = JsonDocument.Parse(body);
                if (document.RootElement.TryGetProperty("error", out JsonElement errorElement))
                {
                    error = errorElement.GetString() ?? error;
                    // Once an error field is found, the description comes only from
                    // error_description and is null without it.
                    description = document.RootElement.TryGetProperty("error_description", out JsonElement d) ? d.GetString() : null;
                }
            }
            catch (JsonException)
            {
            }
            throw new OidcException(error, description);
        }
        // A body of literal null gives invalid_response.
        return JsonSerializer.Deserialize<TokenResponse>(body)
               ?? throw new OidcException("invalid_response", "Empty token response.");
    }
}
