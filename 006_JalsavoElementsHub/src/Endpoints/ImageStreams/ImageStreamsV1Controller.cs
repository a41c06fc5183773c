/*
 * Manages the image streams of one device over a versioned REST route: it starts, configures,
 * stops and lists streams, and it serves single snapshots, overlay JSON, live readouts and a
 * server-sent event feed of images. Each action lowercases the device id first, so all service
 * lookups use one casing. The start, snapshot, overlay and readout actions call CheckImageLicence
 * before any image data is produced. The event feed runs the same licence test inline because it
 * writes its response body directly instead of returning an ActionResult. The stream entries that
 * the overlay, readout and feed actions need exist only after a successful start.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Base.Factories;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.ElementsHub.Business.Core;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.ElementsHub.Business.Licensing;
using Jalsavo.ElementsHub.Endpoints.ImageStreams.Satellite;
using Jalsavo.ElementsHub.Host;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Business.Services.DevicesImageStreaming;

namespace Jalsavo.ElementsHub.Endpoints.ImageStreams
{
    [ApiController]
    [ApiVersion("1.0")]
    [Tags("ImageStreams")]
    [Route("v{version:apiVersion}/devices/{deviceId}/image-streams")]
    public class ImageStreamsV1Controller : ControllerBase
    {
        readonly IDevicesImageStreamingService _imageStreamingService;
        readonly IDevicesService _deviceService;
        readonly IMicroscopeImageLicenceGuard _licenceGuard;
        /// <summary>
        /// The three injected services are kept for the controller's lifetime; the device service
        /// and licence guard serve only the licence test, and the streaming service does all stream
        /// work.
        /// </summary>
        public ImageStreamsV1Controller(IDevicesImageStreamingService streamingService, IDevicesService deviceService, IMicroscopeImageLicenceGuard licenceGuard)
        {
            _imageStreamingService = streamingService;
            _deviceService = deviceService;
            _licenceGuard = licenceGuard;
        }

        /// <summary>
        /// Returns an ApiForbidden when the device's image licence is not granted, or null when the device
        /// may deliver image data. A device that is not connected is not a licence denial - the stream lookup
        /// handles that.
        /// </summary>
        ApiForbidden? CheckImageLicence(string deviceId)
        {
            var connectedDevice = _deviceService.GetConnectedDevice(deviceId);
            if (connectedDevice is null)
                return null;

            // The guard reports a denial as a reason string and an allowance as null; a reason R
            // is placed in the message as "... are not licensed (R).".
            string? denialReason = _licenceGuard.GetDenialReason(connectedDevice);
            return denialReason is null
                ? null
                : new ApiForbidden(ErrorCodes.E81DeviceImagesNotLicensed, $"Images of the device \"{deviceId}\" are not licensed ({denialReason}).");
        }

        [HttpPost("{sourceKey}/start")]
        [ProducesResponseType(typeof(ImageStreamResponseV1Dto), 200, "application/json")]
        [ProducesResponseType(typeof(ErrorInfo), 404, "application/json")]
        [Log]
        public ActionResult<ImageStreamResponseV1Dto> StartStream(string deviceId, string sourceKey, [FromBody] StartImageStreamRequestV1Dto? request = null)
        {
            // ToLowerInvariant is culture-independent, so "Cam01" and "CAM01" reach the same
            // device under any server culture.
            var lowerDeviceId = deviceId.ToLowerInvariant();
            // The licence is tested before StartStream so that a denied device never begins
            // capturing.
            var licenceDenied = CheckImageLicence(lowerDeviceId);
            if (licenceDenied is not null) 
                return licenceDenied;
            // The body is optional; with no body every setting is passed as null, and the
            // streaming service decides what to use.
            var stream = _imageStreamingService.StartStream(
                lowerDeviceId,
                sourceKey,
                request?.ExposureTimeMilliseconds,
                request?.ScaleFactor,
                request?.MimeType,
                request?.Quality);

            // The response is filled from the stream the service returns, not from the request, so
            // it shows the settings actually in effect; Status is fixed to "active".
            var response = new ImageStreamResponseV1Dto
            {
                DeviceId = stream.DeviceId,
                SourceKey = stream.SourceKey,
                ExposureTimeMilliseconds = stream.ExposureTimeMilliseconds,
                ScaleFactor = stream.ScaleFactor,
                MimeType = stream.MimeType,
                Quality = stream.Quality,
                StartedAt = stream.StartedAt,
                Status = "active"
            };

            return Ok(response);
        }

        [HttpDelete("{sourceKey}")]
        [ProducesResponseType(typeof(bool), 200, "application/json")]
        [ProducesResponseType(typeof(ErrorInfo), 404, "application/json")]
        [Log]
        public ActionResult<bool> StopStream(string deviceId, string sourceKey)
        {
            var lowerDeviceId = deviceId.ToLowerInvariant();
            // The service reports a missing stream as false rather than throwing, and that is
            // turned into a 404 here.
            var result = _imageStreamingService.StopStream(lowerDeviceId, sourceKey);

            return result == false
                ? new ApiNotFound(ErrorCodes.E5ConnectedDeviceNotFound, $"Image stream for device '{lowerDeviceId}' and source '{sourceKey}' not found.")
                : Ok(true);
        }

        [HttpPost("{sourceKey}/configure")]
        [ProducesResponseType(typeof(ImageStreamResponseV1Dto), 200, "application/json")]
        [ProducesResponseType(typeof(ErrorInfo), 404, "application/json")]
        [Log]
        public ActionResult<ImageStreamResponseV1Dto> ConfigureStream(string deviceId, string sourceKey, [FromBody] ConfigureImageStreamRequestV1Dto request)
        {
            var lowerDeviceId = deviceId.ToLowerInvariant();
            // The body is required, and its values are passed through unchanged for the service to
            // apply to the running stream.
            var stream = _imageStreamingService.ConfigureStream(
                lowerDeviceId,
                sourceKey,
                request.ExposureTimeMilliseconds,
                request.ScaleFactor,
                request.MimeType,
                request.Quality);

            var response = new ImageStreamResponseV1Dto
            {
                DeviceId = stream.DeviceId,
                SourceKey = stream.SourceKey,
                ExposureTimeMilliseconds = stream.ExposureTimeMilliseconds,
                ScaleFactor = stream.ScaleFactor,
                MimeType = stream.MimeType,
                Quality = stream.Quality,
                StartedAt = stream.StartedAt,
                Status = "active"
            };

            return Ok(response);
        }

        [HttpGet("{sourceKey}/snapshot")]
        [ProducesBinaryResponseType(200, "application/octet-stream", "image/png", "image/jpeg", "image/bmp")]
        [ProducesResponseType(typeof(ErrorInfo), 404, "application/json")]
        [Log]
        public async Task<ActionResult<byte[]>> GetSnapshot(string deviceId, string sourceKey)
        {
            var lowerDeviceId = deviceId.ToLowerInvariant();
            var licenceDenied = CheckImageLicence(lowerDeviceId);
            if (licenceDenied is not null) 
                return licenceDenied;
            (byte[] snapshot, string mimeType) = await _imageStreamingService.GetSnapshot(lowerDeviceId, sourceKey);
            // The content type comes from the service together with the bytes, so one endpoint can
            // return PNG, JPEG or BMP depending on the stream.
            Response.ContentType = mimeType;
            return Ok(snapshot);
        }

        [HttpGet("{sourceKey}/overlay")]
        [Produces("application/json")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorInfo), 404, "application/json")]
        [Log]
        public async Task<ActionResult> GetOverlay(string deviceId, string sourceKey)
        {
            var lowerDeviceId = deviceId.ToLowerInvariant();
            var licenceDenied = CheckImageLicence(lowerDeviceId);
            if (licenceDenied is not null)
                return licenceDenied;

            // An overlay belongs to a running stream, so a device with no started stream for this
            // source gets a 404 before the device is asked.
            var stream = _imageStreamingService.GetStream(lowerDeviceId, sourceKey);
            if (stream is null)
                return new ApiNotFound(ErrorCodes.E37ImageStreamNotFound,
                    $"Image stream for device '{lowerDeviceId}' and source '{sourceKey}' not found. Start the stream first.");

            // The device hands back the overlay as UTF-8 JSON bytes, or null when it draws no
            // regions; the bytes are decoded and passed on as raw JSON, not re-serialized.
            var overlayJson = await stream.Device.GetImageStreamOverlay(sourceKey);
            if (overlayJson is null)
                return new ApiNotFound(ErrorCodes.E122ImageOverlayNotSupported,
                    $"The device \"{lowerDeviceId}\" draws no regions on its image stream.");

            return Content(Encoding.UTF8.GetString(overlayJson), "application/json");
        }

        [HttpGet("{sourceKey}/readout")]
        [ProducesResponseType(typeof(LiveReadout), 200, "application/json")]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(ErrorInfo), 404, "application/json")]
        public ActionResult<LiveReadout> GetReadout(string deviceId, string sourceKey)
        {
            var lowerDeviceId = deviceId.ToLowerInvariant();
            var licenceDenied = CheckImageLicence(lowerDeviceId);
            if (licenceDenied is not null)
                return licenceDenied;

            var stream = _imageStreamingService.GetStream(lowerDeviceId, sourceKey);
            if (stream is null)
                return new ApiNotFound(ErrorCodes.E37ImageStreamNotFound,
                    $"Image stream for device '{lowerDeviceId}' and source '{sourceKey}' not found. Start the stream first.");

            // Readout support is decided by the device class's capability list, so unsupported
            // devices get a 404 without the device being queried.
            if (!DeviceClassCapabilities.Of(stream.Device.DeviceClass).Contains("liveReadout"))
                return new ApiNotFound(ErrorCodes.E137LiveReadoutNotSupported,
                    $"The device \"{lowerDeviceId}\" shows no numbers beside its image stream.");

            // A supported device may still have no value at the moment; null then yields 204 No
            // Content rather than an error.
            var readout = stream.Device.GetLiveReadout(sourceKey);
            if (readout is null)
                return NoContent();

            // The implicit conversion from LiveReadout to ActionResult produces a 200 with the
            // readout as JSON.
            return readout;
        }

        [HttpGet("{sourceKey}/stream")]
        [Produces("text/event-stream")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorInfo), 404, "application/json")]
        public async Task StreamImages(string deviceId, string sourceKey, CancellationToken cancellationToken = default)
        {
            // Because this action returns a plain Task, errors are written by hand as an ErrorInfo
            // JSON body, and this must happen before any stream output, while status and headers
            // can still change.
            var lowerDeviceId = deviceId.ToLowerInvariant();
            var connectedDevice = _deviceService.GetConnectedDevice(lowerDeviceId);
            if (connectedDevice is not null)
            {
                string? licenceDenied = _licenceGuard.GetDenialReason(connectedDevice);
                if (licenceDenied is not null)
                {
                    Response.StatusCode = 403;
                    Response.ContentType = "application/json";
                    await Response.WriteAsJsonAsync(new ErrorInfo
                    {
                        ErrorCode = ErrorHelpers.ExtractErrorNumber(ErrorCodes.E81DeviceImagesNotLicensed),
                        Message = $"Images of the device \"{lowerDeviceId}\" are not licensed ({licenceDenied}).",
                        HttpStatusCode = 403
                    }, cancellationToken);
                    return;
                }
            }

            var stream = _imageStreamingService.GetStream(lowerDeviceId, sourceKey);
            if (stream is null)
            {
                Response.StatusCode = 404;
                Response.ContentType = "application/json";
                await Response.WriteAsJsonAsync(new ErrorInfo
                {
                    ErrorCode = ErrorHelpers.ExtractErrorNumber(ErrorCodes.E37ImageStreamNotFound),
                    Message = $"Image stream for device '{lowerDeviceId}' and source '{sourceKey}' not found. Start the stream first.",
                    HttpStatusCode = 404
                }, cancellationToken);
                return;
            }

            // These headers mark the response as an uncached, long-lived event stream; they must
            // be set before the first flush, which sends them.
            Response.ContentType = "text/event-stream";
            Response.Headers.Append("Cache-Control", "no-cache");
            Response.Headers.Append("Connection", "keep-alive");

            try
            {
                // Initial flush
                await Response.Body.FlushAsync(cancellationToken);

                // The loop ends when the service stops yielding or the token is cancelled, for
                // example when the client disconnects.
                await foreach (var (image, mimeType, capturedAt) in _imageStreamingService.StreamImages(
                                   lowerDeviceId,
                                   sourceKey,
                                   cancellationToken))
                {
                    // Image bytes are Base64-encoded so they fit in a JSON text event; this grows
                    // the payload by about a third, so a 30,000-byte JPEG becomes 40,000
                    // characters.
                    var dto = new
                    {
                        mimeType = mimeType,
                        data = Convert.ToBase64String(image),
                        capturedAt = capturedAt
                    };

                    var jsonPayload = JsonSerializer.Serialize(dto, SseEventJson.Options);
                    // An event ends at a blank line, and each line of the payload needs its own
                    // "data:" prefix, so the serialized JSON has to stay on one line.
                    var eventMessage = $"data: {jsonPayload}\n\n";

                    await Response.WriteAsync(eventMessage, cancellationToken);
                    // Flushing after every event sends each image as soon as it is written instead
                    // of leaving it in the server's output buffer.
                    await Response.Body.FlushAsync(cancellationToken);
                }
            }
            catch (DeviceException ex)
            {
                // Headers and a 200 status have already been sent, so a device failure can only
                // reach the client as an error event carrying the device's error code.
                var errorJson = JsonSerializer.Serialize(new
                {
                    errorCode = ex.ErrorCode,
                    message   = ex.Message
                });
                await WriteErrorEvent(errorJson, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Normal termination
            }
            catch (Exception ex)
            {
                // Other failures are reported with their message only; the anonymous property
                // names are already lowercase, so default serializer options still give lowercase
                // keys.
                var errorJson = JsonSerializer.Serialize(new
                {
                    message = ex.Message
                });
                await WriteErrorEvent(errorJson, cancellationToken);
            }
        }

        /// <summary>
        /// Sends a named "error" event, which event-stream clients can handle separately from
        /// ordinary data events. When the token is already cancelled the client has gone and
        /// nothing is written; a cancellation during the write is swallowed, while any other write
        /// failure propagates to the caller.
        /// </summary>
        async Task WriteErrorEvent(string jsonPayload, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            try
            {
                var message = $"event: error\ndata: {jsonPayload}\n\n";
                await Response.WriteAsync(message, cancellationToken);
                await Response.Body.FlushAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Ignore cancellation errors while writing the error event
            }
        }

        [HttpGet]
        [ProducesResponseType(typeof(IEnumerable<ImageStreamResponseV1Dto>), 200, "application/json")]
        [Log]
        public ActionResult<IEnumerable<ImageStreamResponseV1Dto>> GetActiveStreams(string deviceId)
        {
            var lowerDeviceId = deviceId.ToLowerInvariant();
            // The filter compares without regard to case, so stored ids in any casing still match;
            // an unknown device or one with no streams gives 200 with an empty array, not a 404.
            var streams = _imageStreamingService.GetAllStreams()
                .Where(s => s.DeviceId.Equals(lowerDeviceId, StringComparison.OrdinalIgnoreCase))
                .Select(s => new ImageStreamResponseV1Dto
                {
                    DeviceId = s.DeviceId,
                    SourceKey = s.SourceKey,
                    ExposureTimeMilliseconds = s.ExposureTimeMilliseconds,
                    ScaleFactor = s.ScaleFactor,
                    MimeType = s.MimeType,
                    Quality = s.Quality,
                    StartedAt = s.StartedAt,
                    Status = "active"
                });

            // The Where and Select run lazily, so the stream list is read when the result is
            // serialized, not at this return.
            return Ok(streams);
        }
    }
}
