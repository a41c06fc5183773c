/*
 * Maps class names to device types and builds a device of the registered type, passing the shared
 * lifecycle to its constructor.
 */
using System.Collections.Immutable;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;

namespace Jalsavo.Sdk.Devices.Business.Services.Devices;

#pragma warning disable IDE0060

public class DevicesFactory(ILifecycle lifecycle)
{
    private readonly ILifecycle _lifecycle = lifecycle;
    private ImmutableDictionary<string, Type> _deviceTypes = ImmutableDictionary<string, Type>.Empty;

    public void Register<TDevice>(string className) where TDevice : ConnectedDevice
    {
        // Registering a name again with a different type makes Add throw ArgumentException;
        // lookups by name are case-sensitive.
        _deviceTypes = _deviceTypes.Add(className, typeof(TDevice));
    }

    public ConnectedDevice CreateDevice(string className)
    {
        if (_deviceTypes.TryGetValue(className, out var deviceType))
        {
            // The registered type needs a constructor taking the lifecycle, or CreateInstance
            // throws.
            return (ConnectedDevice) Activator.CreateInstance(deviceType, _lifecycle)!;
        }

        throw new DeviceConnectException(
            DeviceSdkErrorCodes.E7UnableToCreateDeviceClassNotRegistered,
            "Unable to create device. Device class is not registered.", ExceptionCategory.NotAvailable);
    }
}
