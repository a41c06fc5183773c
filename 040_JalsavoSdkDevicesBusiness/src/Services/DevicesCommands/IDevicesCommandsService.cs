using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesCommands
{
    [GeneratedCode("AutomaticInterface","")]
    public interface IDevicesCommandsService
    {
        Task ExecuteCommand(Device device, string commandKey, IEnumerable<DeviceOperationParameter> parameters = null);

        Task<MeasurementComponent> ExecuteMeasurement(Device device, string measurementKey, IEnumerable<DeviceOperationParameter> parameters = null);

        Task<(byte[] imageData, string mimeType)> GetImage(Device device, string sourceKey, double? exposureMs);
    }
}
