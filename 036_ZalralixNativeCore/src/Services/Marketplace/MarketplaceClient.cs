/*
 * Calls a marketplace REST API through one shared HttpClient, turning every transport failure,
 * missing token or unsuccessful status into a null or error-code result instead of an exception.
 * Each request goes through Send, which builds the URL from BaseUrl, gives every POST an empty
 * JSON object body, and adds a Bearer token from the provider only for authenticated calls.
 * Successful payloads are expected inside a top-level "data" property. That property is read by
 * ParseData for typed results, or by hand for revocations and keys. Acquisition failures are read
 * from a top-level "error" property, with the status code name as fallback.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Zalralix.Services.Marketplace;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.NativeCore.Services.Marketplace;

/// <summary>
/// HTTP client for the content marketplace API. The catalog endpoints are anonymous;
/// acquire/download/entitlement sync require a Bearer access token.
/// </summary>
public sealed class MarketplaceClient : IDisposable
{
    /// <summary>Default base URL.</summary>
    public const string DefaultBaseUrl = "https://market.contentservice.example";

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Invoked on every authenticated request, so a refreshed token is used as soon as the provider
    /// returns it; a null or empty result makes Send return null without any network call.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> _accessTokenProvider;

    public string BaseUrl { get; }

    /// <param name="baseUrl">Marketplace origin, e.g. <see cref="DefaultBaseUrl"/>.</param>
    /// <param name="accessTokenProvider">Returns a valid access token, or null when signed out.</param>
    public MarketplaceClient(string baseUrl, Func<CancellationToken, Task<string?>> accessTokenProvider)
    {
        // A base ending in "/" joined with paths that start with "/" would give a double slash, so
        // trailing slashes are removed here.
        BaseUrl = baseUrl.TrimEnd('/');
        _accessTokenProvider = accessTokenProvider;
        // Because Send uses ResponseHeadersRead, this timeout bounds the wait for response
        // headers; reading the body afterwards depends on the caller's cancellation token.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Searches the catalog. Anonymous access.</summary>
    public async Task<MarketplaceCatalogPage?> Search(string? type, string? query, int page, CancellationToken cancellationToken)
    {
        // The page size is fixed at 30, and page is passed through unchecked. For example, type
        // "x", query " a b " and page 1 give "page=1&per_page=30&type=x&q=a%20b".
        var parameters = new List<string> { $"page={page}", "per_page=30" };
        if (!string.IsNullOrEmpty(type))
            parameters.Add("type=" + Uri.EscapeDataString(type));
        // A whitespace-only query is left out entirely; otherwise it is trimmed before escaping.
        if (!string.IsNullOrWhiteSpace(query))
            parameters.Add("q=" + Uri.EscapeDataString(query.Trim()));

        return await GetJson<MarketplaceCatalogPage>("/api/v1/contents?" + string.Join("&", parameters), false, cancellationToken);
    }

    /// <summary>Loads one item's details. Anonymous access.</summary>
    public Task<MarketplaceItemDetail?> GetDetail(string slug, CancellationToken cancellationToken)
        => GetJson<MarketplaceItemDetail>("/api/v1/contents/" + Uri.EscapeDataString(slug), false, cancellationToken);

    /// <summary>Acquires the server-side entitlement for a free item. Returns null on success or an error code.</summary>
    public async Task<string?> AcquireFree(string contentId, CancellationToken cancellationToken)
    {
        // Send returns null both when signed out and when the request throws, so both cases report
        // "offline".
        using var response = await Send(HttpMethod.Post, $"/api/v1/contents/{contentId}/acquire", true, cancellationToken);
        if (response == null)
            return "offline";
        if (response.IsSuccessStatusCode)
            return null;
        // Returns the server's "error" string, or a status name such as "Forbidden".
        return await ReadErrorMessage(response, cancellationToken);
    }

    /// <summary>
    /// Downloads the latest release payload into <paramref name="targetDirectory"/> and
    /// returns the downloaded file's path.
    /// </summary>
    public async Task<string?> DownloadLatest(string contentId, string targetDirectory, CancellationToken cancellationToken)
    {
        // A null result here covers a signed-out user, a network failure and, below, any
        // non-success status.
        using var response = await Send(HttpMethod.Get, $"/api/v1/contents/{contentId}/download", true, cancellationToken);
        if (response == null)
            return null;
        if (!response.IsSuccessStatusCode)
        {
            RLog.Info("Marketplace download for {ContentId} failed: {Status}", contentId, (int)response.StatusCode);
            return null;
        }

        // The file name comes from Content-Disposition with surrounding quotes removed, falling
        // back to contentId plus ".bin".
        var fileName = response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
        if (string.IsNullOrEmpty(fileName))
            fileName = contentId + ".bin";
        // Only the last path segment is kept, so a header name such as "a/b.zip" is written as
        // "b.zip" in targetDirectory.
        fileName = Path.GetFileName(fileName);
        Directory.CreateDirectory(targetDirectory);
        var targetPath = Path.Combine(targetDirectory, fileName);

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // File.Create overwrites an existing file with the same name.
        await using var target = File.Create(targetPath);
        // The body is streamed straight to disk, which works because Send returned as soon as
        // headers arrived.
        await source.CopyToAsync(target, cancellationToken);
        return targetPath;
    }

    /// <summary>Bulk-syncs the latest entitlement tokens for the signed-in member.</summary>
    public async Task<List<MarketplaceEntitlementToken>?> FetchEntitlementTokens(CancellationToken cancellationToken)
    {
        // The POST carries the empty "{}" body added by Send; the token list is read from "data".
        using var response = await Send(HttpMethod.Post, "/api/v1/me/entitlements/fetch", true, cancellationToken);
        if (response == null || !response.IsSuccessStatusCode)
            return null;
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        return ParseData<List<MarketplaceEntitlementToken>>(json);
    }

    /// <summary>Fetches revocations (all, or since an RFC3339 cursor).</summary>
    public async Task<List<string>?> FetchRevocations(DateTimeOffset? since, CancellationToken cancellationToken)
    {
        var path = "/api/v1/revocations";
        if (since.HasValue)
            path += "?since=" + Uri.EscapeDataString(since.Value.UtcDateTime.ToString("O"));

        using var response = await Send(HttpMethod.Get, path, false, cancellationToken);
        if (response == null || !response.IsSuccessStatusCode)
            return null;

        // These parse steps are not wrapped in a try, so malformed JSON, or a "revoked" value that
        // is not an array, throws to the caller.
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        if (!document.RootElement.TryGetProperty("data", out var data) ||
            !data.TryGetProperty("revoked", out var revoked))
            return null;

        // Null and empty ids are dropped; the "!" only narrows the nullable type.
        return revoked.EnumerateArray()
            .Select(element => element.GetString())
            .Where(jti => !string.IsNullOrEmpty(jti))
            .Select(jti => jti!)
            .ToList();
    }

    /// <summary>Returns the signing key ring as kid → PEM public key.</summary>
    public async Task<Dictionary<string, string>?> FetchEntitlementKeys(CancellationToken cancellationToken)
    {
        using var response = await Send(HttpMethod.Get, "/api/v1/entitlement-keys", false, cancellationToken);
        if (response == null || !response.IsSuccessStatusCode)
            return null;

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        if (!document.RootElement.TryGetProperty("data", out var data) ||
            !data.TryGetProperty("keys", out var keys))
            return null;

        var result = new Dictionary<string, string>();
        foreach (var element in keys.EnumerateArray())
        {
            // Entries lacking either field, or with empty values, are skipped; a repeated kid
            // keeps the later pem.
            var kid = element.TryGetProperty("kid", out var kidElement) ? kidElement.GetString() : null;
            var pem = element.TryGetProperty("pem", out var pemElement) ? pemElement.GetString() : null;
            if (!string.IsNullOrEmpty(kid) && !string.IsNullOrEmpty(pem))
                result[kid] = pem;
        }
        return result;
    }

    /// <summary>
    /// Shared GET path for Search and GetDetail; non-success statuses and parse failures both yield
    /// null.
    /// </summary>
    private async Task<T?> GetJson<T>(string path, bool authenticated, CancellationToken cancellationToken) where T : class
    {
        using var response = await Send(HttpMethod.Get, path, authenticated, cancellationToken);
        if (response == null || !response.IsSuccessStatusCode)
            return null;
        return ParseData<T>(await response.Content.ReadAsStringAsync(cancellationToken));
    }

    /// <summary>
    /// Accepts only an envelope with a top-level "data" property. Invalid JSON or a deserialization
    /// error is logged and becomes null, never an exception.
    /// </summary>
    private static T? ParseData<T>(string json) where T : class
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("data", out var data))
                return null;
            return data.Deserialize<T>();
        }
        catch (Exception ex)
        {
            RLog.Info("Marketplace response parse failed: {Message}", ex.Message);
            return null;
        }
    }

    private static async Task<string> ReadErrorMessage(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // A JSON null "error" falls back to the status name. A non-string "error" makes
            // GetString throw, which the catch also turns into the status name.
            return document.RootElement.TryGetProperty("error", out var error)
                ? error.GetString() ?? response.StatusCode.ToString()
                : response.StatusCode.ToString();
        }
        catch
        {
            return response.StatusCode.ToString();
        }
    }

    private async Task<HttpResponseMessage?> Send(HttpMethod method, string path, bool authenticated, CancellationToken cancellationToken)
    {
        try
        {
            // The request is disposed after sending; the returned response belongs to the caller,
            // and every caller disposes it with using.
            using var request = new HttpRequestMessage(method, BaseUrl + path);
            if (method == HttpMethod.Post)
                request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

            if (authenticated)
            {
                var token = await _accessTokenProvider(cancellationToken);
                if (string.IsNullOrEmpty(token))
                    return null;
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            // ResponseHeadersRead returns once headers arrive, leaving the body unread until the
            // caller reads it.
            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (Exception ex)
        {
            // Cancellation exceptions are caught here too, so a cancelled call returns null rather
            // than throwing.
            RLog.Info("Marketplace request {Path} failed: {Message}", path, ex.Message);
            return null;
        }
    }

    public void Dispose() => _httpClient.Dispose();
}
