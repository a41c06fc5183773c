/*
 * Contract for a device scanner. After StartScan is given an identifier and a filter, it reports
 * found and lost devices, status, progress, failure and termination through events, and StopScan
 * ends the scan.
 */
using System;
using System.Threading.Tasks;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.Business.Entities
{
    public interface IDeviceScanner
    {
        string ScanIdentifier { get; }

        event EventHandler<AvailableDevice> DeviceFound;
        
        /// <summary>
        /// A lost device is reported by a string, not by the AvailableDevice object that was passed
        /// when it was found.
        /// </summary>
        event EventHandler<string> DeviceLost;
        
        event EventHandler ClearDeviceList;
        
        event EventHandler<DeviceScanStatus> StatusChanged;

        event EventHandler ScanTerminated;

        event EventHandler<DeviceScanProgress> ProgressChanged;

        event EventHandler<DeviceScanFailure> ScanFailed;

        Task<bool> StartScan(string scanIdentifier, ScanFilter newScanScanFilter);

        Task<bool> StopScan();
    }
}
