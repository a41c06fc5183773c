/*
 * Fetches the provider's discovery document from the authority and keeps it for later calls;
 * failures become an OidcException with code discovery_failed, while cancellation passes through
 * unchanged.
 */
using System.Net.Http.Json;

namespace Jalsavo.SeltaVex.Identity;

/// <summary>Reads and caches the provider's discovery document.</summary>
public sealed class OidcDiscoveryClient
{
    private readonly HttpClient _httpClient;
    private readonly OidcClientOptions _options;
    private OidcProviderMetadata? _metadata;

    public OidcDiscoveryClient(HttpClient httpClient, OidcClientOptions options)
    {
        _httpClient = httpClient;
        _options = options;
    }

    public async Task<OidcProviderMetadata> GetAsync(CancellationToken cancellationToken = default)
    {
        if (_metadata is not null)
        {
            return _metadata;
        }
        // A trailing slash on the authority is trimmed first, so both forms yield the same URL.
        string url = _options.Authority.TrimEnd('/') + "/.well-known/openid-configuration";
        try
        {
            _metadata = await _httpClient.GetFromJsonAsync<OidcProviderMetadata>(url, cancellationToken)
                        ?? throw new OidcException("discovery_failed", "Empty discovery document from " + url);
            return _metadata;
        }
        catch (Exception ex) when (ex is not (OidcException or OperationCanceledException))
        {
            // Wraps network, HTTP status and JSON errors and keeps their message; a failed read
            // stores nothing, so the next call tries again.
            throw new OidcException("discovery_failed", "Unable to read " + url + ": " + ex.Message);
        }
    }
}
