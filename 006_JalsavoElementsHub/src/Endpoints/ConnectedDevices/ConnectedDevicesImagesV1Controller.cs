using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.ElementsHub.Business.Licensing;
using Jalsavo.ElementsHub.Host;
using System.Threading.Tasks;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Business.Services.DevicesCommands;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices;

/// <summary>
/// Renders images of a connected device on demand, from one of the image sources the device
/// exposes. The format of the rendered image is reported by the Content-Type response header.
/// </summary>
[ApiController]
[ApiVersion("1.0")]
[Tags("Images")]
[Route("v{version:apiVersion}/devices/{deviceId}/images")]
public class ConnectedDevicesImagesV1Controller : ControllerBase
{
    /// <summary>
    /// Renders images on demand. The device lookup runs first, then the licence check, then the
    /// capture, so a request that is refused never reaches the device.
    /// </summary>
    private readonly IDevicesService _deviceService;
    private readonly IDevicesCommandsService _devicesCommandsService;
    private readonly IMicroscopeImageLicenceGuard _licenceGuard;

    public ConnectedDevicesImagesV1Controller(
        IDevicesService deviceService,
        IDevicesCommandsService devicesCommandsService,
        IMicroscopeImageLicenceGuard licenceGuard)
    {
        _deviceService = deviceService;
        _devicesCommandsService = devicesCommandsService;
        _licenceGuard = licenceGuard;
    }

    /// <summary>
    /// Renders an image from the given image source of the connected device. The format used is
    /// reported by the Content-Type response header.
    /// </summary>
    /// <param name="deviceId">The identifier of the connected device. It is looked up in lower case.</param>
    /// <param name="sourceKey">The key of the image source.</param>
    /// <param name="exposureTimeMilliseconds">An optional exposure time in milliseconds, passed on with the capture.</param>
    /// <response code="200">The request has been successful.</response>
    /// <response code="403">Images are not licensed for the device.</response>
    /// <response code="404">The connected device does not exist.</response>
    [HttpGet("{sourceKey}")]
    [ProducesBinaryResponseType(StatusCodes.Status200OK, "application/octet-stream", "image/png", "image/bmp")]
    [Log]
    public async Task<ActionResult<byte[]>> GetImage(
        string deviceId,
        string sourceKey,
        double? exposureTimeMilliseconds = null)
    {
        // The identifier is lower-cased here as in the configuration endpoint, so an identifier
        // that differs only in case finds the same device.
        var identifier = deviceId.ToLowerInvariant();
        var device = _deviceService.GetConnectedDevice(identifier);
        if (device is null)
        {
            return new ApiNotFound(ErrorCodes.E5ConnectedDeviceNotFound, $"Connected device \"{identifier}\" not found.");
        }

        // Licensing denies the request before any capture or device communication starts.
        var denial = _licenceGuard.GetDenialReason(device);
        if (denial is not null)
        {
            // The guard's denial reason goes into the message in parentheses, and the request is
            // refused with 403 rather than 404 because the device does exist.
            return new ApiForbidden(ErrorCodes.E81DeviceImagesNotLicensed, $"Images of the device \"{identifier}\" are not licensed ({denial}).");
        }

        // The source key and the optional exposure time are passed on unchecked. A null exposure
        // leaves the choice of exposure to the capture.
        var (bytes, contentType) = await _devicesCommandsService.GetImage(device, sourceKey, exposureTimeMilliseconds);
        // Set from the capture result because the format depends on the image source. The declared
        // formats are PNG, BMP or generic octet-stream.
        Response.ContentType = contentType;
        return Ok(bytes);
    }
}
