/*
 * Runs device calibrations and keeps a per-device JSON record of when each one was last done.
 * ExecuteCalibration checks the key against the device's definitions, runs it, then calls
 * RecordCalibration. RecordCalibration loads the record through LoadCalibrationData, adds the
 * entry and writes it back with SaveCalibrationData. Each record is one file named after the
 * serial number, in the data directory the configuration service gives for the device class. That
 * service must be initialised first so its ServiceSettings is set.
 */
using AutomaticInterface;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.DevicesConfiguration;
using Jalsavo.Sdk.Devices.Business.Helpers;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesCalibration
{
    /// <summary>
    /// Service for managing device calibration operations
    /// </summary>
    [GenerateAutomaticInterface]
    public class DevicesCalibrationService : IDevicesCalibrationService
    {
        /// <summary>
        /// Used only to reach ServiceSettings and its per-class data directory.
        /// </summary>
        private IDevicesConfigurationService _devicesService;

        /// <summary>
        /// Suffix of the record file name. SaveCalibrationData spells the same name inline, so the
        /// two must change together.
        /// </summary>
        private const string _calibrationFileName = "calibration.json";

        /// <summary>
        /// Constructor for DevicesCalibrationService
        /// </summary>
        public DevicesCalibrationService(IDevicesConfigurationService configurationService)
        {
            _devicesService = configurationService;
        }

        /// <inheritdoc/>
        public async Task<CalibrationResult> ExecuteCalibration(Device device, string calibrationKey, IEnumerable<DeviceOperationParameter>? parameters = null)
        {
            // The first definition whose Identifier matches is used, and its intervals are what
            // gets recorded.
            var calibration = (await device.GetCalibrations()).FirstOrDefault(definition => definition.Identifier == calibrationKey);
            if (calibration == null)
            {
                throw new DeviceCalibrationException(DevicesSdkErrorCodes.E28CalibrationNotFound, $"The calibration key \"{calibrationKey}\" was not found in the available calibrations of the device \"{device.Identifier}\" ({device.SerialNumber}).", ExceptionCategory.NotAvailable);
            }

            // Recording happens only after this returns, so a calibration that throws leaves the
            // stored record untouched.
            var result = await device.ExecuteCalibration(calibrationKey, parameters);

            await RecordCalibration(device.SerialNumber, device.DeviceClass, calibrationKey, calibration.RecommendedInterval, calibration.OverdueInterval);

            return result;
        }

        /// <inheritdoc/>
        public async Task SaveCalibrationData(DeviceCalibrationData calibrationData)
        {
            // Saving creates the directory on demand. Loading does not, since a missing file just
            // yields null.
            string calibrationFilePath = _devicesService.ServiceSettings.GetDataDirectoryForDevice(calibrationData.DeviceClass);
            // Create the device data directory if it doesn't exist
            if (!Directory.Exists(calibrationFilePath))
                Directory.CreateDirectory(calibrationFilePath);

            var calibrationFile = Path.Combine(calibrationFilePath, $"{calibrationData.DeviceSerialNumber}_calibration.json");

            // Camel-case naming must match the options in LoadCalibrationData, or saved properties
            // will not bind on reload.
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };

            string json = JsonSerializer.Serialize(calibrationData, options);
            // Rewrites the whole file each time.
            await File.WriteAllTextAsync(calibrationFile, json);
        }

        /// <inheritdoc/>
        public async Task<DeviceCalibrationData?> LoadCalibrationData(string deviceSerialNumber, string deviceClass)
        {
            string calibrationDataRootFilePath = _devicesService.ServiceSettings.GetDataDirectoryForDevice(deviceClass);
            var calibrationFile = Path.Combine(calibrationDataRootFilePath, $"{deviceSerialNumber}_{_calibrationFileName}");

            // A missing file is not an error: the caller gets null, and RecordCalibration starts a
            // new record.
            if (!File.Exists(calibrationFile))
                return null;

            // Because any failure here yields null, a damaged file looks absent, and the next
            // RecordCalibration replaces it with a fresh record.
            try
            {
                string json = await File.ReadAllTextAsync(calibrationFile);

                var options = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };

                var calibrationData = JsonSerializer.Deserialize<DeviceCalibrationData>(json, options);
                // Each loaded record gets UpdateAllStatuses before it is returned. A JSON literal
                // null yields null and skips the call.
                calibrationData?.UpdateAllStatuses();

                return calibrationData;
            }
            catch
            {
                // Return null if there's an error reading or deserializing
                return null;
            }
        }

        /// <inheritdoc/>
        public async Task RecordCalibration(string deviceSerialNumber, string deviceClass, string calibrationKey, TimeSpan? recommendedInterval = null, TimeSpan? overdueInterval = null)
        {
            // Load existing calibration data or create new
            var calibrationData = await LoadCalibrationData(deviceSerialNumber, deviceClass);

            if (calibrationData == null)
            {
                // A new record starts with an empty Calibrations dictionary before the entry is
                // added.
                calibrationData = new DeviceCalibrationData
                {
                    DeviceSerialNumber = deviceSerialNumber,
                    DeviceClass = deviceClass,
                    Calibrations = new Dictionary<string, CalibrationInfo>()
                };
            }

            // Record the new calibration
            calibrationData.RecordCalibration(calibrationKey, DateTimeOffset.UtcNow, recommendedInterval, overdueInterval);

            // Save updated data
            await SaveCalibrationData(calibrationData);
        }

        /// <inheritdoc/>
        public async Task<DeviceCalibrationData?> GetCalibrationStatus(string deviceSerialNumber, string deviceClass)
        {
            // Same result as LoadCalibrationData, including null for a missing or unreadable file.
            return await LoadCalibrationData(deviceSerialNumber, deviceClass);
        }
    }
}
