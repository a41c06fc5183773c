/*
 * Fetches a schema by its hash over HTTP, trying the primary base URL first and then the fallback
 * URL. Any failure on either endpoint becomes null instead of an exception.
 */
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.NativeCore.Services;

public class SchemaStoreClient : ISchemaStoreClient, IDisposable
{
    public const string DefaultBaseUrl = "https://market.schemastore.example";

    private readonly HttpClient _httpClient;

    public string BaseUrl { get; set; } = DefaultBaseUrl;

    /// <summary>
    /// A second endpoint consulted when the primary cannot resolve a schema.
    /// </summary>
    public string FallbackBaseUrl { get; set; } = LegacyBaseUrl;

    public const string LegacyBaseUrl = "https://schema.schemastore.example";

    public SchemaStoreClient()
    {
        // The short timeout applies to each request, so a lookup can wait about two timeouts when
        // both endpoints stall.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(3),
        };
    }

    public async Task<DeviceSchema?> TryFetchSchema(string hash, CancellationToken cancellationToken = default)
    {
        var schema = await TryFetchFrom(BaseUrl, hash, cancellationToken);
        // An empty FallbackBaseUrl turns the second attempt off.
        if (schema == null && !string.IsNullOrEmpty(FallbackBaseUrl))
            schema = await TryFetchFrom(FallbackBaseUrl, hash, cancellationToken);

        return schema;
    }

    private async Task<DeviceSchema?> TryFetchFrom(string baseUrl, string hash, CancellationToken cancellationToken)
    {
        try
        {
            // Trailing slashes are trimmed, so "base/" with hash "abc" becomes "base/v1/abc".
            var uri = $"{baseUrl.TrimEnd('/')}/v1/{hash}";
            var response = await _httpClient.GetAsync(uri, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var schema = DeviceSchemaSerializer.Deserialize(json);
            if (schema == null)
                return null;

            // The hash used to find the schema is recorded on it, and it is not added twice.
            if (!schema.Hashes.Contains(hash))
                schema.Hashes.Add(hash);

            return schema;
        }
        catch (Exception ex)
        {
            // Catching Exception also covers timeouts and cancellation, so a cancelled lookup
            // returns null instead of throwing.
            RLog.Info("Schema store lookup for {Hash} failed: {Message}", hash, ex.Message);
            return null;
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
