using System.Collections.Concurrent;
using AutomaticInterface;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Business.Services.DevicesImageStreaming;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesImageStreaming;

/// <summary>
/// Service for managing live image streaming from devices.
/// Implements single-stream-per-device-per-source architecture:
/// - One stream per (deviceId, sourceKey) pair
/// - Parameters (exposure, scale, format) configured at stream start
/// - Manual stop required to end stream
/// </summary>
[GenerateAutomaticInterface]
public class DevicesImageStreamingService : IDevicesImageStreamingService
{
    private readonly IDevicesService _devicesService;
    /// <summary>
    /// Keyed by GetStreamKey, so there is at most one entry per device and source pair.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImageStream> _activeStreams = new();

    /// <summary>
    /// Creates an image streaming service from an existing device service.
    /// </summary>
    /// <param name="devicesService">Initialized device service that owns the connected device sessions.</param>
    public DevicesImageStreamingService(IDevicesService devicesService)
    {
        _devicesService = devicesService;
        // Attached once for the life of this instance, so a disconnect clears streams without
        // callers having to stop them.
        devicesService.DeviceDisconnected += OnDeviceDisconnected;
    }

    /// <summary>
    /// Automatically stops all image streams when a device is disconnected.
    /// This ensures that streams are not left active after physical device removal or explicit disconnect,
    /// and prevents memory leaks from orphaned stream state.
    /// </summary>
    /// <param name="sender">The device service that raised the event.</param>
    /// <param name="deviceId">The ID of the device that was disconnected.</param>
    private void OnDeviceDisconnected(object? sender, string deviceId)
    {
        StopAllStreamsForDevice(deviceId);
    }

    /// <summary>
    /// Starts an image stream for a device and source.
    /// </summary>
    /// <param name="deviceId">Device identity (hardware identifier) - can connect to multiple devices simultaneously.</param>
    /// <param name="sourceKey">Source of images to stream (e.g., "gonio-camera").</param>
    /// <param name="exposureTimeMilliseconds">Exposure time for captures.</param>
    /// <param name="scaleFactor">Scale factor for resizing images (0.0-1.0).</param>
    /// <param name="mimeType">MIME type for encoding (e.g., "image/png").</param>
    /// <param name="quality">Quality for lossy encoding (0.0-1.0, used for JPEG/WebP).</param>
    /// <returns>The image stream object.</returns>
    public ImageStream StartStream(
        string deviceId,
        string sourceKey,
        double? exposureTimeMilliseconds = null,
        double? scaleFactor = 1.0,
        string? mimeType = null,
        double? quality = null)
    {
        var device = _devicesService.GetConnectedDevice(deviceId);
        if (device == null)
        {
            throw new DeviceConnectException(
                DeviceSdkErrorCodes.E6UnableToConnectDeviceNotAvailable,
                $"Device '{deviceId}' is not connected.",
                ExceptionCategory.NotAvailable);
        }

        // For example, device "d1" with source "gonio-camera" gives the key "d1:gonio-camera".
        var streamKey = GetStreamKey(deviceId, sourceKey);

        // The record stores the resolved defaults: scale 1.0, "image/png" and quality 0.85. The
        // device at the next call gets the raw nullable arguments.
        var stream = new ImageStream
        {
            DeviceId = deviceId,
            SourceKey = sourceKey,
            Device = device,
            ExposureTimeMilliseconds = exposureTimeMilliseconds,
            ScaleFactor = scaleFactor ?? 1.0,
            MimeType = mimeType ?? "image/png",
            Quality = quality ?? 0.85
        };

        // The device starts before the stream is registered, so if StartImageStream throws,
        // nothing is recorded. The indexer replaces any existing entry for the same pair.
        device.StartImageStream(sourceKey, exposureTimeMilliseconds, scaleFactor, mimeType, quality);
        _activeStreams[streamKey] = stream;
        
        return stream;
    }

    /// <summary>
    /// Stops an image stream for a device and source.
    /// </summary>
    /// <param name="deviceId">Device identity.</param>
    /// <param name="sourceKey">Source of images to stop streaming.</param>
    /// <returns>True if the stream was stopped, false if it wasn't active.</returns>
    public bool StopStream(string deviceId, string sourceKey)
    {
        var streamKey = GetStreamKey(deviceId, sourceKey);
        
        // Removing first means only one concurrent caller gets the stream and stops the device.
        // Any other caller gets false.
        if (_activeStreams.TryRemove(streamKey, out var stream))
        {
            stream.Device.StopImageStream(sourceKey);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Gets an active image stream by device and source.
    /// </summary>
    /// <param name="deviceId">Device identity.</param>
    /// <param name="sourceKey">Source of images.</param>
    /// <returns>The stream object or null.</returns>
    public ImageStream? GetStream(string deviceId, string sourceKey)
    {
        var streamKey = GetStreamKey(deviceId, sourceKey);
        _activeStreams.TryGetValue(streamKey, out var stream);
        
        // ConfigureStream, GetSnapshot and StreamImages all resolve the stream through here, so
        // they refresh LastAccessedAt too.
        if (stream != null)
            stream.LastAccessedAt = DateTimeOffset.UtcNow;
        
        return stream;
    }

    /// <summary>
    /// Updates stream configuration without stopping it.
    /// </summary>
    /// <param name="deviceId">Device identity.</param>
    /// <param name="sourceKey">Source of images.</param>
    /// <param name="exposureTimeMilliseconds">New exposure time.</param>
    /// <param name="scaleFactor">New scale factor.</param>
    /// <param name="mimeType">New MIME type.</param>
    /// <param name="quality">New quality setting.</param>
    /// <returns>Updated stream object.</returns>
    public ImageStream ConfigureStream(
        string deviceId,
        string sourceKey,
        double? exposureTimeMilliseconds = null,
        double? scaleFactor = null,
        string? mimeType = null,
        double? quality = null)
    {
        var stream = GetStream(deviceId, sourceKey);
        if (stream == null)
        {
            throw new DeviceImageException(
                DeviceSdkErrorCodes.E37ImageStreamNotFound,
                $"Image stream for device '{deviceId}' and source '{sourceKey}' not found.",
                ExceptionCategory.NotAvailable);
        }

        // Only supplied values overwrite the current ones. A null or empty mimeType keeps the
        // current type, and exposure cannot be reset to null here.
        if (exposureTimeMilliseconds.HasValue)
            stream.ExposureTimeMilliseconds = exposureTimeMilliseconds;
        
        if (scaleFactor.HasValue)
            stream.ScaleFactor = scaleFactor.Value;
        
        if (!string.IsNullOrEmpty(mimeType))
            stream.MimeType = mimeType;
        
        if (quality.HasValue)
            stream.Quality = quality.Value;

        // The device receives the raw arguments, including nulls for settings left unchanged.
        stream.Device.ConfigureImageStream(sourceKey, exposureTimeMilliseconds, scaleFactor, mimeType, quality);
        
        return stream;
    }

    /// <summary>
    /// Gets a single image snapshot from a stream.
    /// </summary>
    /// <param name="deviceId">Device identity.</param>
    /// <param name="sourceKey">Source of images.</param>
    /// <returns>Encoded image data.</returns>
    public async Task<(byte[] imageData, string mimeType)> GetSnapshot(string deviceId, string sourceKey)
    {
        var stream = GetStream(deviceId, sourceKey);
        if (stream == null)
        {
            throw new DeviceImageException(
                DeviceSdkErrorCodes.E37ImageStreamNotFound,
                $"Image stream for device '{deviceId}' and source '{sourceKey}' not found.",
                ExceptionCategory.NotAvailable);
        }

        var result = await stream.Device.GetImageStreamSnapshot(sourceKey);
        stream.LastImageData = result.Data;
        stream.LastImageMimeType = result.MimeType;
        // This is the time the snapshot returned, not when the device captured it.
        stream.LastImageTimestamp = DateTimeOffset.UtcNow;

        return result;
    }

    /// <summary>
    /// Streams images from a device stream as continuous data.
    /// </summary>
    /// <param name="deviceId">Device identity.</param>
    /// <param name="sourceKey">Source of images.</param>
    /// <param name="cancellationToken">Cancellation token to stop streaming.</param>
    /// <returns>Async enumerable of image tuples.</returns>
    public IAsyncEnumerable<(byte[] imageData, string mimeType, DateTimeOffset timestamp)> StreamImages(
        string deviceId,
        string sourceKey,
        CancellationToken cancellationToken)
    {
        // This is not an iterator, so a missing stream throws at call time rather than on first
        // enumeration.
        var stream = GetStream(deviceId, sourceKey);
        if (stream == null)
        {
            throw new DeviceImageException(
                DeviceSdkErrorCodes.E37ImageStreamNotFound,
                $"Image stream for device '{deviceId}' and source '{sourceKey}' not found.",
                ExceptionCategory.NotAvailable);
        }

        return stream.Device.StreamImages(sourceKey, cancellationToken);
    }

    /// <summary>
    /// Gets all active image streams.
    /// </summary>
    /// <returns>Collection of active stream objects.</returns>
    public IEnumerable<ImageStream> GetAllStreams()
    {
        // ConcurrentDictionary.Values copies the values, so later starts and stops do not change
        // the returned collection.
        return _activeStreams.Values;
    }

    /// <summary>
    /// Stops all image streams for a specific device.
    /// </summary>
    /// <param name="deviceId">Device identity.</param>
    public void StopAllStreamsForDevice(string deviceId)
    {
        // The trailing ':' keeps "d1" from matching keys of "d10". ToList snapshots the keys
        // before any removal.
        var keysToRemove = _activeStreams.Keys.Where(key => key.StartsWith(deviceId + ":")).ToList();
        foreach (var key in keysToRemove)
        {
            // The entry may already be gone through a concurrent StopStream. In that case the
            // device is not stopped twice here.
            if (_activeStreams.TryRemove(key, out var stream))
            {
                stream.Device.StopImageStream(stream.SourceKey);
            }
        }
    }

    private static string GetStreamKey(string deviceId, string sourceKey) => $"{deviceId}:{sourceKey}";
}
