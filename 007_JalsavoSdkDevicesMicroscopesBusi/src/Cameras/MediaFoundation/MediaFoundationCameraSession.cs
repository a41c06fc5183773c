/*
 * Wraps one Windows MediaCapture camera as a camera session. Open initialises the capture for
 * exclusive, CPU-memory video and picks the first colour frame source. It then either selects a
 * format by width and height or just starts a BGRA frame reader. Each arriving frame becomes
 * packed BGR24; under _frameLock it is stored as the latest frame and completes the pending
 * next-frame task, which GrabFrame awaits when the latest frame is too old. Controls read and
 * write the video device controller, and capture failures surface through CameraLost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Microscopes.Business.Discovery;
using Jalsavo.Sdk.Devices.Microscopes.Business.Errors;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Devices;
using Windows.Media.MediaProperties;

namespace Jalsavo.Sdk.Devices.Microscopes.Business.Cameras.MediaFoundation
{
  /// <summary>
  /// A camera opened through Windows media capture. Frames are read as BGRA and kept as the latest
  /// BGR24 frame; controls map onto the video device controller.
  /// </summary>
  public sealed class MediaFoundationCameraSession : ICameraSession
  {
    private readonly MediaCapture _capture;
    private readonly MediaFrameSource _source;
    /// <summary>
    /// Guards _latest and _nextFrame together, so a frame swap and a waiter taking the pending task
    /// always see a matching pair.
    /// </summary>
    private readonly object _frameLock = new();
    /// <summary>
    /// The running reader, or null while stopped; StopReader swaps it to null atomically, so a
    /// second stop does nothing.
    /// </summary>
    private MediaFrameReader _reader;
    /// <summary>
    /// Null until the first frame arrives, so LatestFrame can return null.
    /// </summary>
    private CameraFrame _latest;
    /// <summary>
    /// Completed by the next arriving frame and then replaced with a fresh source, so a waiter only
    /// ever receives the first frame after it began waiting.
    /// </summary>
    private TaskCompletionSource<CameraFrame> _nextFrame = NewFrameSource();

    private MediaFoundationCameraSession(CameraIdentity identity, MediaCapture capture, MediaFrameSource source)
    {
      Identity = identity;
      _capture = capture;
      _source = source;
      // Unsubscribed again at the start of DisposeAsync.
      _capture.Failed += OnCaptureFailed;
    }

    public CameraIdentity Identity { get; }

    public CameraFormat ActiveFormat => ToCameraFormat(_source.CurrentFormat);

    /// <summary>
    /// Distinct relies on record value equality, so source formats that differ only in fields
    /// ToCameraFormat does not copy collapse into one entry.
    /// </summary>
    public IReadOnlyList<CameraFormat> SupportedFormats => _source.SupportedFormats.Select(ToCameraFormat).Distinct().ToList();

    public CameraFrame LatestFrame
    {
      get
      {
        lock (_frameLock)
        {
          return _latest;
        }
      }
    }

    public event EventHandler<string> CameraLost;

    /// <summary>Media capture reports no capture-button presses, so this is never raised.</summary>
    public event EventHandler StillTriggered { add { } remove { } }

    /// <summary>Opens the camera exclusively, selects the requested format and starts reading frames.</summary>
    public static async Task<ICameraSession> Open(CameraIdentity identity, CameraSessionOptions options)
    {
      var capture = new MediaCapture();
      try
      {
        // Exclusive control is requested; an UnauthorizedAccessException is reported as the camera
        // being busy or access denied (E74), and any other failure as an initialisation error
        // (E75).
        await capture.InitializeAsync(new MediaCaptureInitializationSettings
        {
          VideoDeviceId = identity.DeviceId,
          StreamingCaptureMode = StreamingCaptureMode.Video,
          MemoryPreference = MediaCaptureMemoryPreference.Cpu,
          SharingMode = MediaCaptureSharingMode.ExclusiveControl
        });
      }
      catch (UnauthorizedAccessException ex)
      {
        // No session owns the capture yet, so each failure path here disposes it before throwing.
        capture.Dispose();
        throw new DeviceConnectException(nameof(MicroscopeErrorCodes.E74CameraBusy),
          $"The camera \"{identity.DisplayName}\" is in use or access to it is denied: {ex.Message}", ExceptionCategory.Communication);
      }
      catch (Exception ex)
      {
        capture.Dispose();
        throw new DeviceConnectException(nameof(MicroscopeErrorCodes.E75CameraInitializationFailed),
          $"The camera \"{identity.DisplayName}\" could not be initialised: {ex.Message}", ExceptionCategory.Communication);
      }

      // Only the first colour source is used; any other kind of source is skipped.
      MediaFrameSource source = capture.FrameSources.Values.FirstOrDefault(candidate => candidate.Info.SourceKind == MediaFrameSourceKind.Color);
      if (source is null)
      {
        capture.Dispose();
        throw new DeviceConnectException(nameof(MicroscopeErrorCodes.E75CameraInitializationFailed),
          $"The camera \"{identity.DisplayName}\" offers no colour stream.", ExceptionCategory.Communication);
      }

      // From here the session owns the capture, so later failures dispose the session instead.
      var session = new MediaFoundationCameraSession(identity, capture, source);
      try
      {
        // A format is set only when both width and height are given; a subtype alone is ignored.
        // SetFormat starts the reader itself, so either branch starts it exactly once.
        if (options.Width is int width && options.Height is int height)
        {
          await session.SetFormat(width, height, options.Subtype);
        }
        else
        {
          await session.StartReader();
        }
      }
      catch
      {
        // Disposing stops any reader already started and releases the capture before the original
        // exception is rethrown.
        await session.DisposeAsync();
        throw;
      }

      return session;
    }

    public async Task SetFormat(int width, int height, string subtype)
    {
      // Among formats with the exact size and, when given, the subtype (compared
      // case-insensitively), the highest frame rate wins; for example, 1920x1080 MJPG at 30 fps
      // and at 15 fps yields the 30 fps format.
      MediaFrameFormat format = _source.SupportedFormats
        .Where(candidate => candidate.VideoFormat.Width == width && candidate.VideoFormat.Height == height
          && (subtype is null || string.Equals(candidate.Subtype, subtype, StringComparison.OrdinalIgnoreCase)))
        .OrderByDescending(candidate => FrameRate(candidate))
        .FirstOrDefault();
      if (format is null)
      {
        throw new DeviceCommunicationException(nameof(MicroscopeErrorCodes.E77RequestedFormatNotSupported),
          $"The camera does not offer {width}x{height}. Available: {string.Join(", ", SupportedFormats.Select(candidate => candidate.ToString()))}.",
          ExceptionCategory.NotSupported);
      }

      // The running reader is stopped before the format changes, and a new one is created for the
      // new format.
      await StopReader();
      await _source.SetFormatAsync(format);
      await StartReader();
    }

    /// <summary>
    /// Exposure is reported in milliseconds and white balance in kelvin through their dedicated
    /// controls; the four DeviceControls entries use device units. Unsupported controls are left
    /// out of the list.
    /// </summary>
    public IReadOnlyList<CameraControlDescriptor> GetControls()
    {
      VideoDeviceController controller = _capture.VideoDeviceController;
      var controls = new List<CameraControlDescriptor>();

      ExposureControl exposure = controller.ExposureControl;
      if (exposure.Supported)
      {
        controls.Add(new CameraControlDescriptor
        {
          Key = CameraControlKeys.ExposureTime,
          Minimum = exposure.Min.TotalMilliseconds,
          Maximum = exposure.Max.TotalMilliseconds,
          Step = exposure.Step.TotalMilliseconds,
          Value = exposure.Value.TotalMilliseconds,
          IsAutomatic = exposure.Auto,
          SupportsAutomatic = true,
          Unit = "ms"
        });
      }

      WhiteBalanceControl whiteBalance = controller.WhiteBalanceControl;
      if (whiteBalance.Supported)
      {
        controls.Add(new CameraControlDescriptor
        {
          Key = CameraControlKeys.WhiteBalance,
          Minimum = whiteBalance.Min,
          Maximum = whiteBalance.Max,
          Step = whiteBalance.Step,
          Value = whiteBalance.Value,
          IsAutomatic = whiteBalance.Preset == ColorTemperaturePreset.Auto,
          SupportsAutomatic = true,
          Unit = "K"
        });
      }

      foreach ((string key, MediaDeviceControl control) in DeviceControls(controller))
      {
        if (!control.Capabilities.Supported)
        {
          continue;
        }

        // The Try results are ignored; the descriptor takes whatever the out values hold.
        control.TryGetValue(out double value);
        control.TryGetAuto(out bool automatic);
        controls.Add(new CameraControlDescriptor
        {
          Key = key,
          Minimum = control.Capabilities.Min,
          Maximum = control.Capabilities.Max,
          Step = control.Capabilities.Step,
          Value = value,
          IsAutomatic = automatic,
          SupportsAutomatic = control.Capabilities.AutoModeSupported
        });
      }

      return controls;
    }

    /// <summary>
    /// Blocks the caller on each async WinRT setter. Exposure and white balance are handled first
    /// only when supported; otherwise the key falls through to the generic controls, so an
    /// unsupported exposure or white balance request ends in E78.
    /// </summary>
    public void SetControl(CameraControlSetting setting)
    {
      VideoDeviceController controller = _capture.VideoDeviceController;

      if (string.Equals(setting.Key, CameraControlKeys.ExposureTime, StringComparison.OrdinalIgnoreCase) && controller.ExposureControl.Supported)
      {
        ExposureControl exposure = controller.ExposureControl;
        if (setting.Automatic)
        {
          exposure.SetAutoAsync(true).AsTask().GetAwaiter().GetResult();
        }
        else if (setting.Value is double milliseconds)
        {
          // Out-of-range values are clamped, e.g. 500 ms with a 0.1–333 ms range becomes 333 ms.
          // Auto is switched off before the value is written.
          double clamped = Math.Clamp(milliseconds, exposure.Min.TotalMilliseconds, exposure.Max.TotalMilliseconds);
          exposure.SetAutoAsync(false).AsTask().GetAwaiter().GetResult();
          exposure.SetValueAsync(TimeSpan.FromMilliseconds(clamped)).AsTask().GetAwaiter().GetResult();
        }
        return;
      }

      if (string.Equals(setting.Key, CameraControlKeys.WhiteBalance, StringComparison.OrdinalIgnoreCase) && controller.WhiteBalanceControl.Supported)
      {
        WhiteBalanceControl whiteBalance = controller.WhiteBalanceControl;
        if (setting.Automatic)
        {
          whiteBalance.SetPresetAsync(ColorTemperaturePreset.Auto).AsTask().GetAwaiter().GetResult();
        }
        else if (setting.Value is double kelvin)
        {
          // Kelvin is clamped to the range, then truncated to uint, e.g. 6500.7 becomes 6500.
          whiteBalance.SetValueAsync((uint)Math.Clamp(kelvin, whiteBalance.Min, whiteBalance.Max)).AsTask().GetAwaiter().GetResult();
        }
        return;
      }

      // The key must match case-insensitively, and the control must report itself supported.
      MediaDeviceControl control = DeviceControls(controller)
        .Where(entry => string.Equals(entry.Key, setting.Key, StringComparison.OrdinalIgnoreCase) && entry.Control.Capabilities.Supported)
        .Select(entry => entry.Control)
        .FirstOrDefault();
      if (control is null)
      {
        throw new DeviceCommunicationException(nameof(MicroscopeErrorCodes.E78CameraControlNotSupported),
          $"The camera does not support the control \"{setting.Key}\".", ExceptionCategory.Protocol);
      }

      // Automatic takes precedence over Value; a control without auto support, or one that refuses
      // it, throws E78.
      if (setting.Automatic)
      {
        if (!control.Capabilities.AutoModeSupported || !control.TrySetAuto(true))
        {
          throw new DeviceCommunicationException(nameof(MicroscopeErrorCodes.E78CameraControlNotSupported),
            $"The camera cannot regulate \"{setting.Key}\" automatically.", ExceptionCategory.Protocol);
        }
        return;
      }

      // A setting with neither Automatic nor Value changes nothing; the target is clamped to the
      // control's range before it is written.
      if (setting.Value is double target)
      {
        control.TrySetAuto(false);
        control.TrySetValue(Math.Clamp(target, control.Capabilities.Min, control.Capabilities.Max));
      }
    }

    /// <summary>
    /// Returns the latest frame when it is no older than maxAge, e.g. with maxAge 200 ms a 150 ms
    /// old frame comes back at once, while a 250 ms old one waits for the next frame. The wait is
    /// bounded by MicroscopeConstants.FrameTimeout and the token; a timeout becomes E76.
    /// </summary>
    public async Task<CameraFrame> GrabFrame(TimeSpan maxAge, CancellationToken cancellationToken = default)
    {
      Task<CameraFrame> next;
      lock (_frameLock)
      {
        if (_latest is not null && DateTimeOffset.UtcNow - _latest.Timestamp <= maxAge)
        {
          return _latest;
        }
        // The pending task is taken inside the lock, so it cannot be swapped between the age check
        // and the wait.
        next = _nextFrame.Task;
      }

      try
      {
        return await next.WaitAsync(MicroscopeConstants.FrameTimeout, cancellationToken);
      }
      catch (TimeoutException)
      {
        throw new DeviceCommunicationException(nameof(MicroscopeErrorCodes.E76NoFramesFromCamera),
          $"The camera delivered no frame within {MicroscopeConstants.FrameTimeout.TotalSeconds:0} s.", ExceptionCategory.Timeout);
      }
    }

    /// <summary>
    /// A failed reader stop is only logged, so the capture is still disposed afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
      _capture.Failed -= OnCaptureFailed;
      try
      {
        await StopReader();
      }
      catch (Exception ex)
      {
        RLog.Warning(ex, "Stopping the frame reader of camera {Name} failed.", Identity.DisplayName);
      }
      _capture.Dispose();
    }

    private async Task StartReader()
    {
      // Asks for Bgra8 output; Realtime mode drops older frames instead of queueing them while the
      // handler is busy.
      MediaFrameReader reader = await _capture.CreateFrameReaderAsync(_source, MediaEncodingSubtypes.Bgra8);
      reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
      reader.FrameArrived += OnFrameArrived;
      // The handler is attached before starting so no early frame is missed; on failure it is
      // detached and the reader disposed, leaving _reader unset.
      MediaFrameReaderStartStatus status = await reader.StartAsync();
      if (status != MediaFrameReaderStartStatus.Success)
      {
        reader.FrameArrived -= OnFrameArrived;
        reader.Dispose();
        throw new DeviceConnectException(nameof(MicroscopeErrorCodes.E75CameraInitializationFailed),
          $"The camera stream could not be started ({status}).", ExceptionCategory.Communication);
      }
      _reader = reader;
    }

    private async Task StopReader()
    {
      MediaFrameReader reader = Interlocked.Exchange(ref _reader, null);
      if (reader is null)
      {
        return;
      }

      // Detaching first keeps frames from being handled while the reader stops.
      reader.FrameArrived -= OnFrameArrived;
      await reader.StopAsync();
      reader.Dispose();
    }

    /// <summary>
    /// Runs once for each frame the reader signals; a missing reference or a frame without a CPU
    /// bitmap is skipped.
    /// </summary>
    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
      using MediaFrameReference reference = sender.TryAcquireLatestFrame();
      SoftwareBitmap bitmap = reference?.VideoMediaFrame?.SoftwareBitmap;
      if (bitmap is null)
      {
        return;
      }

      // The reader is asked for BGRA already; other formats are converted.
      using SoftwareBitmap bgra = bitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8
        ? SoftwareBitmap.Copy(bitmap)
        : SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8);

      int width = bgra.PixelWidth;
      int height = bgra.PixelHeight;
      // Four bytes per pixel, e.g. 1920x1080 needs 8,294,400 bytes.
      var buffer = new Windows.Storage.Streams.Buffer((uint)(width * height * 4));
      bgra.CopyToBuffer(buffer);
      byte[] source = buffer.ToArray();

      // BGRA to packed BGR: the alpha byte of every pixel is dropped.
      var pixels = new byte[width * height * 3];
      // The source index advances 4 bytes and the target index 3 bytes per pixel, e.g. source
      // bytes 4–6 become target bytes 3–5; 1920x1080 yields 6,220,800 bytes.
      for (int from = 0, to = 0; to < pixels.Length; from += 4, to += 3)
      {
        pixels[to] = source[from];
        pixels[to + 1] = source[from + 1];
        pixels[to + 2] = source[from + 2];
      }

      // Exposure is read from the controller while the frame is handled, not taken from the frame
      // itself.
      ExposureControl exposure = _capture.VideoDeviceController.ExposureControl;
      var frame = new CameraFrame
      {
        Bgr24 = pixels,
        Width = width,
        Height = height,
        Timestamp = DateTimeOffset.UtcNow,
        ExposureTimeMilliseconds = exposure.Supported ? exposure.Value.TotalMilliseconds : null
      };

      TaskCompletionSource<CameraFrame> waiting;
      // The new frame and a fresh pending source are installed together, so a GrabFrame racing
      // with this handler gets either this frame or the next one.
      lock (_frameLock)
      {
        _latest = frame;
        waiting = _nextFrame;
        _nextFrame = NewFrameSource();
      }
      // The old source is completed outside the lock; RunContinuationsAsynchronously keeps
      // awaiting code off this frame thread.
      waiting.TrySetResult(frame);
    }

    private void OnCaptureFailed(MediaCapture sender, MediaCaptureFailedEventArgs args)
    {
      // Only forwards the failure message; the session does not stop itself here.
      CameraLost?.Invoke(this, args.Message);
    }

    /// <summary>
    /// Gain, saturation, gamma and sharpness from CameraControlKeys.All are not listed here, so
    /// GetControls omits them and SetControl rejects them with E78.
    /// </summary>
    private static IEnumerable<(string Key, MediaDeviceControl Control)> DeviceControls(VideoDeviceController controller)
    {
      yield return (CameraControlKeys.Brightness, controller.Brightness);
      yield return (CameraControlKeys.Contrast, controller.Contrast);
      yield return (CameraControlKeys.Hue, controller.Hue);
      yield return (CameraControlKeys.BacklightCompensation, controller.BacklightCompensation);
    }

    private static CameraFormat ToCameraFormat(MediaFrameFormat format) => new()
    {
      Width = (int)format.VideoFormat.Width,
      Height = (int)format.VideoFormat.Height,
      Subtype = format.Subtype,
      FrameRate = FrameRate(format)
    };

    /// <summary>
    /// Numerator over denominator, e.g. 30000/1001 gives about 29.97; a missing rate or zero
    /// denominator gives 0.
    /// </summary>
    private static double FrameRate(MediaFrameFormat format) =>
      format.FrameRate is { Denominator: > 0 } rate ? (double)rate.Numerator / rate.Denominator : 0;

    private static TaskCompletionSource<CameraFrame> NewFrameSource() => new(TaskCreationOptions.RunContinuationsAsynchronously);
  }
}
