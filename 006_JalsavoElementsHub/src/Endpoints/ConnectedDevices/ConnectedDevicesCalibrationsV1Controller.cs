/*
 * Serves HTTP endpoints under a device route that list a connected device's calibration
 * definitions, run one calibration, and report calibration status. Each action lowercases the
 * route id, looks up the connected device and returns not found if it is absent. Running a
 * calibration checks the key against the device's definitions and refuses with a conflict while a
 * measurement run is active. Only then does it hold the measurement gate around the calibration
 * service call. The status action merges stored calibration data with the device's definitions.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.ElementsHub.Business.MeasurementRuns;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Definitions;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Requests;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Business.Services.DevicesCalibration;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices;

/// <summary>
/// Connected Devices Calibrations Controller V1.
/// </summary>
[ApiController]
[ApiVersion("1.0")]
[Tags("Calibrations")]
[Route("v{version:apiVersion}/devices/{deviceId}/calibrations")]
public class ConnectedDevicesCalibrationsV1Controller : ControllerBase
{
    /// <summary>
    /// Injected services, assigned only in the constructor and used by every action for device
    /// lookup, calibration execution, gating and run checks.
    /// </summary>
    private IDevicesService deviceService;
    private IDevicesCalibrationService devicesCalibrationService;
    private IDeviceMeasurementGate measurementGate;
    private IMeasurementRunService measurementRunService;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectedDevicesCalibrationsV1Controller"/> class.
    /// </summary>
    /// <param name="deviceService">The device service.</param>
    /// <param name="devicesCalibrationService">The devices calibration service.</param>
    /// <param name="measurementGate">The measurement gate used to wait on a running device.</param>
    /// <param name="measurementRunService">The measurement run service instance.</param>
    public ConnectedDevicesCalibrationsV1Controller(
        IDevicesService deviceService, 
        IDevicesCalibrationService devicesCalibrationService,
        IDeviceMeasurementGate measurementGate,
        IMeasurementRunService measurementRunService)
    {
        this.deviceService = deviceService;
        this.devicesCalibrationService = devicesCalibrationService;
        this.measurementGate = measurementGate;
        this.measurementRunService = measurementRunService;
    }

    /// <summary>
    /// Get all available calibrations for a specific connected device.
    /// </summary>
    /// <param name="deviceId">The unique identifier of the device.</param>
    /// <returns>A list of available calibrations definitions.</returns>
    [HttpGet(Order = 1)]
    [ProducesResponseType(typeof(IEnumerable<DeviceCalibrationDefinitionV1Dto>), 200, "application/json")]
    [Log]
    public async Task<ActionResult<IEnumerable<DeviceCalibrationDefinitionV1Dto>>> GetAvailableCalibrations(string deviceId)
    {
        // Lowercasing before lookup makes ids that differ only in case resolve to the same device,
        // and the lowercased form is what error messages echo, e.g. route id "ABC-1" is looked up
        // and reported as "abc-1".
        var normalizedDeviceId = deviceId.ToLowerInvariant();
        var device = this.deviceService.GetConnectedDevice(normalizedDeviceId);
        if (device is null)
        {
            return new ApiNotFound(ErrorCodes.E5ConnectedDeviceNotFound, $"Connected device \"{normalizedDeviceId}\" not found.");
        }

        // Each definition the device reports is mapped to its V1 DTO; a device with no definitions
        // yields a 200 with an empty list.
        var result = (await device.GetCalibrations())
            .Select(item => item.ToV1Dto())
            .ToList();

        return this.Ok(result);
    }

    /// <summary>
    /// Executes a specific calibration on a connected device.
    /// </summary>
    /// <param name="deviceId">The unique identifier of the device.</param>
    /// <param name="request">The execute calibration request.</param>
    /// <returns>Execution result containing calibration identifier and calibration details.</returns>
    [HttpPost]
    [ProducesResponseType(typeof(ExecuteCalibrationResponseV1Dto), 200, "application/json")]
    [Log]
    public async Task<ActionResult<ExecuteCalibrationResponseV1Dto>> ExecuteCalibration(
        string deviceId, 
        ExecuteCalibrationRequestV1Dto request)
    {
        var normalizedDeviceId = deviceId.ToLowerInvariant();
        var device = this.deviceService.GetConnectedDevice(normalizedDeviceId);
        if (device is null)
        {
            return new ApiNotFound(ErrorCodes.E5ConnectedDeviceNotFound, $"Connected device \"{normalizedDeviceId}\" not found.");
        }

        var availableCalibrations = await device.GetCalibrations();
        // The match is ordinal and case-insensitive, and the first match wins. From here on the
        // definition's own spelling is used, so a request key "zero" matching definition "Zero" is
        // executed and returned as "Zero".
        var selectedCalibration = availableCalibrations.FirstOrDefault(definition =>
            string.Equals(definition.Identifier, request.CalibrationKey, StringComparison.OrdinalIgnoreCase));
        if (selectedCalibration is null)
        {
            return new ApiNotFound(ErrorCodes.E28CalibrationNotFound,
                $"The calibration key \"{request.CalibrationKey}\" was not found in the available calibrations of the device \"{normalizedDeviceId}\".");
        }

        // Reject the calibration outright if the device is currently driven by a measurement run.
        var conflictingRun = this.measurementRunService.GetActiveRun(device.Identifier);
        // This check uses the device's Identifier, not the route id, and happens before the gate
        // is entered, so a busy device gets the conflict response without reaching the gate.
        if (conflictingRun is not null)
        {
            return new ApiConflict(ErrorCodes.E86DeviceBusyWithMeasurementRun,
                $"The device \"{normalizedDeviceId}\" is busy with the continuous measurement run \"{conflictingRun.Identifier}\". Stop the run first.");
        }

        // Omitted parameters reach the calibration service as null rather than as an empty
        // collection.
        var calibrationParameters = request.Parameters is not null ? request.Parameters.ToEntities() : null;

        // The gate handle is disposed when the using block ends, after the response is built, so
        // the calibration service call runs entirely while the gate is held. The request's abort
        // token is handed to the gate's entry call.
        using (await this.measurementGate.Enter(device, HttpContext.RequestAborted))
        {
            var result = await this.devicesCalibrationService
                .ExecuteCalibration(device, selectedCalibration.Identifier, calibrationParameters);

            // Success is set to true whenever the service call returns; only Details is taken from
            // the result.
            var response = new ExecuteCalibrationResponseV1Dto
            {
                CalibrationKey = selectedCalibration.Identifier,
                Success = true,
                Details = result.Details
            };

            return this.Ok(response);
        }
    }

    /// <summary>
    /// Get complete calibration status for a device.
    /// </summary>
    /// <param name="deviceId">The unique identifier of the device.</param>
    /// <returns>Complete calibration status including all calibrations.</returns>
    [HttpGet(template: "status", Order = 2)]
    [ProducesResponseType(typeof(CalibrationStatusResponseV1Dto), 200, "application/json")]
    [Log]
    public async Task<ActionResult<CalibrationStatusResponseV1Dto>> GetCalibrationStatus(string deviceId)
    {
        var normalizedDeviceId = deviceId.ToLowerInvariant();

        var device = this.deviceService.GetConnectedDevice(normalizedDeviceId);
        if (device is null)
        {
            return new ApiNotFound(ErrorCodes.E5ConnectedDeviceNotFound, $"Connected device \"{normalizedDeviceId}\" not found.");
        }

        // Stored status is looked up by serial number and device class rather than by the route
        // id; the result may be null, which the loop below tolerates.
        var calibrationData = await this.devicesCalibrationService
            .GetCalibrationStatus(device.SerialNumber, device.DeviceClass);

        var definitions = await device.GetCalibrations();
        var calibrations = new List<CalibrationInfoV1Dto>();
        // The response follows the device's definitions, so stored entries without a matching
        // definition are not returned.
        foreach (var definition in definitions)
        {
            CalibrationInfo? info = null;
            // When no stored data exists, the null-conditional skips the lookup and info stays
            // null.
            calibrationData?.Calibrations.TryGetValue(definition.Identifier, out info);
            // A definition with no stored record gets a placeholder with Unknown status, no last
            // calibration time and the definition's intervals. For example, definition "Zero"
            // without data is reported as Unknown.
            info ??= new CalibrationInfo
            {
                CalibrationKey = definition.Identifier,
                LastCalibrationTime = null,
                Status = CalibrationStatus.Unknown,
                RecommendedInterval = definition.RecommendedInterval,
                OverdueInterval = definition.OverdueInterval
            };

            var dto = info.ToV1Dto();
            calibrations.Add(dto);
        }

        // DeviceId echoes the lowercased id, not the route value as sent.
        var response = new CalibrationStatusResponseV1Dto
        {
            DeviceId = normalizedDeviceId,
            DeviceSerialNumber = device.SerialNumber,
            Calibrations = calibrations,
        };

        return this.Ok(response);
    }
}
