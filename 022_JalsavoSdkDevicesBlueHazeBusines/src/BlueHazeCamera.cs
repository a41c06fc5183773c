using peak.core;
using peak.core.nodes;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Ioc;
using Jalsavo.Sdk.Devices.BlueHaze.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Errors;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business;

/// <summary>
/// The blue haze detector camera. Frames are delivered as little-endian
/// 16-bit pixels holding 12-bit values, and the analysis looks at the 12-bit
/// range. Neither axis is flipped.
/// </summary>
public sealed class BlueHazeCamera : IBlueHazeCamera
{
    public const int BitDepth = 12;

    // Frame-rate limit requested after each exposure change.
    private const double MaximumFramesPerSecondRequest = 1_000.0;

    private readonly SyriTec.IIdsCameraService _idsCameraService;
    private SyriTec.CameraContainer? _camera;

    private readonly Lock _frameLock = new();     // guards the frame sink
    private Action<byte[]>? _frameSink;   // the Grab's per-frame callback; null otherwise
    private double _framePeriodMs;        // the camera's free-running frame period at the current exposure
    private double _pendingFramePeriodMs; // a slower frame may have started under the previous setting

    private readonly Lock _latestLock = new();    // guards the latest frame
    private byte[]? _latest;                      // the most recent complete frame, whatever it was grabbed for
    private long _frameSequence;

    public double Gain { get; private set; } = 1.0;

    public BlueHazeCamera() : this(Ioc.Resolve<SyriTec.IIdsCameraService>())
    { }

    public BlueHazeCamera(SyriTec.IIdsCameraService idsCameraService)
    {
        _idsCameraService = idsCameraService;
    }

    /// <summary>Exposure time in milliseconds (the camera's ExposureTime node is in microseconds).</summary>
    public double ExposureMilliseconds { get; private set; }

    public int Width => _camera?.CameraWidth ?? 0;
    public int Height => _camera?.CameraHeight ?? 0;
    public string Name => _camera?.UserName ?? "";

    /// <summary>
    /// Makes the device available. Starts acquisition straight away rather than
    /// waiting for the first Grab. The frame sink stays null until a Grab
    /// collects, so the stream is a held-latest source in between.
    /// </summary>
    public void Connect(string serialNumber)
    {
        // Serial numbers are matched case-insensitively against the user name. When several
        // cameras match, the first one wins.
        SyriTec.CameraContainer camera = _idsCameraService.GetAvailableCameras(["USB3", "U3V"])
            .FirstOrDefault(candidate => string.Equals(candidate.UserName, serialNumber, StringComparison.OrdinalIgnoreCase))
            ?? throw new DeviceConnectException(DeviceSdkErrorCodes.BILT_DeviceNotFound,
                $"Unable to find the blue haze detector camera '{serialNumber}'.", ExceptionCategory.Connection);
        _camera = camera;

        _idsCameraService.OpenCamera(camera);
        _idsCameraService.SetCameraImageFormat(camera, peak.ipl.PixelFormatName.Mono12g24IDS);
        camera.ImageOutputFormat = SyriTec.OutputImageFormat.Mono;
        // Two bytes per pixel matches the 16-bit stride that Grab and LatestFrame read.
        camera.ImageOutputBytesPerPixel = 2;
        _idsCameraService.FlipXAxis(camera, false);
        _idsCameraService.FlipYAxis(camera, false);

        // Automatic exposure/gain would fight the explicit settings.
        SwitchOffAutomatics(camera);
        // Gain always starts at 1 on connect, whatever an earlier session set.
        SetGain(1.0);

        _idsCameraService.StartCamera(camera, HandleFrameReceived);
        _idsCameraService.FrameAcquisition(camera);
        RLog.Info($"Connected blue haze detector camera {serialNumber}");
    }

    public async Task Disconnect()
    {
        SyriTec.CameraContainer? camera = _camera;
        if (camera is null)
            return;
        // Acquisition is stopped before the device is closed. A camera that is not running is only
        // closed.
        if (camera.Status == "Running")
        {
            await _idsCameraService.WaitForFrameAcquisitionToStop(camera);
            _idsCameraService.StopCamera(camera, HandleFrameReceived);
        }
        if (camera.Status != "Closed")
            _idsCameraService.CloseCamera(camera);
        _camera = null;
        // Clearing the held frame stops LatestFrame from returning an image from the previous
        // session.
        lock (_latestLock)
        {
            _latest = null;
        }
    }

    public void SetExposure(double milliseconds)
    {
        SyriTec.CameraContainer camera = RequireCamera();
        NodeMap nodeMap = camera.NodeMap ?? throw new InvalidOperationException("The camera has no node map.");

        var exposure = nodeMap.FindNode<FloatNode>("ExposureTime");
        // The range check is made in microseconds, the node's own unit. The scale converts the
        // limits back to milliseconds for the message.
        RequireInRange(exposure, milliseconds * 1000.0, "exposureMs", scale: 1000.0);
        _idsCameraService.SetIntegrationTime(camera, (float)(milliseconds * 1000.0));
        // A frame already in flight may still run at the old period. It is carried in
        // _pendingFramePeriodMs until a Grab completes, and repeated changes keep the largest of
        // those periods.
        _pendingFramePeriodMs = Math.Max(_pendingFramePeriodMs, _framePeriodMs);

        double? frameRate = _idsCameraService.SetFrameRateLimit(camera, MaximumFramesPerSecondRequest);
        // The free-running period is never shorter than the exposure. For example, 20 ms at 100
        // fps gives 20 ms, and 2 ms at 100 fps gives 10 ms. An unknown or non-positive rate falls
        // back to the exposure alone.
        _framePeriodMs = frameRate is > 0
            ? Math.Max(milliseconds, 1000.0 / frameRate.Value)
            : milliseconds;
        ExposureMilliseconds = milliseconds;
        RLog.Info($"Blue haze camera: exposure {milliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} ms, " +
                  $"frame rate {(frameRate?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? "unknown")} fps");
    }

    public void SetGain(double gain)
    {
        NodeMap nodeMap = RequireCamera().NodeMap ?? throw new InvalidOperationException("The camera has no node map.");

        // Master gain: DigitalAll is fixed at 1 (the sensor's digital gain is
        // avoided), AnalogAll carries the requested value.
        var selector = nodeMap.FindNode<EnumerationNode>("GainSelector");
        // The order matters. The Gain node is written for whichever selector entry is current, so
        // DigitalAll must be pinned before switching to AnalogAll.
        selector.SetCurrentEntry("DigitalAll");
        nodeMap.FindNode<FloatNode>("Gain").SetValue(1.0);
        selector.SetCurrentEntry("AnalogAll");
        var gainNode = nodeMap.FindNode<FloatNode>("Gain");
        RequireInRange(gainNode, gain, "gain", scale: 1.0);
        gainNode.SetValue(gain);
        Gain = gain;
    }

    private static void RequireInRange(FloatNode node, double nodeValue, string key, double scale)
    {
        double min = node.Minimum();
        double max = node.Maximum();
        if (nodeValue < min || nodeValue > max)
        {
            throw new BlueHazeException(BlueHazeErrorCodes.BILT_BlueHazeCameraInitialisationFailed,
                $"{key} must be between {(min / scale).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} and {(max / scale).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} for this camera.",
                ExceptionCategory.Configuration);
        }
    }

    /// <summary>
    /// Collects <c>average</c> complete frames and returns their per-pixel
    /// mean. The camera is already free-running; each DataStream callback is
    /// one complete frame.
    /// </summary>
    public async Task<global::BlueHaze.Core.Frame> Grab(int average, CancellationToken cancellationToken = default)
    {
        RequireCamera();
        // A value of zero or less is treated as a single frame.
        average = Math.Max(1, average);
        // A frame smaller than Width × Height × 2 bytes is never counted.
        int pixelCount = Width * Height;
        var sum = new long[pixelCount];
        int received = 0;

        // The first frames may belong to the previous setting; skip one before
        // the average, and ignore any short frame.
        int toSkip = 1;
        // Continuations run asynchronously so the awaiting code never executes inside the frame
        // callback while _frameLock is held.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_frameLock)
        {
            _frameSink = frame =>
            {
                // This guard also stops counting once the average is reached, because frames keep
                // arriving until the finally block clears the sink. Short frames are dropped so
                // that the fixed-stride read below never runs past the buffer.
                if (frame.Length < pixelCount * 2 || received >= average)
                    return;
                if (toSkip > 0)
                {
                    toSkip--;
                    return;
                }
                for (int index = 0; index < pixelCount; index++)
                    sum[index] += BitConverter.ToUInt16(frame, index * 2);
                if (++received == average)
                    done.TrySetResult();
            };
        }

        try
        {
            // The first complete sample may have been captured under the
            // previous exposure/frame-rate setting. Include a whole extra frame
            // period before the requested average as well as the driver timeout.
            double framePeriodMs = Math.Max(ExposureMilliseconds, _framePeriodMs);
            // Worked example: for an exposure of 10 ms with a 10 ms frame period and average 4,
            // the timeout is pending + 5 × 210 + 5000, which is 6050 ms when nothing is pending.
            // The extra frame in (average + 1) covers the skipped frame.
            TimeSpan timeout = TimeSpan.FromMilliseconds(
                _pendingFramePeriodMs + (average + 1) * (framePeriodMs + 200.0) + 5000.0);
            await done.Task.WaitAsync(timeout, cancellationToken);
            // This is only cleared after a successful wait. A timeout or cancellation keeps the
            // slower period for the next Grab's budget.
            _pendingFramePeriodMs = 0;
        }
        finally
        {
            // The sink is cleared even on timeout or cancellation, so a late frame never writes
            // into a finished session's sum.
            lock (_frameLock)
            {
                _frameSink = null;
            }
        }

        var pixels = new ushort[pixelCount];
        for (int index = 0; index < pixelCount; index++)
            pixels[index] = (ushort)Math.Round(sum[index] / (double)average);
        return new global::BlueHaze.Core.Frame(Width, Height, BitDepth, pixels, ExposureMilliseconds, Gain);
    }

    // Keeps the most recent complete frame and wakes any Grab session.
    private void HandleFrameReceived(SyriTec.CameraContainer camera, byte[] frameData)
    {
        // Frames from a camera that has been disconnected or replaced are ignored.
        if (!ReferenceEquals(camera, _camera))
            return;
        lock (_frameLock)
        {
            // The sink runs under _frameLock, so it cannot race with Grab installing or clearing
            // it. Because of that, the sink must stay fast and non-blocking.
            _frameSink?.Invoke(frameData);
        }
        lock (_latestLock)
        {
            // A size change mid-stream resizes the held buffer; LatestFrame
            // rejects frames that are too short.
            if (_latest is null || _latest.Length != frameData.Length)
                _latest = new byte[frameData.Length];
            System.Buffer.BlockCopy(frameData, 0, _latest, 0, frameData.Length);
        }
        // The sequence is incremented after the copy, so a reader that sees the new count finds
        // that frame (or a later one) in _latest.
        Interlocked.Increment(ref _frameSequence);
    }

    public long FrameSequence => Interlocked.Read(ref _frameSequence);

    /// <summary>
    /// The most recently received complete frame, regardless of exposure,
    /// gain or how any earlier Grab averaged it. Null until the first frame
    /// arrives, or when the held frame is smaller than the current frame size.
    /// Lets preview consumers draw the live stream without competing with Grab.
    /// </summary>
    public global::BlueHaze.Core.Frame? LatestFrame()
    {
        int pixelCount = Width * Height;
        if (pixelCount == 0)
            return null;
        var pixels = new ushort[pixelCount];
        lock (_latestLock)
        {
            // Preview never returns a partial image. Extra trailing bytes beyond the current size
            // are ignored.
            if (_latest is null || _latest.Length < pixelCount * 2)
                return null;
            System.Buffer.BlockCopy(_latest, 0, pixels, 0, pixelCount * 2);
        }
        return new global::BlueHaze.Core.Frame(Width, Height, BitDepth, pixels, ExposureMilliseconds, Gain);
    }

    private static void SwitchOffAutomatics(SyriTec.CameraContainer camera)
    {
        // Best effort: each node is set if present.
        foreach (string nodeName in new[] { "ExposureAuto", "GainAuto", "BlackLevelAuto" })
        {
            try
            {
                // A missing node or node map is skipped silently. A failed write is only logged,
                // so Connect continues.
                camera.NodeMap?.FindNode<EnumerationNode>(nodeName)?.SetCurrentEntry("Off");
            }
            catch (Exception exception)
            {
                RLog.Info($"Blue haze camera: {nodeName} not set ({exception.Message})");
            }
        }
    }

    private SyriTec.CameraContainer RequireCamera()
        => _camera ?? throw new InvalidOperationException("The blue haze detector camera is not connected.");
}
