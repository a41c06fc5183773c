/*
 * Declares an async client for one BLE device: connect and disconnect, read signal strength, and
 * read, write or subscribe to characteristics addressed by service and characteristic UUID.
 */
using Jalsavo.Sdk.Devices.Ble.Business.Entities;

namespace Jalsavo.Sdk.Devices.Ble.Business.Communications;

public interface IBleGattClient : IAsyncDisposable
{
    string DeviceId { get; }
    bool IsConnected { get; }

    event EventHandler? Disconnected;

    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync();

    Task<int> ReadRssiAsync(CancellationToken cancellationToken = default);

    Task<byte[]> ReadAsync(Guid serviceUuid, Guid characteristicUuid, CancellationToken cancellationToken = default);

    /// <summary>
    /// Passing false for withResponse asks for a write without response.
    /// </summary>
    Task WriteAsync(
        Guid serviceUuid,
        Guid characteristicUuid,
        byte[] data,
        bool withResponse = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The returned handle is the subscription that feeds onValueChanged.
    /// </summary>
    Task<IAsyncDisposable> SubscribeAsync(
        Guid serviceUuid,
        Guid characteristicUuid,
        Action<byte[]> onValueChanged,
        CancellationToken cancellationToken = default);
}
