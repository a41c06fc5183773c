/*
 * Wraps a Bluetooth LE glossmeter. On connect, it takes the model code from the advertising name,
 * reads the serial number from the device-info characteristic, and subscribes to measurement
 * notifications. Each notification chunk is fed to the protocol parser. Each completed frame is
 * converted to a measurement component, cached by the serial number in the frame, raised through
 * MeasurementReceived and then published. ExecuteMeasurement waits on that same event for the next
 * frame, optionally writing the remote trigger first. The subscription handle obtained on connect
 * is disposed on disconnect.
 */
using Jalsavo.Sdk.Devices.Ble.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Glossmeters.Business.DTOs;
using Jalsavo.Sdk.Devices.Glossmeters.Business.Errors;
using Logger = Jalsavo.SeltaVex.Logger.RLog;

namespace Jalsavo.Sdk.Devices.Glossmeters.Business;

/// <summary>
/// A Jalsavo glossmeter (IQ / Flex / Novo-Gloss / Detailometer / Novo-Shade Duo), reached over
/// Bluetooth LE. The device advertises as <c>IQ-…</c>, <c>FX-…</c>, <c>NG-…</c>,
/// <c>DO-…</c> or <c>DU-…</c>; subscribing to the measurement characteristic streams the
/// measurement frames (scalar values and, where present, gonio points). The serial number is read
/// from the device-info characteristic (an ASCII string like <c>"IQ-1234567890"</c>; the serial
/// number is the part after the hyphen).
/// </summary>
public sealed class GlossmeterDevice : BleDevice
{
    /// <summary>
    /// Stays null until OnConnectedAsync subscribes, and is reset to null once OnDisconnectingAsync
    /// has disposed it.
    /// </summary>
    private IAsyncDisposable? _notificationSubscription;
    /// <summary>
    /// One parser per device, because the parser buffers partial lines and frames between
    /// notification chunks.
    /// </summary>
    private readonly GlossmeterProtocolParser _parser = new();
    /// <summary>
    /// Holds IQ until OnConnectedAsync parses the advertising name.
    /// </summary>
    private string _deviceCodeValue = GlossmeterDeviceCodes.Iq;
    /// <summary>
    /// Keyed ordinally by the serial number carried inside each frame; a newer frame for the same
    /// serial overwrites the older one.
    /// </summary>
    private readonly Dictionary<string, GlossmeterFrame> _lastFrameBySerial = new(StringComparer.Ordinal);

    /// <summary>Initializes a glossmeter connected through the supplied lifecycle.</summary>
    public GlossmeterDevice(ILifecycle lifecycle)
        : base(lifecycle)
    {
    }

    /// <summary>2-letter device code parsed at connection from the advertising name.</summary>
    public string DeviceCodeValue => _deviceCodeValue;

    /// <summary>Human-readable model name resolved from <see cref="DeviceCodeValue"/>.</summary>
    public string DeviceModelName => GlossmeterDeviceCodes.ResolveName(_deviceCodeValue);

    /// <summary>Raised for each measurement frame received from the device.</summary>
    public event EventHandler<GlossmeterMeasurementEventArgs>? MeasurementReceived;

    /// <inheritdoc />
    protected override async Task OnConnectedAsync(CancellationToken cancellationToken)
    {
        // Name is preferred over LocalName. ParseDeviceCode returns IQ for a missing name, a name
        // without a hyphen or an unknown prefix.
        _deviceCodeValue = GlossmeterDeviceCodes.ParseDeviceCode(Advertisement.Name ?? Advertisement.LocalName);

        // A failed read is logged and returns null, so connecting continues without a serial
        // number.
        var serial = await TryReadSerialNumberAsync(cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(serial))
        {
            SerialNumber = serial;
            SerialNumbers = new[] { serial! };
        }

        // Subscribing last means the device code and serial number are already set when the first
        // notification arrives.
        _notificationSubscription = await Gatt.SubscribeAsync(
            GlossmeterServiceUuids.MeasurementService,
            GlossmeterServiceUuids.MeasurementCharacteristic,
            OnNotification,
            cancellationToken).ConfigureAwait(false);

        Logger.Info("Glossmeter connected: {Model} ({Serial})", DeviceModelName, SerialNumber);
    }

    /// <inheritdoc />
    protected override async Task OnDisconnectingAsync()
    {
        if (_notificationSubscription is not null)
        {
            await _notificationSubscription.DisposeAsync().ConfigureAwait(false);
            _notificationSubscription = null;
        }
    }

    private void OnNotification(byte[] data)
    {
        // Accept returns an empty list until a chunk completes a frame that ends in EOF.
        foreach (var frame in _parser.Accept(data))
        {
            // A failure in conversion or in a MeasurementReceived subscriber is logged here. It
            // then skips only the remaining steps for this frame, and later frames are still
            // processed.
            try
            {
                var component = GlossmeterMeasurementConverter.Convert(frame, _deviceCodeValue);
                // A frame is cached only after it converts successfully.
                RememberFrame(frame);
                MeasurementReceived?.Invoke(this, new GlossmeterMeasurementEventArgs
                {
                    Frame = frame,
                    Component = component,
                });
                NotifyMeasurementPublished(component);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to convert glossmeter frame.");
            }
        }
    }

    /// <summary>Reads the serial number from the device-info characteristic; <c>null</c> when unsupported or empty.</summary>
    private async Task<string?> TryReadSerialNumberAsync(CancellationToken cancellationToken)
    {
        try
        {
            var bytes = await Gatt.ReadAsync(
                GlossmeterServiceUuids.DeviceInfoService,
                GlossmeterServiceUuids.DeviceInfoCharacteristic,
                cancellationToken).ConfigureAwait(false);
            return ParseSerialNumberFromDeviceInfo(System.Text.Encoding.UTF8.GetString(bytes));
        }
        catch (Exception exception)
        {
            Logger.Warning(exception, "Failed to read glossmeter device info characteristic.");
            return null;
        }
    }

    /// <summary>Extracts the serial number from a "MODEL-SERIAL" device-info string (e.g. <c>"IQ-1234567890"</c> → <c>"1234567890"</c>).</summary>
    public static string? ParseSerialNumberFromDeviceInfo(string text)
    {
        // Returns only the second hyphen segment: "DU-12-34" gives "12", and "IQ" gives null.
        // "IQ-" gives an empty string, which OnConnectedAsync treats as no serial.
        var parts = text.Split('-');
        return parts.Length > 1 ? parts[1] : null;
    }

    /// <summary>Last received glossmeter frame for each connected serial number.</summary>
    public IReadOnlyDictionary<string, GlossmeterFrame> LastFrames => _lastFrameBySerial;

    private void RememberFrame(GlossmeterFrame frame)
    {
        // Frames without a "Serial No." line are not cached.
        if (!string.IsNullOrEmpty(frame.SerialNumber))
        {
            _lastFrameBySerial[frame.SerialNumber!] = frame;
        }
    }

    /// <inheritdoc />
    public override async Task<Jalsavo.DataVault.Entities.Business.Measurements.MeasurementComponent> ExecuteMeasurement(
        string measurementKey,
        IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        // Running continuations asynchronously keeps the awaiting caller from resuming inline
        // inside the Invoke call in OnNotification.
        var completion = new TaskCompletionSource<GlossmeterMeasurementEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(object? sender, GlossmeterMeasurementEventArgs args) => completion.TrySetResult(args);

        // The handler is attached before the trigger is sent, so a frame that follows the write
        // immediately is not missed. Any frame completes the wait, including one started on the
        // device itself.
        MeasurementReceived += Handler;
        try
        {
            if (ShouldRemoteTrigger(parameters))
            {
                await TrySendRemoteTriggerAsync().ConfigureAwait(false);
            }

            // The timeout starts after the trigger write. A failed write throws E58 before the
            // timer exists.
            using var cts = new CancellationTokenSource(GlossmeterConstants.MeasurementTimeout);
            // Whichever comes first, a frame or the timeout, settles the task; the Try call that
            // comes second has no effect.
            cts.Token.Register(() => completion.TrySetException(new DeviceMeasureException(
                GlossmeterErrorCodes.E56MeasurementTimeout,
                $"No glossmeter frame received within {GlossmeterConstants.MeasurementTimeout.TotalSeconds:N0} s.",
                ExceptionCategory.Timeout)));

            var eventArgs = await completion.Task.ConfigureAwait(false);
            return eventArgs.Component;
        }
        finally
        {
            // Detaching in finally means a timeout or a trigger failure leaves no handler behind.
            MeasurementReceived -= Handler;
        }
    }

    /// <inheritdoc />
    public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers() =>
        Task.FromResult<IEnumerable<DeviceCommandDefinition>>(
        [
            new DeviceCommandDefinition
            {
                Identifier = "measure",
                Title = "Measure",
                Category = "measure",
                Parameters =
                {
                    new DeviceOperationParameterDefinition
                    {
                        // Must match the key that ShouldRemoteTrigger looks up.
                        Key = "remoteTrigger",
                        Type = DeviceOperationParameterTypes.Boolean,
                        Description = "Send 'R' to the device to remote-trigger the measurement (firmware >= 5.07). Default: false.",
                    },
                },
            },
        ]);

    private static bool ShouldRemoteTrigger(IEnumerable<DeviceOperationParameter>? parameters)
    {
        // Uses the first parameter with this key. A bool is taken as is, and a string is parsed
        // case-insensitively ("True" → true). A missing key, a null value or any other type gives
        // false.
        var value = parameters?.FirstOrDefault(p => p.Key == "remoteTrigger")?.Value;
        return value switch
        {
            bool flag => flag,
            string text => bool.TryParse(text, out var parsed) && parsed,
            _ => false,
        };
    }

    private async Task TrySendRemoteTriggerAsync()
    {
        try
        {
            await Gatt.WriteAsync(
                GlossmeterServiceUuids.MeasurementService,
                GlossmeterServiceUuids.RemoteControlCharacteristic,
                GlossmeterConstants.RemoteTriggerCommand).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Any write failure is reported as E58, with the original exception kept as the inner
            // exception.
            throw new DeviceMeasureException(
                GlossmeterErrorCodes.E58RemoteTriggerNotSupported,
                "Unable to remote-trigger the glossmeter measurement. Ensure the firmware supports remote control (>= 5.07).",
                exception,
                ExceptionCategory.Operation);
        }
    }
}
