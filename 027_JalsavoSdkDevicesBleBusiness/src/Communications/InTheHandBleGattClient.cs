/*
 * Wraps one InTheHand Bluetooth device as a GATT client that connects on demand, reads and writes
 * characteristics, and subscribes to notifications. Every characteristic operation goes through
 * GetCharacteristicAsync, which connects first if needed and then resolves the service and
 * characteristic, caching both so later calls for the same pair skip discovery. Platform
 * exceptions from reads, writes and subscribes are rethrown as BleCommunicationException with an
 * operation-specific error code. The device's GattServerDisconnected event is forwarded as
 * Disconnected from construction until DisposeAsync unhooks it.
 */
using System.Collections.Concurrent;
using InTheHand.Bluetooth;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Ble.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Errors;

namespace Jalsavo.Sdk.Devices.Ble.Business.Communications;

/// <summary>
/// <see cref="IBleGattClient"/> backed by an InTheHand <see cref="BluetoothDevice"/>.
/// </summary>
internal sealed class InTheHandBleGattClient : IBleGattClient, IAsyncDisposable
{
    private readonly BluetoothDevice _device;
    /// <summary>
    /// Services keyed by service UUID, filled lazily by GetCharacteristicAsync; this class adds
    /// entries but never removes them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, GattService> _services = new();
    /// <summary>
    /// Keyed by the (service, characteristic) pair, so the same characteristic UUID under two
    /// different services is cached as two separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid Service, Guid Characteristic), GattCharacteristic> _characteristics = new();

    public InTheHandBleGattClient(BluetoothDevice device)
    {
        _device = device;
        // Hooked here and unhooked only in DisposeAsync, so the device keeps a reference to this
        // client until it is disposed.
        _device.GattServerDisconnected += OnGattServerDisconnected;
    }

    public string DeviceId => _device.Id;

    public bool IsConnected => _device.Gatt.IsConnected;

    public event EventHandler? Disconnected;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // An already connected device returns at once, so calling this repeatedly does not
        // reconnect.
        if (_device.Gatt.IsConnected)
        {
            return;
        }

        await _device.Gatt.ConnectAsync();
    }

    public Task DisconnectAsync()
    {
        try
        {
            _device.Gatt.Disconnect();
        }
        catch (Exception ex)
        {
            // Disconnect failures are only logged, so callers always get a completed task from
            // this method.
            RLog.Warning(ex, "Disconnect threw for {DeviceId}", _device.Id);
        }
        return Task.CompletedTask;
    }

    public async Task<int> ReadRssiAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await _device.Gatt.ReadRssi();
        }
        catch (NotSupportedException)
        {
            // int.MinValue is the sentinel for a platform that does not support reading RSSI; any
            // other exception propagates unchanged.
            return int.MinValue;
        }
    }

    public async Task<byte[]> ReadAsync(Guid serviceUuid, Guid characteristicUuid, CancellationToken cancellationToken = default)
    {
        // Resolution sits outside the try, so a missing service or characteristic surfaces with
        // its own NotFound code (E48 or E49) rather than the read-failed code E50.
        var characteristic = await GetCharacteristicAsync(serviceUuid, characteristicUuid);
        try
        {
            return await characteristic.ReadValueAsync();
        }
        catch (Exception ex)
        {
            throw new BleCommunicationException(BleErrorCodes.E50GattReadFailed, $"GATT read failed for characteristic {characteristicUuid} on service {serviceUuid}.", ex, ExceptionCategory.Communication);
        }
    }

    public async Task WriteAsync(Guid serviceUuid, Guid characteristicUuid, byte[] data, bool withResponse = true, CancellationToken cancellationToken = default)
    {
        var characteristic = await GetCharacteristicAsync(serviceUuid, characteristicUuid);
        try
        {
            // The default writes with response; the without-response path gets no confirmation
            // from the device.
            if (withResponse)
            {
                await characteristic.WriteValueWithResponseAsync(data);
            }
            else
            {
                await characteristic.WriteValueWithoutResponseAsync(data);
            }
        }
        catch (Exception ex)
        {
            throw new BleCommunicationException(BleErrorCodes.E51GattWriteFailed, $"GATT write failed for characteristic {characteristicUuid} on service {serviceUuid}.", ex, ExceptionCategory.Communication);
        }
    }

    public async Task<IAsyncDisposable> SubscribeAsync(
        Guid serviceUuid,
        Guid characteristicUuid,
        Action<byte[]> onValueChanged,
        CancellationToken cancellationToken = default)
    {
        var characteristic = await GetCharacteristicAsync(serviceUuid, characteristicUuid);

        // Local function capturing the caller's callback; the same delegate instance is handed to
        // Subscription so that removing it later matches the one added here.
        void Handler(object? _, GattCharacteristicValueChangedEventArgs args)
        {
            // Null payloads are dropped, and exceptions from the caller's callback are logged so
            // they do not escape into the platform's event dispatch.
            if (args.Value != null)
            {
                try
                {
                    onValueChanged(args.Value);
                }
                catch (Exception ex)
                {
                    RLog.Warning(ex, "BLE notification handler threw for {Characteristic}", characteristicUuid);
                }
            }
        }

        // The handler is attached before notifications start so early values are not lost; if
        // starting fails it is detached again, leaving no handler behind.
        characteristic.CharacteristicValueChanged += Handler;
        try
        {
            await characteristic.StartNotificationsAsync();
        }
        catch (Exception ex)
        {
            characteristic.CharacteristicValueChanged -= Handler;
            throw new BleCommunicationException(BleErrorCodes.E52NotificationSubscribeFailed, $"Failed to subscribe to characteristic {characteristicUuid}.", ex, ExceptionCategory.Communication);
        }

        return new Subscription(characteristic, Handler);
    }

    public async ValueTask DisposeAsync()
    {
        // Unhooked before disconnecting, so the disconnect below is not forwarded through
        // Disconnected.
        _device.GattServerDisconnected -= OnGattServerDisconnected;
        try
        {
            if (_device.Gatt.IsConnected)
            {
                _device.Gatt.Disconnect();
            }
        }
        catch
        {
            // Best-effort.
        }
        await Task.CompletedTask;
    }

    private void OnGattServerDisconnected(object? sender, EventArgs e)
    {
        // Re-raised with this client as sender and empty arguments, so subscribers never see the
        // platform device or its event arguments.
        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Order is connect, then cache, then service, then characteristic. Example: the first call for
    /// (S, C1) discovers both S and C1; a later call for (S, C2) reuses the cached S and only
    /// discovers C2.
    /// </summary>
    private async Task<GattCharacteristic> GetCharacteristicAsync(Guid serviceUuid, Guid characteristicUuid)
    {
        if (!_device.Gatt.IsConnected)
        {
            await _device.Gatt.ConnectAsync();
        }

        var key = (serviceUuid, characteristicUuid);
        if (_characteristics.TryGetValue(key, out var cached))
        {
            return cached;
        }

        if (!_services.TryGetValue(serviceUuid, out var service))
        {
            // A missing service throws NotFound and is not cached, so the next call retries
            // discovery.
            service = await _device.Gatt.GetPrimaryServiceAsync(serviceUuid) ?? throw new BleCommunicationException(BleErrorCodes.E48GattServiceNotFound, $"GATT service {serviceUuid} not found on device {_device.Id}.", ExceptionCategory.NotFound);
            _services[serviceUuid] = service;
        }

        var characteristic = await service.GetCharacteristicAsync(characteristicUuid) ?? throw new BleCommunicationException(BleErrorCodes.E49GattCharacteristicNotFound, $"GATT characteristic {characteristicUuid} not found in service {serviceUuid}.", ExceptionCategory.NotFound);
        _characteristics[key] = characteristic;
        return characteristic;
    }

    private sealed class Subscription : IAsyncDisposable
    {
        private readonly GattCharacteristic _characteristic;
        private readonly EventHandler<GattCharacteristicValueChangedEventArgs> _handler;
        private bool _disposed;

        public Subscription(GattCharacteristic characteristic, EventHandler<GattCharacteristicValueChangedEventArgs> handler)
        {
            _characteristic = characteristic;
            _handler = handler;
        }

        public async ValueTask DisposeAsync()
        {
            // The flag makes a second dispose a no-op.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // The handler is removed before stopping notifications so no callbacks arrive once
            // dispose begins, even when the stop call fails; that failure is only logged at debug
            // level.
            _characteristic.CharacteristicValueChanged -= _handler;
            try
            {
                await _characteristic.StopNotificationsAsync();
            }
            catch (Exception ex)
            {
                RLog.Debug(ex, "StopNotifications threw on dispose.");
            }
        }
    }
}
