/*
 * Declares per-device configuration handling: importing a JSON configuration for a device, reading
 * its nullable import time, and applying the stored configuration to a device again.
 */
using System;
using System.Threading.Tasks;

using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.ElementsHub.Business.Devices
{
    /// <summary>
    /// Interface of <see cref="DeviceConfigurations"/>.
    /// </summary>
    public interface IDeviceConfigurations
    {
        Task Import(Device device, string json);

        DateTimeOffset? ImportedAt(Device device);

        Task ApplyStored(Device device);
    }
}
