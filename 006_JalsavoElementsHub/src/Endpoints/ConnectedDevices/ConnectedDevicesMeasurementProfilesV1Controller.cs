/*
 * Answers a GET for a connected device's measurement profiles. It looks the device up by its
 * lower-cased id and returns a not-found error when the device is absent; otherwise it asks the
 * device for its profiles and maps each one to a DTO. During mapping the licence service is
 * consulted only for profiles that name a required licence module. Metric group keys come from a
 * "metricGroupKeys" profile parameter, which can hold values of several shapes.
 */
using Microsoft.AspNetCore.Mvc;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Licensing;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Definitions;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices;

/// <summary>
/// Provides discovery for device specific measurement profiles.
/// </summary>
[ApiController]
[ApiVersion("1.0")]
[Tags("Measurements")]
[Route("v{version:apiVersion}/devices/{deviceId}/measurement-profiles")]
public class ConnectedDevicesMeasurementProfilesV1Controller(IDevicesService deviceService, ILicenceService licenceService) : ControllerBase
{
    private readonly IDevicesService _deviceService = deviceService;
    private readonly ILicenceService _licenceService = licenceService;

    /// <summary>   
    /// Lists all measurement profiles available on a connected device.
    /// </summary>
    /// <param name="deviceId">The device id.</param>
    /// <returns>Device specific measurement profiles.</returns>
    [HttpGet]
    [Log]
    [ErrorResponse]
    [ProducesResponseType(typeof(IEnumerable<MeasurementProfileV1Dto>), 200, "application/json")]
    public async Task<ActionResult<IEnumerable<MeasurementProfileV1Dto>>> GetMeasurementProfiles(string deviceId)
    {
        // The lower-cased id is used both for the lookup and in the error message, so "ABC" and
        // "abc" resolve to the same device.
        var lowerDeviceId = deviceId.ToLowerInvariant();
        var device = _deviceService.GetConnectedDevice(lowerDeviceId);

        if (device is null)
        {
            return new ApiNotFound(ErrorCodes.E5ConnectedDeviceNotFound, $"Connected device \"{lowerDeviceId}\" not found.");
        }

        var profiles = await device.GetMeasurementProfiles();

        return Ok(profiles.Select(profile => ToDto(profile, device)).ToList());
    }

    private MeasurementProfileV1Dto ToDto(MeasurementProfile profile, Device device)
    {
        // Profiles without a required module are reported as licensed without asking the licence
        // service, so only gated profiles depend on the device's licence state.
        var licenceStatus = profile.RequiredLicenceModuleId.HasValue
            ? _licenceService.GetModuleStatus(profile.RequiredLicenceModuleId.Value, device)
            : LicenceModuleStatus.Licensed(null);

        return new MeasurementProfileV1Dto
        {
            Identifier = profile.Identifier,
            Title = profile.Title,
            Description = profile.Description,
            MeasurementKey = profile.MeasurementKey,
            RequiredLicenceModuleId = profile.RequiredLicenceModuleId?.ToString(),
            IsLicensed = licenceStatus.IsLicensed,
            LicenceStatus = licenceStatus.Reason.ToString(),
            LicenceExpiresAt = licenceStatus.ExpiresAt,
            MetricGroupKeys = ExtractMetricGroupKeys(profile)
        };
    }

    private static List<string> ExtractMetricGroupKeys(MeasurementProfile profile)
    {
        // Only the first parameter keyed "metricGroupKeys" counts; a missing parameter or a null
        // value falls through to the empty list below.
        var value = profile.Parameters
            .FirstOrDefault(parameter => parameter.Key == "metricGroupKeys")?
            .Value;

        // Arm order matters: a string is also a non-generic IEnumerable, so without its own
        // earlier arm "ab" would become ["a","b"] instead of ["ab"]. The last enumerable arm turns
        // each item into text, so an int array [1, 2] gives ["1","2"] and a null item gives "".
        return value switch
        {
            IEnumerable<string> values => values.ToList(),
            string single => [single],
            global::System.Collections.IEnumerable values => values.Cast<object>().Select(item => $"{item}").ToList(),
            _ => []
        };
    }
}
