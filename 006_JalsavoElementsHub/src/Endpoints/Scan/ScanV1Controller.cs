using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.ElementsHub.Endpoints.Scan.Satellite;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan;

namespace Jalsavo.ElementsHub.Endpoints.Scan
{
    /// <summary>
    /// Route segments carry the API version, so clients call paths such as v1/device-scans.
    /// </summary>
    [ApiController]
    [ApiVersion("1.0")]
    [Microsoft.AspNetCore.Http.Tags("Scans")]
    [Route("v{version:apiVersion}/device-scans")]
    public class ScanV1Controller : ControllerBase
    {
        private IDevicesScanService m_deviceScanService;

        public ScanV1Controller(IDevicesScanService deviceScanService)
        {
            m_deviceScanService = deviceScanService;
        }

        /// <summary>
        /// Get all active device scans
        /// </summary>
        /// <remarks>
        /// When a device is connected and started for scanning this returns the device scanner and the configuration.
        /// </remarks>
        [HttpGet]
        [ProducesResponseType(typeof(IEnumerable<ActiveDeviceScanV1Dto>), StatusCodes.Status200OK, "application/json")]
        [Log]
        [ErrorResponse]
        public ActionResult<IEnumerable<ActiveDeviceScanV1Dto>> GetScans()
        {
            // Only scans the service reports as active are listed; an empty set yields an empty
            // JSON array with 200.
            var scans = m_deviceScanService.GetActiveScans();
            var dtoItems = scans.Select(item => DeviceScanMapper.ToV1Dto(item)).ToList();
            return Ok(dtoItems);
        }

        /// <summary>
        /// Get device scan by its id
        /// </summary>
        [HttpGet("{scanId}")]
        [ProducesResponseType(typeof(ActiveDeviceScanV1Dto), StatusCodes.Status200OK, "application/json")]
        [Log]
        [ErrorResponse]
        public ActionResult<ActiveDeviceScanV1Dto> GetScan(string scanId)
        {
            var s = m_deviceScanService.GetScan(scanId);
            if (s == null)
            {
                return new ApiNotFound(ErrorCodes.E1DeviceScanNotFound, $"Device scan \"{scanId}\" not found.");
            }

            // The null check is redundant after the early return above, so dto is never null here.
            var dto = s != null ? DeviceScanMapper.ToV1Dto(s) : null;

            return Ok(dto);
        }

        /// <summary>
        /// Get a value of a property of the device scan specified by its scan id.
        /// </summary>
        /// <param name="scanId">The unique id of device scan.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>Returns the raw value of the property, or appropriate error if the device or property is not found.</returns>
        [HttpGet("{scanId}/{propertyName}")]
        [ProducesResponseType(typeof(object), StatusCodes.Status200OK, "application/json")]
        [Log]
        [ErrorResponse]
        public ActionResult<object> GetScanProperty(string scanId, string propertyName)
        {
            var scanItem = m_deviceScanService.GetScan(scanId);
            if (scanItem == null)
            {
                return new ApiNotFound(ErrorCodes.E1DeviceScanNotFound, $"Device scan \"{scanId}\" not found.");
            }

            // The property is looked up on the runtime type of the scan, ignoring case, so any
            // public property that type has can be read by name, including ones the DTO does not
            // expose.
            var propertyInfo = PropertyHelpers.GetPropertyCaseInsensitive(scanItem.GetType(), propertyName);
            if (propertyInfo == null)
            {
                // A missing property reuses the scan-not-found error code; only the message tells
                // the two cases apart.
                return new ApiNotFound(ErrorCodes.E1DeviceScanNotFound, $"Device scan property \"{propertyName}\" for scan \"{scanId}\" not found.");
            }

            var propertyValue = propertyInfo.GetValue(scanItem);

            return Ok(propertyValue);
        }

        /// <summary>
        /// Starts a new device scan
        /// </summary>
        /// <param name="request">Scanner settings, what should be scanned, optional post-scan actions and related options.</param>
        /// <returns>The started device scan descriptor.</returns>
        [HttpPost]
        [ProducesResponseType(typeof(ActiveDeviceScanV1Dto), StatusCodes.Status200OK, "application/json")]
        [ProducesResponseType(StatusCodes.Status409Conflict)]
        [Log]
        [ErrorResponse]
        public async Task<ActionResult<ActiveDeviceScanV1Dto>> StartScan(StartScanRequestV1Dto request)
        {
            var entity = DeviceScanMapper.ToEntity(request);
            // The mapper may replace the requested device class with its current name; the scan
            // runs under the mapped name, and the request still succeeds with only a warning
            // logged.
            if (!string.Equals(entity.DeviceClass, request.DeviceClass, StringComparison.OrdinalIgnoreCase))
            {
                RLog.Warning("Scan for the earlier device class \"{Requested}\" runs as \"{Current}\"; clients should send the current name.", request.DeviceClass, entity.DeviceClass);
            }

            var scan = await m_deviceScanService.StartScan(entity);
            // A started scan that the service cannot then look up by its identifier is taken as
            // not started, which is answered with 409 Conflict rather than returning the
            // descriptor.
            if (m_deviceScanService.GetScan(scan.Identifier) == null)
            {
                return new ApiConflict(ErrorCodes.E64DeviceScanNotStarted, $"The scan could not be started - most likely a scan for the device class \"{entity.DeviceClass}\" is already running.");
            }

            var dto = DeviceScanMapper.ToV1Dto(scan);
            return Ok(dto);
        }

        /// <summary>
        /// Stop a device scan
        /// </summary>
        [HttpDelete("{scanId}")]
        [ProducesResponseType(typeof(ActiveDeviceScanV1Dto), StatusCodes.Status200OK, "application/json")]
        [Log]
        [ErrorResponse]
        public async Task<ActionResult<ActiveDeviceScanV1Dto>> StopScan(string scanId)
        {
            // StopScan returns null when no scan has this id, so stopping an unknown or already
            // stopped scan gives 404 rather than a success.
            var scan = await m_deviceScanService.StopScan(scanId);
            if (scan == null)
            {
                return new ApiNotFound(ErrorCodes.E1DeviceScanNotFound, $"Device scan \"{scanId}\" not found.");
            }

            var dto = DeviceScanMapper.ToV1Dto(scan);
            return Ok(dto);
        }
    }
}
