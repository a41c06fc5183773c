using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.Sdk.Devices.Business.Services.Devices
{
    [GeneratedCode("AutomaticInterface","")]
    public interface IDevicesService
    {
        Task InitializeService();

        Task<bool> ShutdownService();

        void AddAvailableDevice(string deviceClass, AvailableDevice availableDevice);

        AvailableDevice GetAvailableDevice(string identifier);

        void RemoveAvailableDevice(string identifier);

        List<AvailableDevice> GetAvailableDevices();

        ConnectedDevice GetConnectedDevice(string identifier);

        void RemoveConnectedDevice(string identifier);

        List<ConnectedDevice> GetConnectedDevices();

        void RegisterDeviceClass<TDevice>(string className) where TDevice : ConnectedDevice;

        Task<ConnectedDevice> ConnectDevice(string identifier, IEnumerable<DeviceOperationParameter> parameters);

        Task<bool> DisconnectDevice(string identifier);

        event EventHandler<ConnectedDevice> DeviceConnected;

        event EventHandler<string> DeviceDisconnected;
    }
}
