/*
 * Simulates an open camera session entirely in memory, offering four fixed 30 fps MJPG formats and
 * a case-insensitive table of adjustable controls. The constructor picks the active format from
 * the options, and SetFormat later replaces it. Every read of LatestFrame and every GrabFrame call
 * paints a fresh frame in the active size, stamped with the current exposure control value.
 * Controls are records, so SetControl stores a modified copy rather than changing one in place.
 * CameraLost and StillTriggered fire only when the internal Simulate methods are called.
 */
using Jalsavo.Sdk.Devices.Microscopes.Business.Cameras;
using Jalsavo.Sdk.Devices.Microscopes.Business.Discovery;
using Jalsavo.Sdk.Devices.Microscopes.Business.Errors;
using DeviceExceptionCategory = Jalsavo.Sdk.Devices.Business.Errors.ExceptionCategory;
using DeviceCommunicationException = Jalsavo.Sdk.Devices.Business.Errors.DeviceCommunicationException;

namespace Jalsavo.Sdk.Devices.Microscopes.Business.Mock;

internal sealed class MockCameraSession : ICameraSession, IAsyncDisposable
{
    private static readonly CameraFormat[] _formats =
    {
        new() { Width = 3840, Height = 2160, Subtype = "MJPG", FrameRate = 30 },
        new() { Width = 1920, Height = 1080, Subtype = "MJPG", FrameRate = 30 },
        new() { Width = 1280, Height = 720, Subtype = "MJPG", FrameRate = 30 },
        new() { Width = 640, Height = 480, Subtype = "MJPG", FrameRate = 30 }
    };

    private readonly Dictionary<string, CameraControlDescriptor> _controls;
    /// <summary>
    /// The moving line's position is measured from this moment.
    /// </summary>
    private readonly DateTimeOffset _opened = DateTimeOffset.UtcNow;
    private CameraFormat _activeFormat;

    public MockCameraSession(CameraIdentity identity, CameraSessionOptions options)
    {
        Identity = identity;
        // Without required, a size that is not offered falls back to 1920x1080 instead of
        // throwing.
        _activeFormat = ResolveFormat(options.Width, options.Height, options.Subtype);
        _controls = BuildControls();
    }

    public CameraIdentity Identity { get; }

    public CameraFormat ActiveFormat => _activeFormat;

    public IReadOnlyList<CameraFormat> SupportedFormats => _formats;

    /// <summary>
    /// Each read renders a new frame of width*height*3 bytes, e.g. 6,220,800 bytes at 1920x1080.
    /// </summary>
    public CameraFrame? LatestFrame => Render();

    public event EventHandler<string>? CameraLost;

    public event EventHandler? StillTriggered;

    public Task SetFormat(int width, int height, string subtype)
    {
        _activeFormat = ResolveFormat(width, height, subtype, required: true);
        return Task.CompletedTask;
    }

    public IReadOnlyList<CameraControlDescriptor> GetControls() => _controls.Values.ToList();

    public void SetControl(CameraControlSetting setting)
    {
        // The lookup ignores case because of the comparer set in BuildControls.
        if (!_controls.TryGetValue(setting.Key, out var descriptor))
            throw new DeviceCommunicationException(MicroscopeErrorCodes.E78CameraControlNotSupported.ToString(), $"The mock camera does not support the control \"{setting.Key}\".", DeviceExceptionCategory.Protocol);
        if (setting.Automatic)
        {
            if (!descriptor.SupportsAutomatic)
                throw new DeviceCommunicationException(MicroscopeErrorCodes.E78CameraControlNotSupported.ToString(), $"The mock camera cannot regulate \"{setting.Key}\" automatically.", DeviceExceptionCategory.Protocol);
            // Switching to automatic keeps the previous Value and only sets the flag.
            _controls[setting.Key] = descriptor with { IsAutomatic = true };
            return;
        }
        // A manual setting that carries no value leaves the control unchanged.
        if (setting.Value is not double value) return;
        // The value is clamped into the descriptor's range, e.g. a gain of 300 is stored as 255,
        // and automatic mode is cleared.
        _controls[setting.Key] = descriptor with { Value = Math.Clamp(value, descriptor.Minimum, descriptor.Maximum), IsAutomatic = false };
    }

    public Task<CameraFrame?> GrabFrame(TimeSpan maxAge = default, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before rendering starts; rendering itself does not observe
        // the token.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<CameraFrame?>(Render());
    }

    /// <summary>Simulates the camera's physical capture button.</summary>
    internal void SimulateStillTrigger() => StillTriggered?.Invoke(this, EventArgs.Empty);

    internal void SimulateLoss(string reason) => CameraLost?.Invoke(this, reason);

    private CameraFrame Render()
    {
        var width = _activeFormat.Width;
        var height = _activeFormat.Height;
        var bytes = new byte[width * height * 3];
        // The line moves width/5 pixels per second, so it crosses the frame every 5 seconds; at
        // width 1920 after 2.5 s it sits at x = 960, and the modulo wraps it back to 0.
        var traverse = (int)((DateTimeOffset.UtcNow - _opened).TotalSeconds * width / 5) % width;
        // Squares are a 32nd of the width but never smaller than 8 pixels, e.g. 60 pixels at width
        // 1920.
        var tile = Math.Max(8, width / 32);
        for (var y = 0; y < height; y++)
        {
            var row = y * width * 3;
            for (var x = 0; x < width; x++)
            {
                var offset = row + x * 3;
                // Alternating squares take a bright or dark value in the red channel.
                var board = (byte)(((x / tile) + (y / tile)) % 2 == 0 ? 200 : 60);
                // Gradients plus a checkerboard, crossed by a traversing line.
                bytes[offset] = (byte)(x * 255 / Math.Max(1, width - 1));
                bytes[offset + 1] = (byte)(y * 255 / Math.Max(1, height - 1));
                bytes[offset + 2] = board;
                // Pixels within two columns of the line become pure red, giving a line five pixels
                // wide.
                if (Math.Abs(x - traverse) <= 2) { bytes[offset] = 0; bytes[offset + 1] = 0; bytes[offset + 2] = 255; }
            }
        }
        // The key always exists because BuildControls creates it and SetControl only replaces
        // entries.
        var exposure = _controls["exposureTime"].Value;
        return new CameraFrame { Bgr24 = bytes, Width = width, Height = height, Timestamp = DateTimeOffset.UtcNow, ExposureTimeMilliseconds = exposure };
    }

    private CameraFormat ResolveFormat(int? width, int? height, string? subtype, bool required = false)
    {
        // If either dimension is missing, the 1920x1080 format is used.
        if (width is null || height is null) return _formats.First(format => format.Width == 1920);
        // A null subtype matches any subtype.
        var match = _formats.FirstOrDefault(format => format.Width == width && format.Height == height && (subtype is null || string.Equals(format.Subtype, subtype, StringComparison.OrdinalIgnoreCase)));
        if (match is not null) return match;
        // Only SetFormat passes required, so only that path throws and lists the offered formats.
        if (required) throw new DeviceCommunicationException(MicroscopeErrorCodes.E77RequestedFormatNotSupported.ToString(), $"The mock camera does not offer {width}x{height}. Available: {string.Join(", ", _formats.Select(format => format.ToString()))}.", DeviceExceptionCategory.NotSupported);
        return _formats.First(format => format.Width == 1920);
    }

    private static Dictionary<string, CameraControlDescriptor> BuildControls() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["exposureTime"] = Control("exposureTime", 0.488, 250.0, 15.625, supportsAutomatic: true, unit: "ms"),
        ["gain"] = Control("gain", 0, 255, 0),
        ["brightness"] = Control("brightness", 0, 127, 64),
        ["contrast"] = Control("contrast", 0, 127, 32),
        ["saturation"] = Control("saturation", 0, 255, 56),
        ["gamma"] = Control("gamma", 100, 300, 100),
        ["hue"] = Control("hue", 0, 255, 128),
        ["sharpness"] = Control("sharpness", 0, 255, 32),
        ["whiteBalance"] = Control("whiteBalance", 2800, 6500, 4600, supportsAutomatic: true, unit: "K"),
        ["backlightCompensation"] = Control("backlightCompensation", 0, 1, 1)
    };

    /// <summary>
    /// Every control starts in manual mode with a step of 1.
    /// </summary>
    internal static CameraControlDescriptor Control(string key, double minimum, double maximum, double value, bool supportsAutomatic = false, string? unit = null) => new()
    {
        Key = key,
        Minimum = minimum,
        Maximum = maximum,
        Step = 1,
        Value = value,
        IsAutomatic = false,
        SupportsAutomatic = supportsAutomatic,
        Unit = unit
    };

    /// <summary>
    /// The session holds no resources, so disposal finishes at once.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
