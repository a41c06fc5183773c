/*
 * Keeps metadata of the measurements the hub reports in a bounded in-memory buffer, so callers can
 * ask for what arrived since a given time. As a hosted service it attaches its handler to the
 * hub's MeasurementReceived event on start and detaches it on stop or dispose; the _subscribed
 * flag stops a repeated start or stop from adding or removing the handler twice. Each event is
 * mapped outside the lock and appended under it, the oldest entries are dropped past the cap, and
 * MeasurementRecorded is raised after the lock is released.
 */
using Microsoft.Extensions.Hosting;
using Zalralix.Mcp.Dtos;
using Zalralix.Services;

namespace Zalralix.Mcp;

public sealed class McpMeasurementCollector : IHostedService, IDisposable
{
    /// <summary>
    /// When a 257th entry arrives the oldest is evicted, so GetRecent returns at most 256 entries.
    /// </summary>
    private const int MaxBuffered = 256;

    private readonly IElementsHubService _hub;
    private readonly object _lock = new();
    private readonly LinkedList<RecentMeasurementDto> _buffer = new();

    private bool _subscribed;

    public McpMeasurementCollector(IElementsHubService hub)
    {
        _hub = hub;
    }

    /// <summary>Raised, possibly from another thread, whenever one more measurement has arrived.</summary>
    public event Action? MeasurementRecorded;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_subscribed)
        {
            _hub.MeasurementReceived += OnMeasurementReceived;
            _subscribed = true;
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Unsubscribe();
        return Task.CompletedTask;
    }

    public void Dispose() => Unsubscribe();

    /// <summary>Everything received after <paramref name="since"/>, oldest first; the whole buffer if <c>null</c>.</summary>
    public IReadOnlyList<RecentMeasurementDto> GetRecent(DateTimeOffset? since)
    {
        lock (_lock)
        {
            // ReceivedAt is the collector's own arrival time, and the strict comparison leaves out
            // an entry stamped exactly at since; the list is copied under the lock, so callers get
            // a snapshot.
            return _buffer
                .Where(measurement => !since.HasValue || measurement.ReceivedAt > since.Value)
                .ToList();
        }
    }

    private void OnMeasurementReceived(object? sender, ElementsHubMeasurementEventArgs args)
    {
        var measurement = MapMetadata(args);

        lock (_lock)
        {
            _buffer.AddLast(measurement);
            while (_buffer.Count > MaxBuffered)
                _buffer.RemoveFirst();
        }

        MeasurementRecorded?.Invoke();
    }

    /// <summary>
    /// Only identity and metadata; the samples are not copied.
    /// </summary>
    private static RecentMeasurementDto MapMetadata(ElementsHubMeasurementEventArgs args)
    {
        var meta = args.Measurement.Meta;
        var component = args.Measurement.Component;
        // Meta values win and component fields fill in where they are null; Index comes from meta
        // alone.
        return new RecentMeasurementDto(
            args.DeviceIdentifier,
            args.DeviceSerialNumber,
            DateTimeOffset.UtcNow,
            meta.SourceIdentifier ?? component.SourceIdentifier,
            (meta.MeasurementType ?? component.Type).ToString(),
            meta.Timestamp ?? component.Timestamp,
            meta.Name ?? component.Name,
            meta.Index);
    }

    private void Unsubscribe()
    {
        if (_subscribed)
        {
            _hub.MeasurementReceived -= OnMeasurementReceived;
            _subscribed = false;
        }
    }
}
