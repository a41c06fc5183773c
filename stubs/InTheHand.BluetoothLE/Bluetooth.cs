// Stand-in for InTheHand.BluetoothLE (namespace InTheHand.Bluetooth): no Bluetooth radio, so no advertisement arrives and no device is found.
namespace InTheHand.Bluetooth;

public static class Bluetooth
{
    public static event EventHandler<BluetoothAdvertisingEvent>? AdvertisementReceived;

    /// <summary>
    /// Always false here, while the library reports whether a Bluetooth radio is available.
    /// </summary>
    public static Task<bool> GetAvailabilityAsync() => Task.FromResult(false);

    /// <summary>
    /// Throws here, whereas the library starts an LE scan that raises AdvertisementReceived for
    /// matching advertisements, so that event is never raised in this stub.
    /// </summary>
    public static Task<BluetoothLEScan> RequestLEScanAsync(BluetoothLEScanOptions options) =>
        throw new PlatformNotSupportedException("Bluetooth LE is not available.");
}

public sealed class BluetoothLEScanOptions
{
    public bool AcceptAllAdvertisements { get; set; }
    public IList<BluetoothLEScanFilter> Filters { get; } = new List<BluetoothLEScanFilter>();
}

public sealed class BluetoothLEScanFilter
{
    public IList<Guid> Services { get; } = new List<Guid>();
    public string? Name { get; set; }
    public string? NamePrefix { get; set; }
}

public sealed class BluetoothLEScan
{
    public void Stop()
    {
    }
}

public sealed class BluetoothAdvertisingEvent : EventArgs
{
    public BluetoothDevice Device { get; } = null!;
    public Guid[]? Uuids { get; }
    public string Name { get; } = string.Empty;
    public IReadOnlyDictionary<ushort, byte[]>? ManufacturerData { get; }
    public short Rssi { get; }
}

public sealed class BluetoothDevice
{
    private BluetoothDevice()
    {
    }

    public string Id { get; } = string.Empty;
    public string Name { get; } = string.Empty;
    public RemoteGattServer Gatt { get; } = new();

    public event EventHandler? GattServerDisconnected;

    public static Task<BluetoothDevice?> FromIdAsync(string id) => Task.FromResult<BluetoothDevice?>(null);
}

public sealed class RemoteGattServer
{
    public bool IsConnected => false;

    public Task ConnectAsync() => throw new PlatformNotSupportedException("Bluetooth LE is not available.");

    public void Disconnect()
    {
    }

    public Task<short> ReadRssi() => throw new NotSupportedException();

    public Task<GattService?> GetPrimaryServiceAsync(Guid service) => Task.FromResult<GattService?>(null);
}

public sealed class GattService
{
    public Task<GattCharacteristic?> GetCharacteristicAsync(Guid characteristic) => Task.FromResult<GattCharacteristic?>(null);
}

public sealed class GattCharacteristic
{
    public event EventHandler<GattCharacteristicValueChangedEventArgs>? CharacteristicValueChanged;

    public Task<byte[]> ReadValueAsync() => throw new PlatformNotSupportedException();

    public Task WriteValueWithResponseAsync(byte[] value) => throw new PlatformNotSupportedException();

    public Task WriteValueWithoutResponseAsync(byte[] value) => throw new PlatformNotSupportedException();

    public Task StartNotificationsAsync() => throw new PlatformNotSupportedException();

    public Task StopNotificationsAsync() => Task.CompletedTask;
}

public sealed class GattCharacteristicValueChangedEventArgs : EventArgs
{
    public GattCharacteristicValueChangedEventArgs(byte[]? value) => Value = value;

    public byte[]? Value { get; }
}
