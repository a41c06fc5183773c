/*
 * Maps class names to scanner types and creates a scanner for one class, or a combined scanner
 * over all registered classes when no class is given.
 */
using System.Collections.Immutable;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesScan;

#pragma warning disable IDE0060

public class DevicesScanFactory(ILifecycle lifecycle)
{
    private readonly ILifecycle _lifecycle = lifecycle;
    private ImmutableDictionary<string, Type> _deviceTypes = ImmutableDictionary<string, Type>.Empty;

    public void Register<TScanner>(string className) where TScanner : IDeviceScanner
    {
        // Registering a name again with a different type makes Add throw ArgumentException.
        _deviceTypes = _deviceTypes.Add(className, typeof(TScanner));
    }

    public IReadOnlyCollection<string> GetRegisteredClassNames()
    {
        return _deviceTypes.Keys.ToList();
    }

    public IDeviceScanner CreateScanner(string? className)
    {
        // A scan without a class runs the scanners of every registered class.
        if (className == null)
        {
            // The class names are copied at this call, so classes registered later are not part of
            // this combined scanner; CreateScanner is passed in as a delegate.
            return new AllDevicesScanner(GetRegisteredClassNames(), CreateScanner);
        }

        if (_deviceTypes.TryGetValue(className, out var scannerType))
        {
            // The scanner type needs a constructor taking the lifecycle, or CreateInstance throws.
            return (IDeviceScanner) Activator.CreateInstance(scannerType, _lifecycle)!;
        }

        throw new DeviceConnectException(
            DeviceSdkErrorCodes.E12UnableToCreateDeviceScannerClassNotRegistered,
            $"Unable to create device scanner. Scanner for device class \"{className}\" is not registered.", ExceptionCategory.NotAvailable);
    }
}
