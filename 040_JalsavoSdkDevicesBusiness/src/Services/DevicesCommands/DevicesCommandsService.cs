/*
 * Thin pass-through to the given Device. Each method forwards its key and arguments and returns
 * the device's own task, adding no validation, awaiting or error handling.
 */
using AutomaticInterface;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesCommands
{
    /// <summary>
    /// Service for managing commands
    /// </summary>
    [GenerateAutomaticInterface]
    public class DevicesCommandsService : IDevicesCommandsService
    {
        /// <inheritdoc/>
        public Task ExecuteCommand(Device device, string commandKey, IEnumerable<DeviceOperationParameter>? parameters = null)
        {
            return device.ExecuteCommand(commandKey, parameters);
        }

        /// <inheritdoc/>
        public Task<MeasurementComponent> ExecuteMeasurement(Device device, string measurementKey, IEnumerable<DeviceOperationParameter>? parameters = null)
        {
            return device.ExecuteMeasurement(measurementKey, parameters);
        }

        /// <inheritdoc/>
        public Task<(byte[] imageData, string mimeType)> GetImage(Device device, string sourceKey, double? exposureMs) 
        {
            // The exposure is passed on unchanged, and 1d is always supplied as the third
            // argument; callers cannot set it through this service.
            return device.GetImage(sourceKey, exposureMs, 1d);
        }
    }
}
