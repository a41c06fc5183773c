/*
 * Keeps a short per-device history of published measurements and passes each new one to live
 * readers. On construction it subscribes to device connect and disconnect events and to each
 * device already connected, so every followed device's MeasurementPublished event reaches Record.
 * Record stamps a globally increasing id, appends to that device's list, trims it, and writes to
 * every channel registered for the device. Stream registers a channel, replays the kept history,
 * then reads the channel, using ids to skip duplicates. Disconnecting unhooks the device and
 * completes its readers' channels, which ends their streams.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.Devices;

namespace Jalsavo.ElementsHub.Business.Devices
{
  /// <summary>
  /// Acts as a ring buffer per device, allowing test runners to retrieve measurements
  /// taken before they connected to the device's measurement stream.
  /// </summary>
  public sealed class MeasurementEventLog : IHostedService, IDisposable
  {
    /// <summary>
    /// Maximum number of measurements remembered per device.
    /// </summary>
    public const int Capacity = 50;

    /// <summary>
    /// Maximum time a measurement is remembered per device.
    /// </summary>
    public static readonly TimeSpan Retention = TimeSpan.FromMinutes(10);

    private readonly IDevicesService _devices;
    /// <summary>
    /// Per-device history, keyed case-insensitively; each list is locked whenever it is read or
    /// changed.
    /// </summary>
    private readonly ConcurrentDictionary<string, LinkedList<LoggedMeasurement>> _logs = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, List<Channel<LoggedMeasurement>>> _listeners = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Remembers each handler so it can be detached later; TryAdd stops a device from being
    /// subscribed twice if it appears both in the initial list and in a connect event.
    /// </summary>
    private readonly ConcurrentDictionary<ConnectedDevice, EventHandler<MeasurementComponent>> _subscriptions = new();
    /// <summary>
    /// Shared by all devices and raised atomically, so ids are unique and increasing across every
    /// log.
    /// </summary>
    private long _lastId;

    public MeasurementEventLog(IDevicesService devices)
    {
      _devices = devices;
      _devices.DeviceConnected += OnDeviceConnected;
      _devices.DeviceDisconnected += OnDeviceDisconnected;

      foreach (ConnectedDevice device in _devices.GetConnectedDevices())
      {
        Follow(device);
      }
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Streams the measurements the device has remembered after the given id, then every new one as it arrives.
    /// </summary>
    public async IAsyncEnumerable<LoggedMeasurement> Stream(string deviceId, long? afterId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
      Channel<LoggedMeasurement> channel = Channel.CreateUnbounded<LoggedMeasurement>(new UnboundedChannelOptions { SingleReader = true });

      // The channel is registered before history is read, so a measurement recorded in between is
      // not lost; the cursor check below drops the resulting duplicate.
      List<Channel<LoggedMeasurement>> listeners = _listeners.GetOrAdd(deviceId, _ => []);
      lock (listeners)
      {
        listeners.Add(channel);
      }

      try
      {
        // Capture the cursor before replaying, so anything already replayed is not yielded from the live stream.
        long cursor = afterId ?? long.MaxValue;

        // Without afterId, nothing is replayed and no filtering happens, so only new measurements
        // are yielded. Example: afterId 5 with kept ids 4, 6, 7 replays 6 and 7; a live 7 is then
        // skipped.
        if (afterId != null)
        {
          foreach (LoggedMeasurement entry in Kept(deviceId).Where(entry => entry.Id > afterId.Value))
          {
            cursor = entry.Id;
            yield return entry;
          }
        }

        await foreach (LoggedMeasurement entry in channel.Reader.ReadAllAsync(cancellationToken))
        {
          if (afterId != null && entry.Id <= cursor) continue;

          yield return entry;
        }
      }
      finally
      {
        // Removal stops Record from writing to a channel nobody reads any more.
        lock (listeners)
        {
          listeners.Remove(channel);
        }
      }
    }

    private IReadOnlyList<LoggedMeasurement> Kept(string deviceId)
    {
      if (!_logs.TryGetValue(deviceId, out LinkedList<LoggedMeasurement>? log))
      {
        return [];
      }

      lock (log)
      {
        // Copies under the lock so the caller can enumerate while Record keeps trimming the
        // original.
        return log.ToList();
      }
    }

    private void OnDeviceConnected(object? sender, ConnectedDevice device) => Follow(device);

    private void Follow(ConnectedDevice device)
    {
      // Captures the identifier so measurements are filed under the device's id.
      EventHandler<MeasurementComponent> handler = (_, component) => Record(device.Identifier, component);

      if (_subscriptions.TryAdd(device, handler))
      {
        device.MeasurementPublished += handler;
      }
    }

    private void OnDeviceDisconnected(object? sender, string deviceId)
    {
      // Snapshots the matches with ToList because entries are removed from the dictionary inside
      // the loop.
      foreach ((ConnectedDevice device, EventHandler<MeasurementComponent> handler) in _subscriptions.Where(entry => string.Equals(entry.Key.Identifier, deviceId, StringComparison.OrdinalIgnoreCase)).ToList())
      {
        device.MeasurementPublished -= handler;
        _subscriptions.TryRemove(device, out _);
      }

      if (_listeners.TryGetValue(deviceId, out List<Channel<LoggedMeasurement>>? listeners))
      {
        lock (listeners)
        {
          foreach (Channel<LoggedMeasurement> channel in listeners)
          {
            // Completion ends the ReadAllAsync loop in Stream; the channel itself leaves the list
            // in Stream's finally block.
            channel.Writer.TryComplete();
          }
        }
      }
    }

    private void Record(string deviceId, MeasurementComponent component)
    {
      var entry = new LoggedMeasurement(Interlocked.Increment(ref _lastId), component, DateTimeOffset.UtcNow);

      LinkedList<LoggedMeasurement> log = _logs.GetOrAdd(deviceId, _ => []);
      lock (log)
      {
        log.AddLast(entry);

        // Drops oldest entries while there are more than 50 or the oldest is over 10 minutes older
        // than the new entry; the new entry itself never qualifies, since its age difference is
        // zero.
        while (log.Count > Capacity || (log.First != null && entry.PublishedAt - log.First.Value.PublishedAt > Retention))
        {
          log.RemoveFirst();
        }
      }

      if (_listeners.TryGetValue(deviceId, out List<Channel<LoggedMeasurement>>? listeners))
      {
        lock (listeners)
        {
          foreach (Channel<LoggedMeasurement> channel in listeners)
          {
            // Unbounded channels accept every write until completed; a false result is ignored.
            channel.Writer.TryWrite(entry);
          }
        }
      }
    }

    /// <inheritdoc />
    public void Dispose()
    {
      _devices.DeviceConnected -= OnDeviceConnected;
      _devices.DeviceDisconnected -= OnDeviceDisconnected;

      foreach ((ConnectedDevice device, EventHandler<MeasurementComponent> handler) in _subscriptions)
      {
        device.MeasurementPublished -= handler;
      }

      // Cleared after detaching, so the dictionary holds no handlers still attached to devices.
      _subscriptions.Clear();
    }
  }
}
