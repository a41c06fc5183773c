/*
 * Runs a BLE advertisement scan through InTheHand's static Bluetooth API and translates each
 * platform advertising event into a BleAdvertisement raised through AdvertisementReceived. Every
 * device seen is remembered by id under a lock, so Create can later build an
 * InTheHandBleGattClient from the same BluetoothDevice instance, falling back to a lookup by id.
 * StartAsync does nothing while a scan is held; StopAsync and DisposeAsync detach the handler and
 * drop the scan so that StartAsync can run again.
 */
using System.Collections.Concurrent;
using InTheHand.Bluetooth;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Ble.Business.Entities;

namespace Jalsavo.Sdk.Devices.Ble.Business.Communications;

/// <summary>
/// <see cref="IBleScanner"/> implementation backed by InTheHand's cross-platform Bluetooth.
/// One instance handles one scan session; construct a new instance for each scan.
/// </summary>
public sealed class InTheHandBleScanner : IBleScanner, IAsyncDisposable, IBleGattClientFactory
{
    /// <summary>
    /// Case-insensitive device ids; written by the advertisement handler and read by Create, hence
    /// the lock. Stopping does not clear it, so devices from earlier scans stay resolvable.
    /// </summary>
    private readonly Dictionary<string, BluetoothDevice> _devicesById = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _devicesLock = new();

    private BluetoothLEScan? _scan;

    public event EventHandler<BleAdvertisement>? AdvertisementReceived;

    public bool IsScanning => _scan != null;

    public async Task StartAsync(BleScanFilter filter, CancellationToken cancellationToken = default)
    {
        if (_scan != null)
        {
            return;
        }

        var available = await Bluetooth.GetAvailabilityAsync();
        if (!available)
        {
            throw new InvalidOperationException("Bluetooth LE is not available on this host.");
        }

        // Bluetooth.AdvertisementReceived is a static event, so it holds this instance until
        // StopAsync or DisposeAsync removes the handler.
        Bluetooth.AdvertisementReceived += OnAdvertisementReceived;

        // All advertisements are accepted only when there are no required services and no name
        // prefix. Example: two required services plus the prefix "AB" produce three separate
        // filter entries, one per service and one for the prefix.
        var options = new BluetoothLEScanOptions
        {
            AcceptAllAdvertisements = filter.RequiredAdvertisingServices.Count == 0
                && string.IsNullOrEmpty(filter.NamePrefix),
        };

        foreach (var svc in filter.RequiredAdvertisingServices)
        {
            options.Filters.Add(new BluetoothLEScanFilter
            {
                Services = { svc },
            });
        }

        if (!string.IsNullOrEmpty(filter.NamePrefix))
        {
            options.Filters.Add(new BluetoothLEScanFilter
            {
                NamePrefix = filter.NamePrefix,
            });
        }

        _scan = await Bluetooth.RequestLEScanAsync(options);
    }

    public Task StopAsync()
    {
        if (_scan == null)
        {
            return Task.CompletedTask;
        }

        Bluetooth.AdvertisementReceived -= OnAdvertisementReceived;
        try
        {
            // A failing Stop is only logged, and the finally clears the scan so IsScanning reports
            // false either way.
            _scan.Stop();
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "InTheHand scan stop threw.");
        }
        finally
        {
            _scan = null;
        }
        return Task.CompletedTask;
    }

    public IBleGattClient Create(BleAdvertisement advertisement)
    {
        BluetoothDevice? device;
        lock (_devicesLock)
        {
            // Devices seen during a scan are reused; otherwise the device is resolved by id,
            // waiting synchronously, and a null result throws InvalidOperationException.
            _devicesById.TryGetValue(advertisement.DeviceId, out device);
        }

        device ??= BluetoothDevice.FromIdAsync(advertisement.DeviceId).GetAwaiter().GetResult()
                   ?? throw new InvalidOperationException($"BluetoothDevice {advertisement.DeviceId} no longer available.");

        return new InTheHandBleGattClient(device);
    }

    public ValueTask DisposeAsync()
    {
        Bluetooth.AdvertisementReceived -= OnAdvertisementReceived;
        try
        {
            _scan?.Stop();
        }
        catch
        {
            // Best-effort.
        }
        _scan = null;
        return ValueTask.CompletedTask;
    }

    private void OnAdvertisementReceived(object? sender, BluetoothAdvertisingEvent ev)
    {
        try
        {
            lock (_devicesLock)
            {
                // The latest BluetoothDevice for an id replaces any earlier one before the
                // advertisement is translated.
                _devicesById[ev.Device.Id] = ev.Device;
            }

            // Each platform UUID is cast to Guid; a null list becomes empty, as does null
            // manufacturer data below. Name comes from the event and LocalName from the device.
            var uuids = ev.Uuids?.Select(uuid => (Guid)uuid).ToList() ?? new List<Guid>();
            var advertisement = new BleAdvertisement
            {
                DeviceId = ev.Device.Id,
                Name = ev.Name,
                LocalName = ev.Device.Name,
                ServiceUuids = uuids,
                ManufacturerData = ev.ManufacturerData ?? new Dictionary<ushort, byte[]>(),
                Rssi = ev.Rssi,
            };
            AdvertisementReceived?.Invoke(this, advertisement);
        }
        catch (Exception ex)
        {
            // Translation errors are logged rather than rethrown, so one bad advertisement does
            // not break the platform's event dispatch.
            RLog.Warning(ex, "Error while translating BLE advertisement.");
        }
    }
}
