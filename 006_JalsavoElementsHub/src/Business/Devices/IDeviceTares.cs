/*
 * Declares keeping a device's tare and applying the stored tare to a device again.
 */
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.ElementsHub.Business.Devices;

/// <summary>Interface of <see cref="DeviceTares"/>.</summary>
public interface IDeviceTares
{
    Task ApplyStored(Device device);

    void Keep(Device device);
}
