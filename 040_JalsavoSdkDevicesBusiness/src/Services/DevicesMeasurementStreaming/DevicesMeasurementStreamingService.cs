using System.Runtime.CompilerServices;
using System.Threading.Channels;
using AutomaticInterface;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Business.Services.DevicesMeasurementStreaming;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesMeasurementStreaming;

/// <summary>
/// Provides live per-shot measurements from a connected device.
/// </summary>
[GenerateAutomaticInterface]
public class DevicesMeasurementStreamingService : IDevicesMeasurementStreamingService
{
	private readonly IDevicesService _devicesService;

	/// <summary>
	/// Creates a measurement streaming service from an existing device service.
	/// </summary>
	/// <param name="devicesService">Initialized device service that owns the connected device sessions.</param>
	public DevicesMeasurementStreamingService(IDevicesService devicesService)
	{
		_devicesService = devicesService;
	}

	/// <summary>
	/// Streams measurements shot by shot until the device disconnects or the cancellation token is cancelled.
	/// </summary>
	/// <remarks>
	/// This method is intentionally iterator-based. The device connection is resolved and registered
	/// when enumeration starts, and the matching event handler is removed as soon as the enclosing
	/// iterator is completed or disposed.
	/// </remarks>
	/// <param name="deviceId">Device identity returned by the device service.</param>
	/// <param name="cancellationToken">Token that stops streaming and releases the event handler.</param>
	public async IAsyncEnumerable<MeasurementComponent> StreamMeasurements(
		string deviceId, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		// The lookup runs on the first MoveNextAsync, not when StreamMeasurements is called, so an
		// unconnected device throws only once enumeration starts.
		ConnectedDevice? connectedDevice = _devicesService.GetConnectedDevice(deviceId);

		if (connectedDevice is null)
			throw new DeviceConnectException(DeviceSdkErrorCodes.E6UnableToConnectDeviceNotAvailable,
				$"Device '{deviceId}' is not connected.", ExceptionCategory.NotAvailable);

		// Unbounded so the event handlers never block or drop readings. SingleWriter is false
		// because two separate handlers write to the channel.
		Channel<MeasurementComponent> channel = Channel.CreateUnbounded<MeasurementComponent>(
			new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });

		void OnMeasurementPublished(object? sender, MeasurementComponent component)
		{
			// On an unbounded channel this fails only after completion, so readings that arrive
			// after the disconnect are dropped.
			channel.Writer.TryWrite(component);
		}

		void OnDeviceDisconnected(object? sender, string disconnectedDeviceId)
		{
			// Completing the channel ends ReadAllAsync normally. The loop then exits and the
			// finally block detaches both handlers.
			if (string.Equals(disconnectedDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
				channel.Writer.TryComplete();
		}

		// Readings published before this subscription are not seen.
		connectedDevice.MeasurementPublished += OnMeasurementPublished;
		_devicesService.DeviceDisconnected += OnDeviceDisconnected;

		try
		{
			await foreach (MeasurementComponent component in channel.Reader.ReadAllAsync(cancellationToken))
				yield return component;
		}
		finally
		{
			// Runs on disconnect, on cancellation and when the consumer disposes the enumerator
			// early.
			connectedDevice.MeasurementPublished -= OnMeasurementPublished;
			_devicesService.DeviceDisconnected -= OnDeviceDisconnected;
		}
	}
}
