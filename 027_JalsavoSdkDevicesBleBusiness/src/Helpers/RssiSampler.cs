using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Ble.Business.Communications;
namespace Jalsavo.Sdk.Devices.Ble.Business.Helpers;
/// <summary>
/// Periodically polls a connection's signal strength (RSSI) on a background
/// loop and hands each successful sample to a callback.
/// </summary>
/// <remarks>
/// <para>
/// BLE exposes RSSI as a point-in-time number rather than a push notification, so samples
/// are taken explicitly with <see cref="IBleGattClient.ReadRssiAsync"/>.
/// </para>
/// <para>
/// Sampling errors are swallowed and logged rather than propagated, so they never tear the
/// connection down. The loop stops after a failed read, once the client reports it is no
/// longer connected, or when <see cref="Stop"/> is called.
/// </para>
/// </remarks>
internal sealed class RssiSampler
{
    /// <summary>
    /// Accessor for the client being sampled. A lambda over the owner's client property rather
    /// than an <see cref="IBleGattClient"/> captured by value, so the loop observes the new
    /// client if the owner reconnects while a sampler is still running.
    /// </summary>
    private readonly Func<IBleGattClient> _clientAccessor;
    private readonly Action<int> _onSample;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Neither argument is null-checked; a null accessor makes the loop stop on its first pass, and
    /// a null callback makes the first read end it.
    /// </summary>
    public RssiSampler(Func<IBleGattClient> clientAccessor, Action<int> onSample)
    {
        _clientAccessor = clientAccessor;
        _onSample = onSample;
    }

    /// <summary>Starts sampling every <paramref name="interval"/>. Restarts cleanly if already running.</summary>
    public void Start(TimeSpan interval)
    {
        // Cancelling any earlier loop first keeps at most one loop per sampler that this class
        // still holds a token for.
        Stop();
        _cts = new CancellationTokenSource();
        // The token is read while the lambda runs on the pool thread, so a Stop that runs before
        // that can make the read throw and the loop never start.
        _ = Task.Run(() => LoopAsync(interval, _cts.Token));
    }

    /// <summary>Stops sampling. Safe to call when not running.</summary>
    public void Stop()
    {
        try
        {
            // Cancel can throw if the source was already disposed; that is ignored so Stop never
            // fails.
            _cts?.Cancel();
        }
        catch
        {
            // Already cancelled/disposed.
        }
        _cts?.Dispose();
        _cts = null;
    }

    private async Task LoopAsync(TimeSpan interval, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            IBleGattClient client;
            try
            {
                // The accessor can throw, for example while the owner has no client yet, and that
                // ends the loop quietly.
                client = _clientAccessor();
            }
            catch
            {
                break;
            }

            // A disconnected client ends the loop rather than waiting, so a later reconnect must
            // call Start again.
            if (!client.IsConnected)
            {
                return;
            }

            try
            {
                var rssi = await client.ReadRssiAsync(cancellationToken);
                _onSample(rssi);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during a read is a normal stop and is not logged.
                break;
            }
            catch (Exception ex)
            {
                // Any other read error ends sampling for good; it is logged at debug level and
                // never reaches the connection.
                RLog.Debug(ex, "RSSI read failed for {DeviceId}; stopping sampler.", client.DeviceId);
                break;
            }

            try
            {
                // The wait comes after each read, so the first sample is taken straight away and
                // later ones follow one interval apart.
                await Task.Delay(interval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
