using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalsavo.SeltaVex.Licensing.Platform;

/// <summary>
/// Client for the licence platform: licence fetching and revocation-list delivery.
/// Transport errors are absorbed into null results instead of exceptions.
/// </summary>
public sealed class LicencePlatformClient
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;

    public LicencePlatformClient(HttpClient httpClient, string baseUrl)
    {
        _httpClient = httpClient;
        // Trimmed so the fixed "/api/..." paths never produce a double slash.
        _baseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Requests the licences for a device. Returns the issued token list, or null when the
    /// platform is unreachable or answers with an error status.
    /// </summary>
    public async Task<IReadOnlyList<string>?> FetchLicences(
        string serialNumber,
        string hardwareId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                _baseUrl + "/api/v1/licences/fetch",
                new FetchRequest(serialNumber, hardwareId),
                JsonOptions,
                cancellationToken);

            // Error statuses return null without throwing, so callers see them exactly as they see
            // unreachable hosts.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            FetchEnvelope? envelope = await response.Content
                .ReadFromJsonAsync<FetchEnvelope>(JsonOptions, cancellationToken);
            // Null when the envelope, its data or its licence list is missing, so a caller cannot
            // tell this from a failure.
            return envelope?.Data?.Licences;
        }
        catch (Exception exception) when (IsTransportError(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// Fetches the revoked identifiers after the given timestamp. Null when the platform
    /// is unreachable or returns no data.
    /// </summary>
    public async Task<RevocationDelta?> FetchRevocations(
        string? since = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            string url = _baseUrl + "/api/v1/revocations";
            if (!string.IsNullOrEmpty(since))
            {
                // Escaped because a timestamp may contain ':' or '+', which would otherwise change
                // the query.
                url += "?since=" + Uri.EscapeDataString(since);
            }

            // Unlike FetchLicences, an error status throws HttpRequestException here, which the
            // filter turns into null.
            RevocationEnvelope? envelope = await _httpClient.GetFromJsonAsync<RevocationEnvelope>(
                url,
                JsonOptions,
                cancellationToken);
            RevocationData? data = envelope?.Data;
            return data is null
                ? null
                : new RevocationDelta(data.Revoked ?? new List<string>(), data.AsOf ?? string.Empty);
        }
        catch (Exception exception) when (IsTransportError(exception))
        {
            return null;
        }
    }

    private static bool IsTransportError(Exception exception)
    {
        // TaskCanceledException also covers cancellation by the caller, so a cancelled call
        // returns null instead of throwing.
        return exception is HttpRequestException
            or TaskCanceledException
            or JsonException;
    }

    /// <summary>
    /// Snake_case names are set here because the options only relax casing when reading; they do
    /// not rename properties on write.
    /// </summary>
    private sealed record FetchRequest(
        [property: JsonPropertyName("serial_number")] string SerialNumber,
        [property: JsonPropertyName("hardware_id")] string HardwareId);

    private sealed record FetchEnvelope(FetchData? Data);

    private sealed record FetchData(List<string>? Licences);

    private sealed record RevocationEnvelope(RevocationData? Data);

    private sealed record RevocationData(
        List<string>? Revoked,
        [property: JsonPropertyName("as_of")] string? AsOf);
}
