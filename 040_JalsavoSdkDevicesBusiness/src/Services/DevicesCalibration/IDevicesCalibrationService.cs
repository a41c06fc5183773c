using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesCalibration
{
    [GeneratedCode("AutomaticInterface", "")]
    public interface IDevicesCalibrationService
    {
        Task<CalibrationResult> ExecuteCalibration(Device device, string calibrationKey, IEnumerable<DeviceOperationParameter> parameters = null);
        Task SaveCalibrationData(DeviceCalibrationData calibrationData);
        Task<DeviceCalibrationData> LoadCalibrationData(string deviceSerialNumber, string deviceClass);
        Task RecordCalibration(string deviceSerialNumber, string deviceClass, string calibrationKey, System.TimeSpan? recommendedInterval = null, System.TimeSpan? overdueInterval = null);
        Task<DeviceCalibrationData> GetCalibrationStatus(string deviceSerialNumber, string deviceClass);
    }
}
