/*
 * Talks to a hub's /v1/ device API: it lists device classes that offer harvest, reads batch lists
 * and link speed, starts and cancels a harvest through the commands endpoint, follows a job's
 * server-sent event stream, and fetches and confirms delivered measurements. Each one-shot call
 * goes through Send, which adds a per-operation timeout to the caller's token and turns failures
 * into ElementsHubException (built by HubError for refused requests) or TimeoutException. Follow
 * loops over Connect and ReadEvent, resumes after drops with Last-Event-ID, and parses payloads
 * through ParseOrSkip. The hub URL delegate is read each time a URL is built, so a changed URL
 * applies to the next request.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Services;

/// <summary>The Service API's <c>/v1/</c> contract, over the shared <see cref="IElementsHubService.HubUrl" />.</summary>
public sealed class HubHarvestService : IHubHarvestService
{
    /// <summary>
    /// Web defaults match property names case-insensitively and write camelCase, so the PascalCase
    /// DTO records and anonymous request bodies line up with camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new( JsonSerializerDefaults.Web );

    /// <summary>
    /// Send uses HttpClient's default completion option, so each timeout also covers downloading
    /// the response body, not just the headers.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds( 30 );
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromMinutes( 2 );
    /// <summary>
    /// Shared by GetBatches and MeasureLink.
    /// </summary>
    private static readonly TimeSpan BatchesTimeout = TimeSpan.FromMinutes( 2 );

    /// <summary>
    /// Read again for every URL, not cached at construction.
    /// </summary>
    private readonly Func<string> _hubUrl;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Defaults to 3 seconds between attempts to reopen the event stream.
    /// </summary>
    private readonly TimeSpan _reconnectDelay;
    /// <summary>
    /// Defaults to 2 minutes; once Follow has gone this long with no events and a reconnect attempt
    /// fails, it gives up.
    /// </summary>
    private readonly TimeSpan _giveUpAfter;
    /// <summary>
    /// Only reported through IsAvailable; no request checks it.
    /// </summary>
    private readonly bool _isAvailable;

    public HubHarvestService( Func<string> hubUrl,
        HttpClient httpClient,
        TimeSpan? reconnectDelay = null,
        TimeSpan? giveUpAfter = null,
        bool isAvailable = true )
    {
        _hubUrl = hubUrl;
        _httpClient = httpClient;
        _reconnectDelay = reconnectDelay ?? TimeSpan.FromSeconds( 3 );
        _giveUpAfter = giveUpAfter ?? TimeSpan.FromMinutes( 2 );
        _isAvailable = isAvailable;
    }

    public bool IsAvailable => _isAvailable;

    private string Device( string deviceIdentifier ) =>
        _hubUrl().TrimEnd( '/' ) + "/v1/devices/" + Uri.EscapeDataString( deviceIdentifier );

    private string Harvest( string deviceIdentifier ) => Device( deviceIdentifier ) + "/harvest";

    public async Task<IReadOnlySet<string>> HarvestableDeviceClasses( CancellationToken cancellationToken )
    {
        using var response = await Send( () => new HttpRequestMessage(
            HttpMethod.Get,
            _hubUrl().TrimEnd( '/' ) + "/v1/device-classes" ),
            RequestTimeout,
            "device classes",
            cancellationToken );

        // A JSON null body becomes an empty list, so the result is an empty set rather than an
        // exception.
        var listing = await response.Content.ReadFromJsonAsync<List<DeviceClassDto>>( Json, cancellationToken )
                      ?? [];

        // Classes with no identifier, null capabilities, or no "harvest" capability (any letter
        // case) are dropped; the set is case-insensitive, so identifiers differing only in case
        // collapse to one entry.
        return listing
            .Where( deviceClass =>
                deviceClass.Identifier is not null &&
                deviceClass.Capabilities?.Contains( "harvest", StringComparer.OrdinalIgnoreCase ) == true )
            .Select( deviceClass => deviceClass.Identifier! )
            .ToHashSet( StringComparer.OrdinalIgnoreCase );
    }

    public async Task<HubHarvestBatchList> GetBatches( string deviceIdentifier, string? address, CancellationToken cancellationToken )
    {
        // The query is appended only when an address is given; an empty string still sends
        // "?address=".
        var url = Harvest( deviceIdentifier ) + "/batches" +
                  ( address is null ? "" : "?address=" + Uri.EscapeDataString( address ) );

        using var response = await Send( () => new HttpRequestMessage( HttpMethod.Get, url ),
            BatchesTimeout,
            "harvest batches",
            cancellationToken );

        // A body that is the JSON literal null becomes an E0 error instead of a null result.
        return await response.Content.ReadFromJsonAsync<HubHarvestBatchList>( Json, cancellationToken )
               ?? throw new ElementsHubException( "E0", "The Elements Hub sent an empty batch list." );
    }

    public async Task<HubLinkSpeed> MeasureLink( string deviceIdentifier, CancellationToken cancellationToken )
    {
        using var response = await Send( () => new HttpRequestMessage(
            HttpMethod.Get,
            Harvest( deviceIdentifier ) + "/link" ),
            BatchesTimeout,
            "link speed",
            cancellationToken );

        return await response.Content.ReadFromJsonAsync<HubLinkSpeed>( Json, cancellationToken )
               ?? throw new ElementsHubException( "E0", "The Elements Hub sent no link measurement." );
    }

    public async Task<string> Start( string deviceIdentifier, HubHarvestStart start, CancellationToken cancellationToken )
    {
        // Each parameter is a name/value pair; output is always "stream", and the other four are
        // sent even when their values are null.
        var parameters = new List<object?>
        {
            new { name = "output",     value = "stream" },
            new { name = "level",      value = start.Level },
            new { name = "measIds",    value = start.MeasIds },
            new { name = "holdings",   value = start.Holdings },
            new { name = "redownload", value = start.Redownload }
        };

        // Address is the only optional parameter and is left out entirely when null.
        if( start.Address is not null )
        {
            parameters.Add( new { name = "address", value = start.Address } );
        }

        // The command's response body is not read; Send has already thrown for a non-success
        // status, so reaching the empty block means the hub accepted it.
        using( await Send( () => new HttpRequestMessage( HttpMethod.Post, Device( deviceIdentifier ) + "/commands" )
        {
            Content = JsonContent.Create( new { command = "harvest", parameters }, null, Json )
        },
            RequestTimeout,
            "start harvest",
            cancellationToken ) )
        {
        }

        // The job id is not in the command response, so it is read from a second request to
        // harvestStatus made after the command succeeds.
        using var status = await Send( () => new HttpRequestMessage(
            HttpMethod.Get,
            Device( deviceIdentifier ) + "/harvestStatus" ),
            RequestTimeout,
            "harvest status",
            cancellationToken );

        var started = await status.Content.ReadFromJsonAsync<JobStatusDto>( Json, cancellationToken );

        // A null status body or a missing identifier both end in the same E0 error.
        return started?.Identifier
               ?? throw new ElementsHubException( "E0", "The Elements Hub started the harvest but reports no harvest job." );
    }

    public async IAsyncEnumerable<HubHarvestEvent> Follow( string deviceIdentifier,
        string jobId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken )
    {
        // Zero means no event has been seen, so Connect sends no Last-Event-ID header; any event
        // at or below this id is treated as a replay.
        long lastId = 0;
        // Timestamp of when progress last stopped arriving; null while events are flowing.
        long? outSince = null;

        for( ; ; )
        {
            var connection = await Connect( deviceIdentifier, jobId, lastId, cancellationToken );

            if( connection is null )
            {
                // The first failed connect starts the clock; with the defaults, a hub that stays
                // down fails every 3 seconds until about 2 minutes have passed, then this throws.
                if( Stopwatch.GetElapsedTime( outSince ??= Stopwatch.GetTimestamp() ) >= _giveUpAfter )
                {
                    throw new ElementsHubException(
                        "unreachable",
                        $"The Elements Hub at {_hubUrl()} stopped sending the harvest's progress." );
                }

                // The delay honours the caller's token, so cancelling while waiting ends the
                // enumeration with OperationCanceledException.
                await Task.Delay( _reconnectDelay, cancellationToken );
                continue;
            }

            using( connection )
            {
                HubHarvestEvent? evt = null;

                while( true )
                {
                    try
                    {
                        // The filter treats I/O and HTTP errors, and cancellations the caller did
                        // not ask for, as a dropped stream to reconnect; a cancellation from the
                        // caller's own token propagates.
                        evt = await ReadEvent( connection.Reader, cancellationToken );
                    }
                    catch( Exception ex ) when( ex is IOException or HttpRequestException
                                                || ex is OperationCanceledException
                                                && !cancellationToken.IsCancellationRequested )
                    {
                        RLog.Warning( "Harvest {JobId}: the event stream dropped, reconnecting: {Message}",
                            jobId,
                            ex.Message );

                        break;
                    }

                    // The server closed the stream without an end event, so the loop reconnects.
                    if( evt is null )
                    {
                        break;
                    }

                    // Any received event, even a replay skipped below, resets the outage clock.
                    outSince = null;

                    // After a reconnect the hub may resend events already yielded; they are
                    // skipped so callers see each id once.
                    if( evt.Id <= lastId )
                    {
                        continue;
                    }

                    lastId = evt.Id;

                    yield return evt;

                    // The end event is yielded before stopping, and leaving through yield break
                    // disposes the connection via the using block.
                    if( evt is HubHarvestEnd )
                    {
                        yield break;
                    }
                }
            }

            // Starts the outage clock after a drop unless it is already running; the give-up check
            // itself runs only when the next Connect returns null.
            outSince ??= Stopwatch.GetTimestamp();

            await Task.Delay( _reconnectDelay, cancellationToken );
        }
    }

    /// <summary>One open event stream, owning the request, the response, and the byte stream.</summary>
    private sealed class EventConnection : IDisposable
    {
        /// <summary>
        /// The request is kept so it is disposed together with the response it produced.
        /// </summary>
        private readonly HttpRequestMessage _request;
        private readonly HttpResponseMessage _response;

        public EventConnection( HttpRequestMessage request, HttpResponseMessage response, StreamReader reader )
        {
            _request = request;
            _response = response;
            Reader = reader;
        }

        public StreamReader Reader { get; }

        /// <summary>
        /// Disposes in reverse order of creation: reader, response, then request.
        /// </summary>
        public void Dispose()
        {
            Reader.Dispose();
            _response.Dispose();
            _request.Dispose();
        }
    }

    /// <summary>
    /// Opens the event stream from <paramref name="lastId" />. Null when the hub cannot be
    /// reached; the caller decides whether to keep waiting.
    /// </summary>
    private async Task<EventConnection?> Connect( string deviceIdentifier,
        string jobId,
        long lastId,
        CancellationToken cancellationToken )
    {
        var request = new HttpRequestMessage(
            HttpMethod.Get,
            Harvest( deviceIdentifier ) + "/events?jobId=" + Uri.EscapeDataString( jobId ) );

        // Set only once an event has been seen, so the hub resends from after that id rather than
        // from the start.
        if( lastId > 0 )
        {
            request.Headers.Add( "Last-Event-ID", lastId.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
        }

        HttpResponseMessage response;

        try
        {
            // ResponseHeadersRead returns as soon as headers arrive so the body can be streamed;
            // no linked timeout is added here, unlike Send.
            response = await _httpClient.SendAsync( request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken );
        }
        catch( HttpRequestException ex )
        {
            request.Dispose();

            RLog.Warning( "Harvest {JobId}: the event stream cannot be opened: {Message}", jobId, ex.Message );

            return null;
        }

        // A reachable hub that refuses the stream is not retried: the error is thrown and the
        // request and response are disposed first.
        if( !response.IsSuccessStatusCode )
        {
            using( request )
            using( response )
            {
                throw await HubError( response, "harvest events", cancellationToken );
            }
        }

        var stream = await response.Content.ReadAsStreamAsync( cancellationToken );

        // Ownership of the request, response and stream passes to the connection, which Follow
        // disposes.
        return new EventConnection( request, response, new StreamReader( stream ) );
    }

    /// <summary>One SSE event, or null when the stream ends.</summary>
    private static async Task<HubHarvestEvent?> ReadEvent( StreamReader reader, CancellationToken cancellationToken )
    {
        // Fields accumulate across lines and form one event only when a blank line ends it.
        long? id = null;
        string? type = null;
        string? data = null;

        while( await reader.ReadLineAsync( cancellationToken ) is { } line )
        {
            // A blank line dispatches the pending event; comment lines starting with ':' fall into
            // the empty branch below and are ignored.
            if( line.Length == 0 )
            {
                // An event missing any of id, type or data is discarded; so is one ParseOrSkip
                // rejects, and reading continues with the next event.
                if( data is not null && id is not null && type is not null )
                {
                    var evt = ParseOrSkip( id.Value, type, data );

                    if( evt is not null )
                    {
                        return evt;
                    }
                }

                id = null;
                type = null;
                data = null;
            }
            else if( line.StartsWith( ':' ) )
            {
            }
            else if( line.StartsWith( "id:", StringComparison.Ordinal ) &&
                     long.TryParse( line[ 3.. ].Trim(), out var parsedId ) )
            {
                // An id line that does not parse as a number matches no later branch and is
                // ignored, keeping any earlier id.
                id = parsedId;
            }
            else if( line.StartsWith( "event:", StringComparison.Ordinal ) )
            {
                type = line[ 6.. ].Trim();
            }
            else if( line.StartsWith( "data:", StringComparison.Ordinal ) )
            {
                // A later data line replaces an earlier one, so a multi-line payload keeps only
                // its last line; Trim accepts both "data:x" and "data: x".
                data = line[ 5.. ].Trim();
            }
        }

        // End of stream discards any partly read event.
        return null;
    }

    /// <summary>
    /// A registered event type whose payload this build cannot read. The event is dropped,
    /// not fatal: a hub that grows a field, or ships a client of a later contract version,
    /// must not cost this client its whole run. An UNKNOWN type is already dropped by the
    /// switch; this is the same rule for a KNOWN type whose payload has drifted.
    /// </summary>
    internal static HubHarvestEvent? ParseOrSkip( long id, string type, string data )
    {
        // Only JsonException is caught; a malformed payload for a known type costs one event, not
        // the whole harvest.
        try
        {
            return Parse( id, type, data );
        }
        catch( JsonException ex )
        {
            RLog.Warning( "Harvest event {Id} ({Type}) is skipped, it could not be read: {Message}",
                id,
                type,
                ex.Message );

            return null;
        }
    }

    private static HubHarvestEvent? Parse( long id, string type, string data )
    {
        // Type names are matched case-sensitively, so "Progress" falls to the default branch.
        switch( type )
        {
            case "progress":
            {
                var p = JsonSerializer.Deserialize<ProgressDto>( data, Json )!;

                return new HubHarvestProgress( id,
                    p.MeasurementsInManifest,
                    p.MeasurementsAlreadyHeld,
                    p.MeasurementsHarvested,
                    p.MeasurementsHashPending,
                    p.MeasurementsFailed,
                    p.MeasurementsAnnounced,
                    p.MeasurementsFetched,
                    p.BytesDownloaded,
                    p.Progress,
                    p.CurrentMeasurement,
                    p.ProgressLabel );
            }

            case "measurement":
            {
                var r = JsonSerializer.Deserialize<ReadyDto>( data, Json )!;

                return new HubHarvestReady( id, r.MeasId, r.Level, r.SourceIdentifier, r.Size, r.Batch, r.Count, r.Timestamp, r.UpgradeFrom );
            }

            case "failed":
            {
                var f = JsonSerializer.Deserialize<FailedDto>( data, Json )!;

                // A missing code becomes "failed" and a missing reason becomes an empty string.
                return new HubHarvestFailed( id, f.MeasId, f.Code ?? "failed", f.Reason ?? "" );
            }

            case "end":
            {
                var e = JsonSerializer.Deserialize<JobStatusDto>( data, Json )!;

                // An end event without a status is reported as "failed".
                return new HubHarvestEnd( id, e.Status ?? "failed", e.ErrorCode, e.ErrorMessage );
            }

            // An event type added after this build; it is ignored, not fatal (contract).
            default:
                return null;
        }
    }

    /// <summary>
    /// The body is already buffered inside Send, so the two-minute FetchTimeout covers the whole
    /// download.
    /// </summary>
    public async Task<byte[]> Fetch( string deviceIdentifier, string jobId, string measId, CancellationToken cancellationToken )
    {
        using var response = await Send( () => new HttpRequestMessage( HttpMethod.Get, Delivery( deviceIdentifier, jobId, measId ) ),
            FetchTimeout,
            "fetch harvested measurement",
            cancellationToken );

        return await response.Content.ReadAsByteArrayAsync( cancellationToken );
    }

    /// <summary>
    /// Confirming deletes the delivery on the hub, using the same URL Fetch reads.
    /// </summary>
    public async Task Confirm( string deviceIdentifier, string jobId, string measId, CancellationToken cancellationToken )
    {
        using( await Send( () => new HttpRequestMessage( HttpMethod.Delete,
                   Delivery( deviceIdentifier, jobId, measId ) ),
            RequestTimeout,
            "confirm harvested measurement",
            cancellationToken ) )
        {
        }
    }

    /// <summary>
    /// Cancel is sent per device, not per job, with an empty parameter array.
    /// </summary>
    public async Task Cancel( string deviceIdentifier, CancellationToken cancellationToken )
    {
        using( await Send( () => new HttpRequestMessage( HttpMethod.Post, Device( deviceIdentifier ) + "/commands" )
        {
            Content = JsonContent.Create( new { command = "cancel-harvest", parameters = Array.Empty<object>() }, null, Json )
        },
            RequestTimeout,
            "cancel harvest",
            cancellationToken ) )
        {
        }
    }

    /// <summary>
    /// The measurement id is escaped as a path segment and the job id as a query value.
    /// </summary>
    private string Delivery( string deviceIdentifier, string jobId, string measId ) =>
        $"{Harvest( deviceIdentifier )}/deliveries/{Uri.EscapeDataString( measId )}?jobId={Uri.EscapeDataString( jobId )}";

    private async Task<HttpResponseMessage> Send( Func<HttpRequestMessage> createRequest,
        TimeSpan timeout,
        string operation,
        CancellationToken cancellationToken )
    {
        // Linked so either the caller's token or the timeout cancels the request.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource( cancellationToken );

        cts.CancelAfter( timeout );

        // Taking a factory lets Send own and dispose the request it sends.
        using var request = createRequest();

        HttpResponseMessage response;

        try
        {
            response = await _httpClient.SendAsync( request, cts.Token );
        }
        catch( HttpRequestException ex )
        {
            throw new ElementsHubException( "unreachable",
                $"The Elements Hub at {_hubUrl()} is not reachable ({operation}): {ex.Message}",
                ex.Message,
                inner: ex );
        }
        catch( OperationCanceledException ) when( !cancellationToken.IsCancellationRequested )
        {
            // N0 formats whole seconds, so RequestTimeout reads "30 s" and FetchTimeout "120 s".
            throw new TimeoutException( $"The Elements Hub did not respond within {timeout.TotalSeconds:N0} s ({operation})." );
        }

        if( response.IsSuccessStatusCode )
        {
            return response;
        }

        // The refused response is disposed after HubError has read its body.
        using( response )
        {
            throw await HubError( response, operation, cancellationToken );
        }
    }

    /// <summary>
    /// Builds the error for a refused request; the body is read as text so it can still serve as
    /// detail when it is not JSON.
    /// </summary>
    private static async Task<ElementsHubException> HubError( HttpResponseMessage response,
        string operation,
        CancellationToken cancellationToken )
    {
        var body = await response.Content.ReadAsStringAsync( cancellationToken );

        try
        {
            var error = JsonSerializer.Deserialize<ErrorDto>( body, Json );

            if( error?.Message is { Length: > 0 } )
            {
                // A JSON error with a message but no errorCode falls back to the status, e.g.
                // "HTTP 404: " followed by the message.
                var code = string.IsNullOrWhiteSpace( error.ErrorCode ) ? $"HTTP {(int)response.StatusCode}" : error.ErrorCode;

                return new ElementsHubException( code,
                    code + ": " + error.Message,
                    error.Message,
                    statusCode: response.StatusCode );
            }
        }
        catch( JsonException )
        {
        }

        // Reached when the body is not JSON or has no message; a 503 with a plain-text body during
        // "harvest status" reads "HTTP 503: the Elements Hub refused harvest status.", with the
        // raw body kept as detail.
        var fallback = $"HTTP {(int)response.StatusCode}";

        return new ElementsHubException( fallback,
            fallback + ": the Elements Hub refused " + operation + ".",
            body,
            statusCode: response.StatusCode );
    }

    /// <summary>
    /// Private shapes of the hub's JSON, bound through the Web serializer options above.
    /// </summary>
    private sealed record ErrorDto( string? ErrorCode, string? Message );

    private sealed record DeviceClassDto( string? Identifier, IReadOnlyList<string>? Capabilities );

    private sealed record JobStatusDto( string? Identifier, string? Status, string? ErrorCode, string? ErrorMessage );

    /// <summary>
    /// Size, Batch and Count are not nullable, so a field missing from the JSON reads as 0.
    /// </summary>
    private sealed record ReadyDto(
        string? MeasId,
        string? Level,
        string? SourceIdentifier,
        long Size,
        int Batch,
        int Count,
        string? Timestamp,
        string? UpgradeFrom );

    private sealed record FailedDto( string? MeasId, string? Code, string? Reason );

    /// <summary>
    /// Only MeasurementsInManifest and Progress can stay null when absent; the other counters read
    /// as 0.
    /// </summary>
    private sealed record ProgressDto(
        int? MeasurementsInManifest,
        int MeasurementsAlreadyHeld,
        int MeasurementsHarvested,
        int MeasurementsHashPending,
        int MeasurementsFailed,
        int MeasurementsAnnounced,
        int MeasurementsFetched,
        long BytesDownloaded,
        double? Progress,
        string? CurrentMeasurement,
        string? ProgressLabel );
}
