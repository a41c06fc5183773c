using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Base.Factories;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Tams.Business.Errors;
using Jalsavo.Sdk.Devices.Tams.Business.Harvest;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices;

/// <summary>
/// TAMS harvest on the ElementsHub API.
/// </summary>
[ApiController]
[ApiVersion("1.0")]
[Tags("TamsHarvest")]
[Route("v{version:apiVersion}/devices/{deviceId}/harvest")]
public class TamsHarvestV1Controller : ControllerBase
{
    private readonly IDevicesService devicesService;

    public TamsHarvestV1Controller(IDevicesService deviceService)
    {
        this.devicesService = deviceService;
    }

    /// <summary>
    /// Lists the harvest batches logged on the device.
    /// </summary>
    /// <param name="address">Measurement-log address to read.</param>
    [HttpGet("batches")]
    [ProducesResponseType(typeof(TamsHarvestBatchList), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status404NotFound)]
    [Log]
    public async Task<ActionResult<TamsHarvestBatchList>> GetHarvestBatches(
        string deviceId,
        [FromQuery] string address,
        CancellationToken cancellationToken)
    {
        TamsHarvestBatchList list = await this.Harvest(deviceId).ListBatches(address, cancellationToken);

        return Ok(list);
    }

    /// <summary>
    /// Reports the fast-link probe result for the given address.
    /// </summary>
    /// <param name="address">Network address the client can reach the harvest from.</param>
    /// <param name="preferWired">Prefer a working wired link over a wireless one.</param>
    [HttpGet("link")]
    [ProducesResponseType(typeof(TamsLinkProbe), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status404NotFound)]
    [Log]
    public async Task<ActionResult<TamsLinkProbe>> GetHarvestLink(
        string deviceId,
        [FromQuery] string address,
        [FromQuery] bool preferWired = true,
        CancellationToken cancellationToken = default)
    {
        TamsLinkProbe probe = await this.Harvest(deviceId).ProbeLink(address, preferWired, cancellationToken);

        return Ok(probe);
    }

    /// <summary>
    /// Streams past events, then live ones — each an SSE (<c>text/event-stream</c>)
    /// message with an <c>id</c> and a named <c>event</c>. Correlate to the
    /// harvest by the <c>X-Harvest-Job</c> response header. Reconnect with
    /// <c>after</c> or <c>Last-Event-ID</c> to resume.
    /// </summary>
    /// <param name="jobId">
    /// Harvest to stream; omit to stream the current one.
    /// </param>
    /// <param name="after">Resume after this event id (or via <c>Last-Event-ID</c>).</param>
    [HttpGet("events")]
    [Produces("text/event-stream")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status404NotFound)]
    public async Task StreamHarvestEvents(
        string deviceId,
        [FromQuery] string? jobId,
        [FromQuery] long? after,
        CancellationToken cancellationToken = default)
    {
        TamsHarvestCommands har = this.Harvest(deviceId);
        HarvestJobSnapshot snap = har.FindStreamJob(jobId);
        // A Last-Event-ID header that parses as a number wins over the after query value; with
        // neither, the stream starts from id 0.
        long fromId = this.Request.Headers.TryGetValue("Last-Event-ID", out Microsoft.Extensions.Primitives.StringValues lei) && long.TryParse((string?)lei, out long leid) ? leid : after ?? 0;

        // The job is resolved and the event source opened before any header is written, so an
        // unknown device or job can still fail with a normal 404 instead of a half-sent stream.
        IAsyncEnumerable<HarvestEvent> events = har.ReadEvents(snap.Identifier, fromId, cancellationToken);

        this.Response.ContentType = "text/event-stream";
        this.Response.Headers.Append("Cache-Control", "no-cache");
        this.Response.Headers.Append("Connection", "keep-alive");
        this.Response.Headers.Append("X-Harvest-Job", snap.Identifier);

        try
        {
            // Flushing once sends the headers right away, so the client sees the stream open and
            // reads X-Harvest-Job before the first event arrives.
            await this.Response.Body.FlushAsync(cancellationToken);

            await using IAsyncEnumerator<HarvestEvent> e = events.GetAsyncEnumerator(cancellationToken);
            // One pending MoveNextAsync is kept across loop turns; a timeout only adds a
            // keep-alive and waits on the same task again, so no second MoveNextAsync is started
            // while one is still running.
            Task<bool> next = e.MoveNextAsync().AsTask();

            while (true)
            {
                // The delay is bound to the request token, so a client disconnect ends the wait
                // with OperationCanceledException, which the catch below swallows.
                Task completed = await Task.WhenAny(next, Task.Delay(KeepAliveInterval, cancellationToken));

                // Lines starting with a colon are SSE comments that clients ignore; they only keep
                // traffic flowing on an idle connection.
                if (completed != next)
                {
                    await this.Response.WriteAsync(": keep-alive\n\n", cancellationToken);
                    await this.Response.Body.FlushAsync(cancellationToken);
                    continue;
                }

                // False means the event source has ended, which closes the stream normally.
                if (!await next)
                {
                    break;
                }

                HarvestEvent ev = e.Current;
                // Serializing against the runtime type writes the concrete event's own properties
                // rather than only those of the declared type.
                string data = JsonSerializer.Serialize(ev.Data, ev.Data.GetType(), SseEventJson.Options);
                // The payload is JSON written on one data line, and the blank line ends the
                // message; ev.Id is what a reconnecting client sends back as Last-Event-ID.
                await this.Response.WriteAsync($"id: {ev.Id}\nevent: {ev.Type}\ndata: {data}\n\n", cancellationToken);
                await this.Response.Body.FlushAsync(cancellationToken);

                next = e.MoveNextAsync().AsTask();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Downloads one staged raw <c>*.rae</c> of a harvest job.
    /// </summary>
    /// <param name="jobId">Harvest job holding the delivery.</param>
    /// <param name="measId">Measurement id to download.</param>
    [HttpGet("deliveries/{measId}")]
    [ProducesResponseType(typeof(FileContentResult), StatusCodes.Status200OK, "application/octet-stream")]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status404NotFound)]
    [Log]
    public IActionResult GetHarvestDelivery(
        string deviceId,
        string measId,
        [FromQuery] string? jobId)
    {
        TamsHarvestCommands har = this.Harvest(deviceId);
        // Without jobId the same job lookup as the event stream is used, so a download matches the
        // X-Harvest-Job the stream reported.
        HarvestJobSnapshot snap = har.FindStreamJob(jobId);
        HarvestDelivery delivery = har.GetDelivery(snap.Identifier, measId);

        // Correlation is carried as headers because the body is the raw *.rae.
        this.Response.Headers.Append("X-Harvest-Job", snap.Identifier);
        this.Response.Headers.Append("X-Harvest-Level", delivery.Level.ToLowerCamelCase());
        this.Response.Headers.Append("X-Source-Identifier", delivery.SourceIdentifier);

        return this.File(delivery.Rae, "application/octet-stream", delivery.MeasId + ".rae");
    }

    /// <summary>
    /// Confirms one staged delivery as received.
    /// </summary>
    /// <param name="jobId">Harvest job holding the delivery.</param>
    /// <param name="measId">Measurement id to confirm.</param>
    [HttpDelete("deliveries/{measId}")]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status404NotFound)]
    [Log]
    public ActionResult<bool> ConfirmHarvestDelivery(
        string deviceId,
        string measId,
        [FromQuery] string? jobId)
    {
        TamsHarvestCommands har = this.Harvest(deviceId);
        HarvestJobSnapshot snap = har.FindStreamJob(jobId);
        // Any failure to confirm is expected to throw; this action itself only ever answers true.
        har.ConfirmDelivery(snap.Identifier, measId);

        return this.Ok(true);
    }

    /// <summary>
    /// Resolves the connected device and returns its TAMS harvest commands;
    /// a non-TAMS device is refused.
    /// </summary>
    private TamsHarvestCommands Harvest(string deviceId)
    {
        // Device ids are lowercased before lookup, so the route segment matches in any case.
        string id = deviceId.ToLowerInvariant();

        ConnectedDevice device = this.devicesService.GetConnectedDevice(id)
            ?? throw new DeviceCommunicationException(Jalsavo.SeltaVex.Helpers.ErrorHelpers.ExtractErrorNumber(Jalsavo.ElementsHub.Business.Errors.ErrorCodes.E5ConnectedDeviceNotFound), $"Connected device \"{id}\" not found.", ExceptionCategory.NotFound);

        // A device that is connected but not a TAMS instrument is also reported as not found, not
        // as a bad request.
        if (device is not ITamsHarvestDevice harvestDevice)
        {
            throw new DeviceCommunicationException(
                Jalsavo.SeltaVex.Helpers.ErrorHelpers.ExtractErrorNumber(Jalsavo.Sdk.Devices.Tams.Business.Errors.ErrorCodes.E1InstrumentNotFound),
                $"Connected device \"{id}\" is not a TAMS instrument, so it has no harvest.",
                ExceptionCategory.NotFound);
        }

        return harvestDevice.GetHarvestCommands();
    }

    // How often the stream emits a `: keep-alive` comment (SSE keep-alive
    // convention) when nothing new arrived, so idle connections are not dropped.
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(15);
}
