/*
 * Declares a scanner that, after StartAsync with a filter, raises AdvertisementReceived for
 * matching advertisements until stopped.
 */
using Jalsavo.Sdk.Devices.Ble.Business.Entities;

namespace Jalsavo.Sdk.Devices.Ble.Business.Communications;

public interface IBleScanner : IAsyncDisposable
{
    bool IsScanning { get; }

    event EventHandler<BleAdvertisement>? AdvertisementReceived;

    Task StartAsync(BleScanFilter filter, CancellationToken cancellationToken = default);
    Task StopAsync();
}
