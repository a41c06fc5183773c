using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.ElementsHub.Business.MeasurementRuns;
using Jalsavo.ElementsHub.Endpoints.MeasurementRuns.Satellite;

namespace Jalsavo.ElementsHub.Endpoints.MeasurementRuns;

/// <summary>
/// Routes of the per device measurement run API.
/// </summary>
[ApiController]
[ApiVersion("1.0")]
[Route("v{version:apiVersion}/devices/{deviceId}/measurement-runs")]
[Tags("MeasurementRuns")]
public class MeasurementRunsV1Controller(IMeasurementRunService runService) : ControllerBase {
    private readonly IMeasurementRunService _runService = runService;

    /// <summary>
    /// How long the event stream may stay silent before a keep alive comment is written.
    /// </summary>
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Starts a measurement run on the device.
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(MeasurementRunStatus), StatusCodes.Status202Accepted, "application/json")]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status400BadRequest, "application/json")]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status403Forbidden, "application/json")]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status404NotFound, "application/json")]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status409Conflict, "application/json")]
    [Log]
#pragma warning disable 1591
    public async Task<ActionResult<MeasurementRunStatus>> StartMeasurementRun(string deviceId, StartMeasurementRunRequestV1Dto request) {
#pragma warning restore 1591
        (var status, var refusal) = await _runService.Start(deviceId, request.ToSettings());
        return refusal != null
            ? refusal.ToActionResult()
            : AcceptedAtAction(nameof(GetMeasurementRun), new { deviceId, runId = status.Identifier, version = "1.0" }, status);
    }

    /// <summary>
    /// Lists the measurement runs known for the device.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(IEnumerable<MeasurementRunStatus>), StatusCodes.Status200OK, "application/json")]
    [Log]
#pragma warning disable 1591
    public ActionResult<IEnumerable<MeasurementRunStatus>> GetMeasurementRuns(string deviceId) {
#pragma warning restore 1591
        return Ok(_runService.List(deviceId));
    }

    /// <summary>
    /// The status of a measurement run.
    /// </summary>
    [HttpGet("{runId}")]
    [ProducesResponseType(typeof(MeasurementRunStatus), StatusCodes.Status200OK, "application/json")]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status404NotFound, "application/json")]
    [Log]
#pragma warning disable 1591
    public ActionResult<MeasurementRunStatus> GetMeasurementRun(string deviceId, string runId) {
#pragma warning restore 1591
        MeasurementRunStatus status = _runService.Get(deviceId, runId);
        return status != null ? Ok(status) : RunNotFound(deviceId, runId);
    }

    /// <summary>
    /// Asks the device to cancel the measurement run.
    /// </summary>
    [HttpDelete("{runId}")]
    [ProducesResponseType(typeof(MeasurementRunStatus), StatusCodes.Status200OK, "application/json")]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status404NotFound, "application/json")]
    [Log]
#pragma warning disable 1591
    public ActionResult<MeasurementRunStatus> StopMeasurementRun(string deviceId, string runId) {
#pragma warning restore 1591
        MeasurementRunStatus status = _runService.Stop(deviceId, runId);
        return status != null ? Ok(status) : RunNotFound(deviceId, runId);
    }

    /// <summary>
    /// The events of a run, as server sent events.
    /// </summary>
    /// <remarks>
    /// One block per event: its <c>id</c>, its <c>event</c> the kind, its <c>data</c> one line of JSON.
    /// The consumer answers with <c>Last-Event-ID</c> (or <paramref name="after"/>, for a client which
    /// cannot set that header on a stream) to pick up where it disconnected.
    /// </remarks>
    [HttpGet("{runId}/events")]
    [Produces("text/event-stream")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status404NotFound, "application/json")]
#pragma warning disable 1591
    public async Task StreamMeasurementRunEvents(string deviceId, string runId, [FromQuery] long? after, CancellationToken cancellationToken = default) {
#pragma warning restore 1591
        // The Last-Event-ID header wins over the after query value; a header that does not parse
        // as a number falls back to after, and with neither the stream starts from 0.
        long resumeFrom = Request.Headers.TryGetValue("Last-Event-ID", out var lastEventId) && long.TryParse(lastEventId, out long headerValue)
            ? headerValue
            : after ?? 0;

        // A null sequence, not an empty one, means the run is unknown; it is checked before any
        // header or body is written so the 404 can still be sent as JSON.
        IAsyncEnumerable<StoredMeasurementRunEvent> events = _runService.ReadEvents(deviceId, runId, resumeFrom, cancellationToken);
        if (events is null) {
            await RunNotFound(deviceId, runId).ExecuteResultAsync(ControllerContext);
            return;
        }

        // These headers must be set before the first flush below, which commits the response;
        // X-Accel-Buffering asks a buffering reverse proxy to pass each event through at once.
        Response.ContentType = "text/event-stream";
        Response.Headers.Append("Cache-Control", "no-cache");
        Response.Headers.Append("Connection", "keep-alive");
        Response.Headers.Append("X-Accel-Buffering", "no");

        try {
            // Flushing the empty body sends the headers right away, so the consumer sees the
            // stream open even when no event is ready yet.
            await Response.Body.FlushAsync(cancellationToken);
            await using IAsyncEnumerator<StoredMeasurementRunEvent> enumerator = events.GetAsyncEnumerator(cancellationToken);
            // The pending MoveNext task is kept across loop turns: a keep alive tick must not
            // start a second MoveNextAsync while one is still running on the same enumerator.
            Task<bool> moveNext = enumerator.MoveNextAsync().AsTask();
            while (true) {
                // The events take time when the run is still measuring: a comment is the keep alive, so
                // a proxy in between neither times the connection out nor buffers it away.
                Task first = await Task.WhenAny(moveNext, Task.Delay(KeepAliveInterval, cancellationToken));
                // The delay won the race, so only the comment is written and the same moveNext is
                // awaited again on the next turn. A line starting with a colon is ignored by event
                // stream consumers.
                if (!ReferenceEquals(first, moveNext)) {
                    await Response.WriteAsync(": keep-alive\n\n", cancellationToken);
                    await Response.Body.FlushAsync(cancellationToken);
                    continue;
                }

                // False means the run's events are exhausted, which ends the response normally.
                if (!await moveNext) {
                    break;
                }

                StoredMeasurementRunEvent @event = enumerator.Current;
                // The data field is written as one line, so DataJson is expected to hold no
                // newline; a newline inside it would split the event into broken fields.
                await Response.WriteAsync($"id: {@event.Id}\nevent: {@event.Type}\ndata: {@event.DataJson}\n\n", cancellationToken);
                await Response.Body.FlushAsync(cancellationToken);
                // The next read is started only after the current event has been written and
                // flushed, so events are sent in the order the enumerator yields them.
                moveNext = enumerator.MoveNextAsync().AsTask();
            }
        }
        catch (OperationCanceledException) {
            // The consumer disconnected: a later Last-Event-ID resumes the stream.
        }
    }

    /// <summary>
    /// The sequences of the measurement readings of the run which are waiting to be fetched.
    /// </summary>
    [HttpGet("{runId}/deliveries")]
    [ProducesResponseType(typeof(IEnumerable<long>), StatusCodes.Status200OK, "application/json")]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status404NotFound, "application/json")]
    public ActionResult<IEnumerable<long>> GetMeasurementRunDeliveries(string deviceId, string runId) {
        IReadOnlyList<long> sequences = _runService.PendingDeliveries(deviceId, runId);
        return sequences != null ? Ok(sequences) : RunNotFound(deviceId, runId);
    }

    /// <summary>
    /// The measurement reading of the run with the given sequence, as a serialized measurement run of
    /// the device SDK.
    /// </summary>
    /// <remarks>
    /// A reading which is not waiting to be fetched is answered with an error 89.
    /// </remarks>
    [HttpGet("{runId}/deliveries/{sequence:long}")]
    [ProducesResponseType(typeof(FileContentResult), StatusCodes.Status200OK, "application/octet-stream")]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status404NotFound, "application/json")]
    public IActionResult GetMeasurementRunDelivery(string deviceId, string runId, long sequence) {
        // The run is looked up first so an unknown run is answered with error 87 and only a
        // missing reading of a known run with error 89.
        MeasurementRunStatus status = _runService.Get(deviceId, runId);
        if (status is null) {
            return RunNotFound(deviceId, runId);
        }

        // A null result covers a reading that failed, was confirmed already or never existed; all
        // of these are answered the same way.
        byte[] data = _runService.GetDelivery(deviceId, runId, sequence);
        return data != null
            ? File(data, "application/octet-stream", $"{runId}-{sequence:D8}.rae")
            : DeliveryNotFound(runId, sequence);
    }

    /// <summary>
    /// Confirms that the measurement reading of the run with the given sequence was fetched.
    /// </summary>
    [HttpDelete("{runId}/deliveries/{sequence:long}")]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK, "application/json")]
    [ProducesResponseType(typeof(ErrorInfo), StatusCodes.Status404NotFound, "application/json")]
    public ActionResult<bool> ConfirmMeasurementRunDelivery(string deviceId, string runId, long sequence) {
        MeasurementRunStatus status = _runService.Get(deviceId, runId);
        if (status is null) {
            return RunNotFound(deviceId, runId);
        }

        // False, such as for a reading confirmed already, is answered with error 89 rather than
        // 200, so a repeated confirm is reported as not found.
        return _runService.ConfirmDelivery(deviceId, runId, sequence)
            ? Ok(true)
            : DeliveryNotFound(runId, sequence);
    }

    /// <summary>
    /// The device identifier is lowercased only in the message text; it is passed to the service as
    /// received.
    /// </summary>
    private static ApiNotFound RunNotFound(string deviceId, string runId)
        => new(ErrorCodes.E87MeasurementRunNotFound, $"The measurement run \"{runId}\" was not found for the device \"{deviceId.ToLowerInvariant()}\".");

    private static ApiNotFound DeliveryNotFound(string runId, long sequence)
        => new(ErrorCodes.E89MeasurementRunDeliveryNotFound, $"Reading {sequence} of the measurement run \"{runId}\" is not waiting to be fetched: it failed, was confirmed already, or does not exist.");
}
