/*
 * Streams a connected device's measurements to an HTTP client as Server-Sent Events. It first
 * checks that the device exists and writes a JSON 404 if it does not. Otherwise it sends the SSE
 * headers, reads Last-Event-ID for replay and pulls entries from the measurement event log. Each
 * entry is exported to a compressed binary RAE payload, base64-encoded inside JSON and sent with
 * the log entry's id as the SSE id. Keep-alive comments fill idle gaps, the end of the log
 * produces an "end" event, and failures become "error" events.
 */
using System.Net.Mime;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.Factories;
using Jalsavo.ElementsHub.Business.Devices;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Definitions;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Porter.Business;
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.SeltaVex.Helpers;
using StringValues = Microsoft.Extensions.Primitives.StringValues;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices;

/// <summary>
/// Provides a live stream of measurements as Server-Sent Events.
/// </summary>
[ApiController]
[ApiVersion("1.0")]
[Tags("Measurements")]
[Route("v{version:apiVersion}/devices/{deviceId}/measurements")]
public class ConnectedDevicesMeasurementStreamV1Controller(IDevicesService deviceService, MeasurementEventLog measurementLog) : ControllerBase
{
    /// <summary>
    /// Longest idle gap before a keep-alive comment is written; when it elapses, the pending read
    /// from the log keeps running.
    /// </summary>
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(15);
    private readonly IDevicesService _deviceService = deviceService;
    private readonly MeasurementEventLog _measurementLog = measurementLog;

    /// <summary>
    /// Streams measurements for the specified device as Server-Sent Events.
    /// </summary>
    /// <param name="deviceId">The connected device identifier.</param>
    /// <param name="cancellationToken">The request cancellation token.</param>
    /// <returns>A stream of <c>measurement</c> events until the device disconnects.</returns>
    [HttpGet("stream")]
    [Produces(MediaTypeNames.Text.EventStream)]
    [ProducesResponseType(200)]
    [ProducesResponseType(typeof(ErrorInfo), 404, "application/json")]
    public async Task StreamMeasurements(string deviceId, CancellationToken cancellationToken = default)
    {
        var lowerDeviceId = deviceId.ToLowerInvariant();
        var device = _deviceService.GetConnectedDevice(lowerDeviceId);

        if (device is null)
        {
            // The action returns a plain Task and writes to Response itself, so the status and
            // content type must be set before the JSON body is written.
            Response.StatusCode = StatusCodes.Status404NotFound;
            Response.ContentType = MediaTypeNames.Application.Json;

            await Response.WriteAsJsonAsync(
                new ErrorInfo
                {
                    ErrorCode = ErrorCodes.E5ConnectedDeviceNotFound.ExtractErrorNumber(),
                    Message = $"Connected device \"{lowerDeviceId}\" not found.",
                    HttpStatusCode = StatusCodes.Status404NotFound
                },
                cancellationToken);

            return;
        }

        // These headers must be set before the flush below commits the response; after that they
        // can no longer change.
        Response.ContentType = "text/event-stream";
        Response.Headers.Append("Cache-Control", "no-cache");
        Response.Headers.Append("Connection", "keep-alive");

        try
        {
            // Write headers immediately so EventSource reports the stream as open. ASP.NET Core only commits the response (sends headers) on the first body write, so a connection with no buffered measurements would otherwise stay pending until the first event arrives or the keep-alive interval elapses.
            await Response.Body.FlushAsync(cancellationToken);

            // A reconnecting EventSource sends the last id it received. If that value parses as an
            // integer it is passed to the log as the replay point; a missing or non-numeric header
            // gives null.
            long? replayFromId = long.TryParse(Request.Headers["Last-Event-ID"].ToString(), global::System.Globalization.NumberStyles.Integer, global::System.Globalization.CultureInfo.InvariantCulture, out var lastEventId) ? lastEventId : null;

            var measurements = _measurementLog
                .Stream(lowerDeviceId, replayFromId, cancellationToken)
                .GetAsyncEnumerator(cancellationToken);

            try
            {
                // One MoveNext task is kept across loop turns. When the keep-alive delay wins, the
                // same pending task is awaited again, so a second MoveNextAsync is never started
                // while one is still in flight.
                var moveNext = measurements.MoveNextAsync().AsTask();

                for (; ; )
                {
                    var completed = await Task.WhenAny(moveNext, Task.Delay(KeepAliveInterval, cancellationToken));

                    if (completed != moveNext)
                    {
                        // Emit an SSE comment so proxies and EventSource do not time out.
                        await Response.WriteAsync(": keep-alive\n\n", cancellationToken);
                        await Response.Body.FlushAsync(cancellationToken);
                        continue;
                    }

                    // The task has already completed; awaiting it rethrows any failure from the
                    // log so the catch blocks below can handle it.
                    var hasNext = await moveNext;

                    if (!hasNext)
                    {
                        // The log ending the sequence is reported to the client as a device
                        // disconnection.
                        await Response.WriteAsync("event: end\ndata: {\"reason\":\"deviceDisconnected\"}\n\n", cancellationToken);
                        await Response.Body.FlushAsync(cancellationToken);
                        break;
                    }

                    var component = measurements.Current.Component;

                    // The id line comes first so the client's Last-Event-ID matches the log id on
                    // reconnect. If the export fails, the id prefixes the returned error event
                    // instead, and the client still records it.
                    var eventBuilder = $"id: {measurements.Current.Id}\n";
                    eventBuilder += await BuildMeasurementEvent(component);

                    await Response.WriteAsync(eventBuilder, cancellationToken);
                    await Response.Body.FlushAsync(cancellationToken);

                    // The next read starts only after the current event has been flushed, so
                    // events are written one at a time and in log order.
                    moveNext = measurements.MoveNextAsync().AsTask();
                }
            }
            finally
            {
                // The enumerator is disposed on every exit path, including cancellation and
                // exceptions.
                await measurements.DisposeAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Client disconnected.
        }
        catch (DeviceException ex)
        {
            // The message is JSON-serialized so that quotes and control characters are escaped
            // inside the hand-built payload.
            await WriteErrorEvent($"{{\"errorCode\":\"{ex.ErrorCode}\",\"message\":{JsonSerializer.Serialize(ex.Message)}}}", cancellationToken);
        }
        catch (Exception ex)
        {
            await WriteErrorEvent($"{{\"message\":{JsonSerializer.Serialize(ex.Message)}}}", cancellationToken);
        }
    }

    private async Task WriteErrorEvent(string jsonPayload, CancellationToken cancellationToken)
    {
        // A cancelled request means the client has gone, so nothing is written.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Headers have usually been sent with status 200 by this point, so failures are
            // reported in-band as an SSE event named "error".
            var payload = $"event: error\ndata: {jsonPayload}\n\n";
            await Response.WriteAsync(payload, cancellationToken);
            await Response.Body.FlushAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Client disconnected.
        }
    }

    private static async Task<string> BuildMeasurementEvent(MeasurementComponent measurementComponent)
    {
        // The component is wrapped with metadata that carries only its source identifier.
        var tuple = new MeasurementComponentMetaTuple()
        {
            Meta = new MeasurementMeta
            {
                SourceIdentifier = measurementComponent.SourceIdentifier
            },
            Component = measurementComponent,
        };

        var exportOptions = new RaeBinaryExportOptions()
        {
            Language = "en-US",
            IncludeFiles = true,
            CompressionLevel = ExportCompressionLevel.Balanced
        };

        var raeFileExporter = new RaeFileExporter();
        var exportTask = raeFileExporter.ExportMeasurementsToByteArray([tuple], exportOptions);
        var (exportResults, bytes) = await exportTask;

        // Any unsuccessful result turns the whole event into an error event; a null Exception
        // leaves the text after the colon empty.
        var failedResult = exportResults.FirstOrDefault(result => !result.Successful);

        if (failedResult is not null)
        {
            var failedMessage = JsonSerializer.Serialize($"The RAE payload could not be created: {failedResult.Exception?.Message}");

            return $"event: error\ndata: {{\"message\":{failedMessage}}}\n\n";
        }

        // The JSON carries the component identifier, a fixed export type, the UTC export time and
        // the RAE bytes as base64, and SseEventJson.Options controls its formatting.
        var serializedData = JsonSerializer.Serialize(
            new
            {
                measurementPackageIdentity = measurementComponent.Identifier,
                exportOptionsType = "raeBinary",
                exportedAt = DateTimeOffset.UtcNow,
                fileBytes = Convert.ToBase64String(bytes),
            },
            SseEventJson.Options);

        // The payload is sent as a single data line, which relies on the serialized JSON
        // containing no line breaks.
        return $"data: {serializedData}\n\n";
    }
}
