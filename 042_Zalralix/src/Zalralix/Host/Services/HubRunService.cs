/*
 * Talks to the hub's measurement-run API over HTTP. It starts, lists, reads and stops runs,
 * streams a run's events, and pulls and confirms the run's pending deliveries. Every JSON call
 * goes through Send, which builds the URL from RunsPath or RunPath, checks the reply with
 * EnsureSuccess and returns the body as a JsonElement; ToStatus turns that element into a
 * HubRunStatus. Follow and Fetch skip Send because their bodies are an event stream and raw bytes,
 * but they share EnsureSuccess. The small readers Text, Long and Time turn missing or wrongly
 * typed properties into null, zero or default instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElementsHub.Runs;
using Zalralix.Services;

namespace Zalralix.Host.Services;

/// <summary>
/// Runs on the Elements Hub over its API (<c>/v1/devices/{id}/measurement-runs</c>) at the hub
/// address of <see cref="IElementsHubService"/>.
/// </summary>
public sealed class HubRunService(IElementsHubService hub, HttpClient? httpClient = null) : IHubRunService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A client created here has no timeout, so the open event stream in Follow is not cut off; the
    /// cancellation tokens are then the only way to end a stalled request.
    /// </summary>
    private readonly HttpClient _http = httpClient ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

    public bool IsAvailable => hub.IsAvailable;

    public async Task<HubRunStatus> Start(string deviceIdentifier, HubRunStart start, CancellationToken cancellationToken)
        => ToStatus(await Send(HttpMethod.Post, RunsPath(deviceIdentifier), JsonContent.Create(start, options: Json), cancellationToken));

    public async Task<HubRunStatus> Get(string deviceIdentifier, string runId, CancellationToken cancellationToken)
        => ToStatus(await Send(HttpMethod.Get, RunPath(deviceIdentifier, runId), null, cancellationToken));

    public async Task<IReadOnlyList<HubRunStatus>> List(string deviceIdentifier, CancellationToken cancellationToken)
        => (await Send(HttpMethod.Get, RunsPath(deviceIdentifier), null, cancellationToken)).EnumerateArray().Select(ToStatus).ToList();

    public async Task<HubRunStatus> Stop(string deviceIdentifier, string runId, CancellationToken cancellationToken)
        => ToStatus(await Send(HttpMethod.Delete, RunPath(deviceIdentifier, runId), null, cancellationToken));

    /// <summary>Reads the run's server-sent events after <paramref name="afterId"/> until the run ends.</summary>
    public async IAsyncEnumerable<HubRunEvent> Follow(string deviceIdentifier, string runId, long afterId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns once the headers arrive, so events can be read while the hub
        // is still writing instead of after the whole body is buffered.
        using var response = await _http.GetAsync($"{RunPath(deviceIdentifier, runId)}/events?after={afterId}",
            HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await EnsureSuccess(response, cancellationToken);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
        // id and type carry over from line to line and are not reset between events, so a data
        // line uses the last id and event name seen.
        long id = 0;
        string type = "";
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            if (line.StartsWith("id:", StringComparison.Ordinal))
            {
                // For "id: 42" the slice after the colon is " 42", which is trimmed and parsed to
                // 42; a non-numeric id makes long.Parse throw and ends the enumeration with that
                // exception.
                id = long.Parse(line[3..].Trim());
            }
            else if (line.StartsWith("event:", StringComparison.Ordinal))
            {
                type = line[6..].Trim();
            }
            else if (line.StartsWith("data:", StringComparison.Ordinal) && ToEvent(id, type, JsonDocument.Parse(line[5..]).RootElement) is { } @event)
            {
                yield return @event;
                // The end event is still yielded, then reading stops; if the stream closes before
                // an end event, the loop simply finishes.
                if (@event is HubRunEnd)
                {
                    yield break;
                }
            }
        }
    }

    public async Task<IReadOnlyList<long>> PendingDeliveries(string deviceIdentifier, string runId, CancellationToken cancellationToken)
        => (await Send(HttpMethod.Get, $"{RunPath(deviceIdentifier, runId)}/deliveries", null, cancellationToken))
            .EnumerateArray().Select(sequence => sequence.GetInt64()).ToList();

    public async Task<byte[]> Fetch(string deviceIdentifier, string runId, long sequence, CancellationToken cancellationToken)
    {
        // Deliveries come back as raw bytes, so this bypasses Send's JSON parsing.
        using var response = await _http.GetAsync($"{RunPath(deviceIdentifier, runId)}/deliveries/{sequence}", cancellationToken);
        await EnsureSuccess(response, cancellationToken);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    public Task Confirm(string deviceIdentifier, string runId, long sequence, CancellationToken cancellationToken)
        => Send(HttpMethod.Delete, $"{RunPath(deviceIdentifier, runId)}/deliveries/{sequence}", null, cancellationToken);

    private string RunsPath(string deviceIdentifier)
        => $"{hub.HubUrl.TrimEnd('/')}/v1/devices/{Uri.EscapeDataString(deviceIdentifier)}/measurement-runs";

    private string RunPath(string deviceIdentifier, string runId) => $"{RunsPath(deviceIdentifier)}/{Uri.EscapeDataString(runId)}";

    private async Task<JsonElement> Send(HttpMethod method, string url, HttpContent? content, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccess(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<JsonElement>(Json, cancellationToken);
    }

    private static async Task EnsureSuccess(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // Pulling a message out of the body is best effort: non-JSON text, a non-object root, or a
        // missing or non-string message all leave message null.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        string? message = null;
        try
        {
            message = JsonDocument.Parse(text).RootElement.GetProperty("message").GetString();
        }
        catch (Exception)
        {
        }

        // The numeric status becomes the error code. For a 404 with a plain-text body, the code is
        // "404", the message is "The Elements Hub answered 404." and the detail is null.
        throw new ElementsHubException(((int)response.StatusCode).ToString(), message ?? $"The Elements Hub answered {(int)response.StatusCode}.",
            message, statusCode: response.StatusCode);
    }

    /// <summary>
    /// Missing fields read as zero, null or default. A reading value without a numeric value, or a
    /// hasImage that is not a boolean, throws.
    /// </summary>
    private static HubRunEvent? ToEvent(long id, string type, JsonElement data) => type switch
    {
        "reading" => new HubRunReading(id, Long(data, "sequence"), Time(data, "timestamp"),
            data.TryGetProperty("values", out var values)
                ? values.EnumerateArray().Select(v => new HubRunValue(Text(v, "name"), v.GetProperty("value").GetDouble(), Text(v, "metricId"))).ToList()
                : [],
            data.TryGetProperty("hasImage", out var hasImage) && hasImage.GetBoolean(), Long(data, "size")),
        "failure" => new HubRunFailure(id, Long(data, "sequence"), Time(data, "timestamp"), Text(data, "code"), Text(data, "message"),
            (int)Long(data, "consecutiveFailures")),
        "interrupted" => new HubRunInterrupted(id, Time(data, "timestamp"), Text(data, "reason"), Text(data, "code"), Text(data, "message")),
        "resumed" => new HubRunResumed(id, Time(data, "timestamp"), Text(data, "deviceIdentifier")),
        "end" => new HubRunEnd(id, ToStatus(data.TryGetProperty("status", out var status) ? status : data)),
        _ => null
    };

    private static HubRunStatus ToStatus(JsonElement run)
    {
        // lastError counts only when it is an object. A null or other value leaves error as the
        // default element, whose kind is Undefined, so both error fields come out null.
        var error = run.TryGetProperty("lastError", out var lastError) && lastError.ValueKind == JsonValueKind.Object ? lastError : default;
        // State and end reason are lowercased, so any casing from the hub reaches callers the same
        // way. endedAt becomes null unless it is a string, and readingsPerSecond becomes 0 unless
        // it is a number.
        return new HubRunStatus(
            Text(run, "identifier"), Text(run, "deviceIdentifier"), Text(run, "deviceClass"), Text(run, "serialNumber"),
            Text(run, "state")?.ToLowerInvariant(), Time(run, "startedAt"),
            run.TryGetProperty("endedAt", out var ended) && ended.ValueKind == JsonValueKind.String ? ended.GetDateTimeOffset() : null,
            Text(run, "endReason")?.ToLowerInvariant(), Long(run, "readings"), Long(run, "failures"), (int)Long(run, "consecutiveFailures"),
            error.ValueKind == JsonValueKind.Object ? Text(error, "code") : null,
            error.ValueKind == JsonValueKind.Object ? Text(error, "message") : null,
            Long(run, "lastSequence"),
            run.TryGetProperty("readingsPerSecond", out var rate) && rate.ValueKind == JsonValueKind.Number ? rate.GetDouble() : 0,
            Text(run, "connectedDeviceIdentifier"), (int)Long(run, "interruptions"), (int)Long(run, "pendingDeliveries"));
    }

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? ElementsHubValues.Text(value) : null;

    /// <summary>
    /// A missing or non-number property reads as 0; a number with a fraction, or one beyond the
    /// long range, makes GetInt64 throw.
    /// </summary>
    private static long Long(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : 0;

    /// <summary>
    /// A missing or non-string value gives default(DateTimeOffset); a string that is not a valid
    /// date makes GetDateTimeOffset throw.
    /// </summary>
    private static DateTimeOffset Time(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetDateTimeOffset() : default;
}
