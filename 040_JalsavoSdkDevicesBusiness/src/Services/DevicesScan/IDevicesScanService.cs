using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesScan
{
    [GeneratedCode("AutomaticInterface","")]
    public interface IDevicesScanService
    {
        Task InitializeService();

        Task<bool> ShutdownService();
        
        void RegisterDeviceScanner<TDevice>(string className) where TDevice : IDeviceScanner;

        IReadOnlyCollection<string> GetRegisteredDeviceClasses();

        Task<ActiveDeviceScan> StartScan(StartScanRequest request);

        Task<ActiveDeviceScan> StopScan(string identifier);

        bool MarkFailed(string identifier, string errorCode, string message);

        ActiveDeviceScan GetScan(string identifier);

        List<ActiveDeviceScan> GetActiveScans();

        bool ChangeStatus(string identifier, DeviceScanStatus status);

        bool AddFoundDevice(string scanIdentifier, AvailableDevice availableDevice);

        bool RemoveFoundDevice(string scanIdentifier, string identifier);
    }
}
