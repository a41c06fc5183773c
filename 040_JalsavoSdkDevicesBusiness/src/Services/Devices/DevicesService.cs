/*
 * Keeps two registries keyed by identifier, one for devices found by scans and one for connected
 * devices. AddAvailableDevice merges a re-discovered device into its existing entry, and
 * ConnectDevice builds a device from an available entry through the factory, storing it only if
 * its Connect call succeeds. A disconnect through DisconnectDevice removes only the connected
 * entry, while a disconnect raised by the device itself also removes the available entry.
 */
using System.Collections.Immutable;
using Jalsavo.SeltaVex.Events;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.Lifecycle;

namespace Jalsavo.Sdk.Devices.Business.Services.Devices;

/// <summary>
/// Manages available and connected devices.
/// </summary>
[AutomaticInterface.GenerateAutomaticInterface]
public class DevicesService : IDevicesService
{
    private readonly DevicesFactory _devicesFactory;
    private ImmutableDictionary<string, AvailableDevice> _availableDevices = ImmutableDictionary<string, AvailableDevice>.Empty;
    private ImmutableDictionary<string, ConnectedDevice> _connectedDevices = ImmutableDictionary<string, ConnectedDevice>.Empty;

    public DevicesService(ILifecycleService lifecycleService)
    {
        // The lifecycle service is handed to the factory, which passes it to every device it
        // creates.
        _devicesFactory = new DevicesFactory(lifecycleService);

        lifecycleService.Initialize += (_, _) => InitializeService();
        lifecycleService.Shutdown += (_, _) => ShutdownService();
    }

    public Task InitializeService()
    {
        return Task.CompletedTask;
    }

    public Task<bool> ShutdownService()
    {
        // Shutdown clears only the available devices; connected devices and their subscriptions
        // stay in place.
        _availableDevices = ImmutableDictionary<string, AvailableDevice>.Empty;
        return Task.FromResult(true);
    }

    public void AddAvailableDevice(string deviceClass, AvailableDevice availableDevice)
    {
        // Merges the primary serial into the list without duplicates: SerialNumber "A" with
        // SerialNumbers ["B", "A"] yields A and B, compared case-sensitively.
        var serialNumberUnion = new HashSet<string>([availableDevice.SerialNumber]);
        serialNumberUnion.UnionWith(availableDevice.SerialNumbers);
        availableDevice.SerialNumbers = serialNumberUnion.ToList();

        availableDevice.Discovered = DateTimeOffset.UtcNow;

        // A re-discovery is matched by device class and primary serial, ignoring case; the
        // deviceClass argument is only used for logging.
        var existingDevice = _availableDevices.Values.FirstOrDefault(device =>
            string.Equals(device.DeviceClass, availableDevice.DeviceClass, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(device.SerialNumber, availableDevice.SerialNumber, StringComparison.OrdinalIgnoreCase));

        if (existingDevice != null)
        {
            // Reusing the stored identifier makes SetItem replace the old entry instead of adding
            // a second one for the same device.
            availableDevice.Identifier = existingDevice.Identifier;
            _availableDevices = _availableDevices.SetItem(availableDevice.Identifier, availableDevice);
            RLog.Info("Device {Identifier} ({DeviceClass}, {SerialNumber}) re-discovered, entry updated.", availableDevice.Identifier, deviceClass, availableDevice.SerialNumber);
        }
        else
        {
            // Add throws ArgumentException if the identifier is already a key holding a different
            // value.
            _availableDevices = _availableDevices.Add(availableDevice.Identifier, availableDevice);
            RLog.Info("Device {Identifier} ({DeviceClass}, {SerialNumber}) added.", availableDevice.Identifier, deviceClass, availableDevice.SerialNumber);
        }
    }

    public AvailableDevice? GetAvailableDevice(string identifier)
    {
        return _availableDevices.GetValueOrDefault(identifier);
    }

    public void RemoveAvailableDevice(string identifier)
    {
        _availableDevices = _availableDevices.Remove(identifier);
        RLog.Info("Device {Identifier} removed from available devices.", identifier);
    }

    public List<AvailableDevice> GetAvailableDevices()
    {
        return _availableDevices.Values.ToList();
    }

    public event EventHandler<ConnectedDevice>? DeviceConnected;

    public event EventHandler<string>? DeviceDisconnected;

    public ConnectedDevice? GetConnectedDevice(string identifier)
    {
        return _connectedDevices.GetValueOrDefault(identifier);
    }

    public void RemoveConnectedDevice(string identifier)
    {
        // Only drops the entry; unlike the private overload it does not unsubscribe, call
        // DeviceRemoved or raise DeviceDisconnected.
        _connectedDevices = _connectedDevices.Remove(identifier);
    }

    public List<ConnectedDevice> GetConnectedDevices()
    {
        return _connectedDevices.Values.ToList();
    }

    public void RegisterDeviceClass<TDevice>(string className) where TDevice : ConnectedDevice
    {
        _devicesFactory.Register<TDevice>(className);
    }

    private void AddConnectedDevice(ConnectedDevice device)
    {
        _connectedDevices = _connectedDevices.Add(device.Identifier, device);
        // The subscription lets a disconnect raised by the device reach
        // DeviceOnDeviceDisconnected; DeviceConnected fires after the entry is stored, so handlers
        // can already look it up.
        device.DeviceDisconnected += DeviceOnDeviceDisconnected;
        DeviceConnected?.Invoke(this, device);
    }

    private void RemoveConnectedDevice(ConnectedDevice device)
    {
        // Unsubscribing first keeps the handler from running again for a device already being
        // removed; DeviceDisconnected is raised last, after DeviceRemoved.
        device.DeviceDisconnected -= DeviceOnDeviceDisconnected;
        _connectedDevices = _connectedDevices.Remove(device.Identifier);
        device.DeviceRemoved();
        RLog.Info("Device {Identifier} removed from connected devices.", device.Identifier);
        DeviceDisconnected?.Invoke(this, device.Identifier);
    }

    /// <inheritdoc />
    /// <exception cref="DeviceConnectException">Unable to connect to device.</exception>
    public async Task<ConnectedDevice?> ConnectDevice(string identifier, IEnumerable<DeviceOperationParameter> parameters)
    {
        // An already connected identifier returns the existing device without connecting again,
        // and the parameters are ignored.
        var connectedDevice = GetConnectedDevice(identifier);
        if (connectedDevice != null)
        {
            return connectedDevice;
        }

        var availableDevice = GetAvailableDevice(identifier) ?? throw new DeviceConnectException(
            DeviceSdkErrorCodes.E6UnableToConnectDeviceNotAvailable,
            "Unable to connect device. Device is not available.", ExceptionCategory.NotAvailable);
        var device = _devicesFactory.CreateDevice(availableDevice.DeviceClass);
        device.Identifier = identifier;
        device.DeviceClass = availableDevice.DeviceClass;
        device.SerialNumber = availableDevice.SerialNumber;
        device.SerialNumbers = availableDevice.SerialNumbers;
        device.HardwareId = availableDevice.HardwareId;
        device.ModelName = availableDevice.ModelName;
        device.HardwareVersion = availableDevice.HardwareVersion;
        device.FirmwareVersion = availableDevice.FirmwareVersion;
        device.SoftwareVersion = availableDevice.SoftwareVersion;
        device.ConnectTime = DateTimeOffset.UtcNow;

        // On a failed Connect the new device is neither stored nor subscribed, and null is
        // returned.
        if (!await device.Connect(parameters))
        {
            return null;
        }

        AddConnectedDevice(device);

        return device;
    }

    /// <inheritdoc />
    /// <exception cref="DeviceDisconnectException">Unable to disconnect from device.</exception>
    public async Task<bool> DisconnectDevice(string identifier)
    {
        var connectedDevice = GetConnectedDevice(identifier) ?? throw new DeviceDisconnectException(
            DeviceSdkErrorCodes.E10DisconnectCancelledDeviceNotAvailable,
            "Unable to disconnect from device. Device is not available.", ExceptionCategory.NotAvailable);
        // Unsubscribing before Disconnect stops a device-raised disconnect from also removing the
        // available entry, so the device stays available for reconnecting.
        connectedDevice.DeviceDisconnected -= DeviceOnDeviceDisconnected;
        try
        {
            await connectedDevice.Disconnect();
        }
        catch
        {
            // On failure the subscription is restored and the exception rethrown, leaving the
            // device in the connected registry.
            connectedDevice.DeviceDisconnected += DeviceOnDeviceDisconnected;
            throw;
        }
        RemoveConnectedDevice(connectedDevice);

        return true;
    }

    private void DeviceOnDeviceDisconnected(object? sender, Device device)
    {
        var connectedDevice = GetConnectedDevice(device.Identifier);
        // Ignores devices that are not, or no longer, in the connected registry.
        if (connectedDevice == null) return;

        RemoveConnectedDevice(connectedDevice);
        // A device that disconnects on its own is also dropped from the available devices, so it
        // must be discovered again before ConnectDevice accepts it.
        RemoveAvailableDevice(device.Identifier);
    }
}
