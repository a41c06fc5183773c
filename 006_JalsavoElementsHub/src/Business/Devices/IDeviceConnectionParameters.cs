/*
 * Declares a connection parameter store: defaults set per device class, a lookup by class and
 * serial number that may take requested values, and recording which parameters a device was
 * actually connected with.
 */
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.ElementsHub.Business.Devices;

/// <summary>Interface of <see cref="DeviceConnectionParameters"/>.</summary>
public interface IDeviceConnectionParameters
{
    void SetDefaults(string deviceClass, IReadOnlyList<DeviceOperationParameter> defaults);

    IReadOnlyList<DeviceOperationParameter> For(string deviceClass, string serialNumber,
        IEnumerable<DeviceOperationParameter>? requested = null);

    void Remember(string deviceClass, string serialNumber, IEnumerable<DeviceOperationParameter> used);
}
