namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices;

using AppearanceElements.Porters.Business;
using DataVault.Entities.Business.Measurements;
using DataVault.Entities.Business.Tuples;
using ElementsHub.Base.Aspects;
using ElementsHub.Business.Errors;
using ElementsHub.Business.MeasurementRuns;
using ElementsHub.Endpoints.ConnectedDevices.Satellite;
using ElementsHub.Endpoints.ConnectedDevices.Satellite.Definitions;
using ElementsHub.Endpoints.ConnectedDevices.Satellite.Requests;
using ElementsHub.Host;
using Microsoft.AspNetCore.Mvc;
using Sdk.Devices.Business.Entities;
using Sdk.Devices.Business.Services.Devices;
using Sdk.Devices.Business.Services.DevicesCommands;
using Sdk.Porter.Business;

/// <summary>
/// Controller for triggering measurements on a connected device.
/// </summary>
/// <param name="deviceService">The service for devices.</param>
/// <param name="devicesCommandsService">The service for device commands.</param>
[ApiController]
[ApiVersion("1.0")]
[Tags("Measurements")]
[Route("v{version:apiVersion}/devices/{deviceId}/measurement-triggers")]
public class ConnectedDevicesMeasurementTriggersV1Controller(
    IDevicesService deviceService,
    IDevicesCommandsService devicesCommandsService,
    IMeasurementRequestResolver requestResolver,
    IDeviceMeasurementGate measurementGate,
    IMeasurementRunService measurementRunService)
    : ControllerBase {
    private readonly IDevicesService devicesService = deviceService;
    private readonly IDevicesCommandsService devicesCommandsService = devicesCommandsService;
    private readonly IMeasurementRequestResolver requestResolver = requestResolver;
    private readonly IDeviceMeasurementGate measurementGate = measurementGate;
    private readonly IMeasurementRunService measurementRunService = measurementRunService;

    /// <summary>
    /// Gets all available measurement triggers for a connected device.
    /// </summary>
    /// <param name="deviceId">The unique identifier of the device.</param>
    /// <returns>The available measurement trigger definitions.</returns>
    /// <response code="200">Returns the available measurement triggers.</response>
    /// <response code="404">If the connected device was not found.</response>
    [HttpGet(Order = 1)]
    [Log]
    [ErrorResponse]
    [ProducesResponseType(typeof(IEnumerable<DeviceCommandDefinitionV1Dto>), 200, "application/json")]
    public async Task<ActionResult<IEnumerable<object>>> GetAvailableMeasurementTriggers(string deviceId) {
        // Device identifiers are looked up in lowercase, so "ABC" and "abc" address the same
        // device; the lowered value is also what appears in error messages.
        deviceId = deviceId.ToLowerInvariant();
        ConnectedDevice? device = this.devicesService.GetConnectedDevice(deviceId);

        if (device is null) {
            return new ApiNotFound(ErrorCodes.E5ConnectedDeviceNotFound, $"Connected device \"{deviceId}\" not found.");
        }

        var triggers = await device.GetMeasurementTriggers();
        var dtos = triggers.Select(ConnectedDeviceMapper.ToV1Dto).ToList();
        return this.Ok(dtos);
    }

    /// <summary>
    /// Triggers a measurement on a device and returns the result.
    /// </summary>
    /// <param name="deviceId">The device identifier.</param>
    /// <param name="request">The measurement request.</param>
    /// <returns>The measurement file as binary download.</returns>
    /// <response code="200">The measurement was successful and the file is returned.</response>
    /// <response code="404">If the device was not found.</response>
    /// <response code="409">If the device is busy with a continuous run or a measurement is already running on it.</response>
    [HttpPost]
    [Log]
    [ErrorResponse]
    [ProducesBinaryResponseType(200, "application/octet-stream", "application/json")]
    public async Task<ActionResult<object>> TriggerMeasurement(string deviceId, TriggerMeasurementRequestV1Dto request) {
        // Lowercased for the same lookup rule as the GET endpoint.
        deviceId = deviceId.ToLowerInvariant();
        ConnectedDevice? device = this.devicesService.GetConnectedDevice(deviceId);

        if (device is null) {
            return new ApiNotFound(ErrorCodes.E5ConnectedDeviceNotFound, $"Connected device \"{deviceId}\" not found.");
        }

        // A device used by a continuous run must not be driven through this ad-hoc endpoint at the
        // same time; the caller must stop the run first.
        MeasurementRunStatus? activeRun = this.measurementRunService.GetActiveRun(device.Identifier);
        if (activeRun is not null) {
            return new ApiConflict(
                ErrorCodes.E86DeviceBusyWithMeasurementRun,
                $"The device \"{deviceId}\" is busy with the continuous measurement run \"{activeRun.Identifier}\". Stop the run first.");
        }

        (ResolvedMeasurementRequest resolved, MeasurementRequestRefusal? refusal) = await this.requestResolver.Resolve(
            device,
            request.MeasurementKey,
            request.ProfileId,
            ConnectedDeviceMapper.ToEntities(request.Parameters));

        // Refusals from the resolver (unknown key, profile or parameters) are returned before the
        // gate is taken, so invalid requests never wait behind a running measurement.
        if (refusal is not null) {
            return refusal.ToActionResult();
        }

        // The gate makes sure only one measurement runs on this device at a time. It stays held while
        // the result is processed into the file so the next measurement waits in line instead of racing
        // this one.
        using (_ = await this.measurementGate.Enter(device, this.HttpContext.RequestAborted)) {
            MeasurementComponent measurementComponent = await this.devicesCommandsService.ExecuteMeasurement(
                device,
                resolved.Trigger.Identifier,
                resolved.Parameters);

            // The exporter and the error map key on SourceIdentifier; a device that reports none
            // gets a fresh unique id so the meta entry and the file content still agree.
            if (string.IsNullOrWhiteSpace(measurementComponent.SourceIdentifier)) {
                measurementComponent.SourceIdentifier = Jalsavo.SeltaVex.Helpers.IdHelpers.GetUniqueId();
            }

            var tuples = new MeasurementComponentMetaTuple {
                Component = measurementComponent,
                Meta = new() { SourceIdentifier = measurementComponent.SourceIdentifier },
            };

            // An unrecognised container format is only detected after the device has already
            // measured, so a bad format value still costs a measurement and returns 400 with the
            // result discarded.
            return request.ContainerFormat switch {
                MeasurementContainerFormats.RaeBinary => await this.ProcessRaeBinary(tuples),
                MeasurementContainerFormats.RaeJson => await this.ProcessRaeJson(tuples),
                _ => new ApiBadRequest(
                        ErrorCodes.E16ContainerFormatNotRecognized,
                        $"The container format \"{request.ContainerFormat}\" is not known."),
            };
        }
    }

    private async Task<ActionResult<object>> ProcessRaeBinary(MeasurementComponentMetaTuple tuples) {
        var export = new RaeBinaryExportOptions {
            Language = "en-US",
            IncludeFiles = true,
            CompressionLevel = ExportCompressionLevel.Balanced,
        };

        var porter = new RaeFileExporter();
        (IEnumerable<ExportResult> rawResults, byte[] bytes) = await porter.ExportMeasurementsToByteArray(
            [tuples],
            export);

        ActionResult<object>? errors = CheckForErrors(rawResults);
        // The file name is the UTC tick count, for example 638000000000000000.rae; two downloads
        // in the same tick would share a name, which only affects the suggested file name. The
        // final argument enables range processing for partial downloads.
        return errors ?? this.File(bytes, "application/octet-stream", $"{DateTimeOffset.UtcNow.Ticks}.rae", true);
    }

    private async Task<ActionResult<object>> ProcessRaeJson(MeasurementComponentMetaTuple tuples) {
        var export = new RaeJsonExportOptions {
            Language = "en-US",
            IncludeFiles = true,
        };

        var porter = new RaeFileExporter();
        (IEnumerable<ExportResult> rawResults, string rae) = await porter.ExportMeasurementsToJsonString(
            [tuples],
            export);

        // The JSON variant is returned as inline content rather than as a download, unlike the
        // binary variant.
        return CheckForErrors(rawResults) ?? this.Content(rae, "application/json");
    }

    /// <summary>
    /// Returns null when every export result succeeded, including when there are none at all;
    /// otherwise a 500 listing every measurement with "OK" or its error.
    /// </summary>
    private static ActionResult<object>? CheckForErrors(IEnumerable<ExportResult> rawResults) {
        // Materialised once so the enumeration is not repeated for the Any check and the indexed
        // loop.
        var results = rawResults.ToList();
        bool hasError = results.Any(result => !result.Successful);
        if (hasError) {
            var errorDict = new Dictionary<string, object>();
            for (int id = 0; id < results.Count; id++) {
                var result = results[id];
                // Results without a MeasurementIdentifier are keyed by their position, for example
                // "0"; a duplicate identifier overwrites the earlier entry, so the map can hold
                // fewer entries than there are results.
                errorDict[result.MeasurementIdentifier ?? $"{id}"] = result.Successful
                                                                         ? "OK"
                                                                         : $"Error: {result.Exception?.GetType()} - {result.Exception?.Message}";
            }

            return new ApiInternalServerError(
                ErrorCodes.E63MeasurementExportFailed,
                "The RAE file could not be created.",
                errorDict);
        }

        return null;
    }
}
