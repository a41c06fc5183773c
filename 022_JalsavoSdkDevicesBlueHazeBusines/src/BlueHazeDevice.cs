/*
 * Runs a blue haze detector made of a camera and a rotating analyser. It offers one calibration,
 * one measurement, four commands and a per-key live image stream. Connect opens both devices,
 * applies the manual exposure and loads any stored analyser axes; every other operation goes
 * through Rig and fails with E134 until then. The calibration fits and saves the axes, and the
 * measurement refuses to run without them. The single-slot _gate keeps acquisitions, analyser
 * moves and exposure changes from overlapping. The live view keeps each stream key's last rendered
 * frame, and per-key generation counters stop a render that finishes late from being stored.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using BlueHaze.Core;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Ioc;
using Jalsavo.Sdk.Devices.BlueHaze.Business.Converters;
using Jalsavo.Sdk.Devices.BlueHaze.Business.Errors;
using Jalsavo.Sdk.Devices.BlueHaze.Models;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.DevicesConfiguration;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business;

/// <summary>
/// BlueHazeDevice coordinates the blue haze detector's camera, live view and rotating analyser.
/// </summary>
public class BlueHazeDevice : ConnectedDevice
{
   /// <summary>A connection parameter naming the analyser's serial port.</summary>
   public const string AnalyserPortParameter = "analyserPort";

   /// <summary>The mandatory measurement component: two frames, taken at the analyser axes' two positions, are compared.</summary>
   public const string MeasureTrigger = "measure";

   /// <summary>The mandatory calibration component: a full analyser sweep fits the angles of maximum and minimum transmission.</summary>
   public const string AnalyserAxesCalibration = "analyserAxes";

   /// <summary>Moves the analyser to an angle, in degrees.</summary>
   public const string MoveAnalyserCommand = "moveAnalyser";

   /// <summary>Rehomes the analyser to its encoder zero.</summary>
   public const string HomeAnalyserCommand = "homeAnalyser";

   /// <summary>Sets the camera's manual exposure and gain, used until it is changed again.</summary>
   public const string SetExposureCommand = "setExposure";

   /// <summary>Configures how the live view is shown.</summary>
   public const string SetLiveViewCommand = "setLiveView";

   /// <summary>The manual exposure a connection starts with, in milliseconds. Neither the measurement nor the calibration names an exposure in their parameters.</summary>
   public const double DefaultExposureMs = 100d;

   /// <summary>The manual gain a connection starts with.</summary>
   public const double DefaultGain = 1d;

   /// <summary>Frames averaged per measurement point unless the call names a count.</summary>
   public const int DefaultMeasureAverage = 8;

   /// <summary>Frames averaged per calibration angle unless the call names a count.</summary>
   public const int DefaultCalibrationAverage = 4;

   /// <summary>The calibration sweep step, in degrees, unless the call names one.</summary>
   public const double DefaultStepDeg = 5;

   /// <summary>
   /// One holder at a time. Measurement, calibration, home and move wait for it with no time limit,
   /// while SetManual gives up after BusyWait. SemaphoreSlim is not reentrant, so no code may call
   /// SetManual while already holding the gate.
   /// </summary>
   private readonly SemaphoreSlim _gate = new(1, 1);
   /// <summary>
   /// Maps each stream key to its render settings. A key being present means its stream is active:
   /// StreamImages loops only while its key is here, and Snapshot stores a frame only for a key
   /// that is here.
   /// </summary>
   private readonly ConcurrentDictionary<string, BlueHazeLiveImage.Settings> _streams = new();
   /// <summary>
   /// Guards _liveFrames and _liveGenerations, which are plain dictionaries reached from concurrent
   /// stream, readout and overlay calls.
   /// </summary>
   private readonly Lock _liveLock = new();
   /// <summary>
   /// The region, size and readout of each stream key's last stored render, read by GetLiveReadout
   /// and GetImageStreamOverlay.
   /// </summary>
   private readonly Dictionary<string, LiveFrame> _liveFrames = new();
   /// <summary>
   /// Incremented whenever a key's frame is forgotten. Snapshot reads the value before rendering
   /// and stores only if it is unchanged afterwards. For example, it reads 3, StopImageStream
   /// raises the value to 4, and the render that finishes afterwards is dropped.
   /// </summary>
   private readonly Dictionary<string, long> _liveGenerations = new();
   /// <summary>
   /// How long SetManual waits for the gate before it reports the detector as busy.
   /// </summary>
   private static readonly TimeSpan BusyWait = TimeSpan.FromSeconds(2);
   /// <summary>
   /// Minimum time between the start of one served stream frame and the next, so at most five
   /// frames per second are served.
   /// </summary>
   private static readonly TimeSpan StreamFrameInterval = TimeSpan.FromMilliseconds(200);
   /// <summary>
   /// How often StreamImages checks the camera's frame sequence while no new frame has arrived.
   /// </summary>
   private static readonly TimeSpan StreamPollInterval = TimeSpan.FromMilliseconds(20);
   /// <summary>
   /// The concrete camera and rotator that the base OpenRig creates and that CloseRig closes. They
   /// are kept apart from _camera and _analyser, which an overriding OpenRig may fill with other
   /// implementations.
   /// </summary>
   private BlueHazeCamera? _realCamera;
   private ElliptecRotator? _realAnalyser;
   /// <summary>
   /// The devices every operation uses. Both are null while disconnected, which Rig turns into
   /// E134.
   /// </summary>
   private IBlueHazeCamera? _camera;
   private IBlueHazeAnalyser? _analyser;
   /// <summary>
   /// Set from the stored file at connect and replaced by each successful calibration. Null makes
   /// the measurement throw E132.
   /// </summary>
   private AnalyserAxes? _axes;

   /// <summary>The camera's manual exposure, in milliseconds.</summary>
   public double ExposureMs { get; private set; } = DefaultExposureMs;

   /// <summary>The camera's manual analog gain.</summary>
   public double Gain { get; private set; } = DefaultGain;

   /// <summary>Whether the live view is stretched between its 0.5 and 99.5 percentiles.</summary>
   public bool AutoStretch { get; private set; } = true;

   /// <summary>Initializes a new instance of the <see cref="BlueHazeDevice"/> class.</summary>
   /// <param name="lifecycle">The lifecycle shared with the device manager.</param>
   public BlueHazeDevice(ILifecycle lifecycle)
      : base(lifecycle)
   {
   }

   /// <summary>The data directory for this device class.</summary>
   protected virtual string DataDirectory =>
      Ioc.Resolve<IDevicesConfigurationService>().ServiceSettings.GetDataDirectoryForDevice(DeviceClass);

   /// <inheritdoc />
   public override async Task<bool> Connect(IEnumerable<DeviceOperationParameter>? parameters)
   {
      // Null when there are no parameters, no analyserPort key or a null value; OpenRig then
      // searches for the analyser.
      string? port = parameters?.FirstOrDefault(parameter => parameter.Key == AnalyserPortParameter)?.Value?.ToString();
      // Any failure while opening the devices or applying the exposure is logged, cleaned up and
      // rethrown. LoadAxes catches its own errors, so a missing or unreadable axes file does not
      // fail the connection.
      try
      {
         (_camera, _analyser) = await OpenRig(port);
         // ExposureMs and Gain are not reset on disconnect, so a first connect applies 100 ms and
         // gain 1, and a reconnect reapplies the last manual values.
         ApplyManual(_camera, ExposureMs, Gain);
         _axes = LoadAxes();
         ModelName = "Blue haze detector";
         RLog.Info(
            $"Blue haze detector {SerialNumber}: analyser {_analyser.Serial} on {_analyser.PortName}, " +
            $"axes {(_axes is null ? "not calibrated" : $"calibrated {_axes.Time:u}")}");
         return true;
      }
      catch (Exception exception)
      {
         RLog.Error(exception, $"Unable to connect the blue haze detector {SerialNumber}.");
         // Closes whatever OpenRig managed to open before the failure and clears the device
         // fields, so Rig reports the device as not connected.
         await Disconnect();
         throw;
      }
   }

   /// <inheritdoc />
   public override async Task<bool> Disconnect()
   {
      // Emptying the stream map ends every StreamImages loop at its next check and stops Snapshot
      // storing frames.
      _streams.Clear();
      // The devices are closed before the fields are cleared. Until then, Rig still returns the
      // old devices to any call already running.
      await CloseRig();
      _camera = null;
      _analyser = null;
      // Increments every key's generation, so a render still running when the rig was closed is
      // not stored.
      ForgetLiveFrames();
      return true;
   }

   /// <summary>Opens the camera and rotator. The seams a test fakes: the connection and sequencing stay runnable without a camera.</summary>
   /// <param name="analyserPort">The analyser's serial port, or null to find it.</param>
   protected virtual async Task<(IBlueHazeCamera Camera, IBlueHazeAnalyser Analyser)> OpenRig(string? analyserPort)
   {
      // The camera is connected by the device's own serial number.
      _realCamera = new BlueHazeCamera();
      _realCamera.Connect(SerialNumber);
      // The rotator search runs on the thread pool, and a null port is passed on as is for Find to
      // resolve.
      ElliptecRotator rotator = await Task.Run(() => ElliptecRotator.Find(analyserPort, '0'));
      // Assigned only after Find returns. If Find throws, only _realCamera is set, and CloseRig
      // handles each field being null on its own.
      _realAnalyser = rotator;
      return (_realCamera, rotator);
   }

   /// <inheritdoc />
   public override void DeviceRemoved()
   {
   }

   /// <summary>Closes the camera and rotator ports.</summary>
   protected virtual async Task CloseRig()
   {
      // Each field is nulled after it is closed, so a second CloseRig, as from Connect's failure
      // path followed by Disconnect, does nothing.
      _realAnalyser?.Dispose();
      _realAnalyser = null;
      if (_realCamera is not null)
      {
         await _realCamera.Disconnect();
         _realCamera = null;
      }
   }
   #region Calibration

   /// <inheritdoc />
   public override async Task<CalibrationResult> ExecuteCalibration(
      string calibrationKey, IEnumerable<DeviceOperationParameter>? parameters = null)
   {
      // Only the analyserAxes key is accepted; any other key throws E130 before the rig or the
      // gate is touched.
      if (calibrationKey != AnalyserAxesCalibration)
      {
         throw new DeviceCalibrationException(
            BlueHazeErrorCodes.E130CalibrationNotFound,
            $"The calibration key \"{calibrationKey}\" does not exist.");
      }

      // Parameters are validated before Rig, so a bad value reports E133 even while disconnected.
      // Exposure defaults to the current manual exposure and gain to the current manual gain. The
      // average is truncated to an int, so 4.9 gives 4.
      var request = new AxesRequest(
         Read(parameters, "exposureMs", ExposureMs, 0.01, 10000),
         Read(parameters, "gain", Gain, 1, 100),
         (int)Read(parameters, "average", DefaultCalibrationAverage, 1, 64),
         Read(parameters, "stepDeg", DefaultStepDeg, 1, 45));
      (IBlueHazeCamera camera, IBlueHazeAnalyser analyser) = Rig();
      // Waits as long as any running measurement, calibration or analyser move takes.
      await _gate.WaitAsync();
      try
      {
         // The axes are saved before _axes is replaced. If Save throws, the previous axes stay in
         // use, and the finally block still restores the exposure and frees the gate.
         AxesOutcome outcome = await BlueHazeProcedures.CalibrateAxes(camera, analyser, request);
         outcome.Axes.Save(DataDirectory, SerialNumber);
         _axes = outcome.Axes;
         RLog.Info(
            $"Blue haze detector {SerialNumber}: axes {outcome.Axes.MaxAngleDeg:F2} / {outcome.Axes.MinAngleDeg:F2} deg " +
            $"+/-{outcome.Axes.UncertaintyDeg:F2}, {outcome.Warnings.Count} warning(s)");
         // The fit's once-per-turn term is reported as a share of its amplitude. For example, 0.02
         // / 0.4 gives 0.05, and a zero amplitude gives 0 instead of a division by zero.
         return new CalibrationResult
         {
            Details = new Dictionary<string, object?>
            {
               ["maxAngleDeg"] = outcome.Axes.MaxAngleDeg,
               ["minAngleDeg"] = outcome.Axes.MinAngleDeg,
               ["uncertaintyDeg"] = outcome.Axes.UncertaintyDeg,
               ["dolp"] = outcome.Axes.Dolp,
               ["drift"] = outcome.Axes.Drift,
               ["residualRms"] = outcome.Fit.ResidualRms,
               ["oncePerTurnShare"] = outcome.Fit.Amplitude > 0 ? outcome.Fit.OncePerTurn / outcome.Fit.Amplitude : 0,
               ["analyserSerial"] = outcome.Axes.RotatorSerial,
               ["warnings"] = outcome.Warnings.ToArray(),
            },
         };
      }
      finally
      {
         // The camera is restored before the gate is released, so the next operation or live frame
         // starts from the manual exposure and gain and not from the calibration's.
         RestoreManual(camera);
         _gate.Release();
      }
   }
   #endregion
   #region Measurement

   /// <inheritdoc />
   public override async Task<MeasurementComponent> ExecuteMeasurement(
      string measurementKey, IEnumerable<DeviceOperationParameter>? parameters = null)
   {
      // Only the measure key is accepted; any other key throws E131.
      if (measurementKey != MeasureTrigger)
      {
         throw new DeviceMeasureException(
            BlueHazeErrorCodes.E131MeasurementNotFound,
            $"The measurement key \"{measurementKey}\" does not exist.");
      }

      // Uses the same ranges as the calibration. The default average is 8 frames per analyser
      // position, and a fractional count is truncated.
      var request = new PairRequest(
         Read(parameters, "exposureMs", ExposureMs, 0.01, 10000),
         Read(parameters, "gain", Gain, 1, 100),
         (int)Read(parameters, "average", DefaultMeasureAverage, 1, 64));
      // True when the parameter is absent or null. Otherwise the value goes through
      // Convert.ToBoolean, so false or "False" turns the attachments off.
      bool includeAttachments = parameters?.FirstOrDefault(parameter => parameter.Key == "includeAttachments")?.Value is null
         || Convert.ToBoolean(
            parameters!.First(parameter => parameter.Key == "includeAttachments").Value,
            CultureInfo.InvariantCulture);
      (IBlueHazeCamera camera, IBlueHazeAnalyser analyser) = Rig();
      // Checked after Rig, so a disconnected detector reports E134 first. The local copy makes the
      // result record the same axes the acquisition used, even if a calibration replaces _axes
      // afterwards.
      AnalyserAxes axes = _axes ?? throw new DeviceMeasureException(
         BlueHazeErrorCodes.E132AnalyserAxesNotCalibrated,
         "The analyser axes are not calibrated for this detector: run the analyserAxes calibration first.",
         ExceptionCategory.InvalidData);
      PairOutcome outcome;
      // The gate covers only the acquisition and the camera restore. The slower conversion below
      // runs after the gate is released, so other operations are not held up by it.
      await _gate.WaitAsync();
      try
      {
         outcome = await BlueHazeProcedures.MeasurePair(camera, analyser, axes, request);
      }
      finally
      {
         RestoreManual(camera);
         _gate.Release();
      }
      // Conversion and PNG encoding run on the thread pool. The result is published through
      // NotifyMeasurementPublished and also returned.
      MeasurementComponent component = await Task.Run(() =>
         ToMeasurement(outcome, axes, analyser.Serial, request, includeAttachments));
      NotifyMeasurementPublished(component);
      return component;
   }

   /// <summary>
   /// Builds the result DTO from the pair's statistics, the axes used and the analyser serial. It
   /// then converts the DTO into a measurement component.
   /// </summary>
   private MeasurementComponent ToMeasurement(
      PairOutcome outcome, AnalyserAxes axes, string analyserSerial, PairRequest request, bool includeAttachments)
   {
      HazeResult result = outcome.Result;
      // Statistics pass through Finite, so NaN or infinity becomes null. The exposure and gain
      // come from the vertical frame, that is, the values the acquisition actually used rather
      // than the request.
      var dto = new BlueHazeResultDto
      {
         InstrumentSn = SerialNumber,
         DateCreated = DateTime.UtcNow,
         PeakDnPerMs = Finite(result.PeakDnPerMs),
         PeakDn = Finite(result.PeakDn),
         MedianDn = Finite(result.MedianDn),
         MeanDn = Finite(result.MeanDn),
         P05Dn = Finite(result.P05Dn),
         P95Dn = Finite(result.P95Dn),
         Dolp = Finite(result.Dolp),
         MeanBrightDn = Finite(result.MeanBright),
         MeanDarkDn = Finite(result.MeanDark),
         SaturatedFraction = Finite(result.SaturatedFraction),
         ExposureMs = outcome.Vertical.ExposureMs,
         Gain = outcome.Vertical.Gain,
         Average = request.Average,
         AxisMaxDeg = axes.MaxAngleDeg,
         AxisMinDeg = axes.MinAngleDeg,
         AxisCalibrated = axes.Time.UtcDateTime,
         AnalyserSerial = analyserSerial,
         Roi = new double[] { result.Roi.X, result.Roi.Y, result.Roi.Size },
         VerticalIsBrighter = result.FirstIsBrighter,
         Warnings = outcome.Warnings.Count == 0 ? null : string.Join("\n", outcome.Warnings),
      };
      if (includeAttachments)
      {
         // The preview shows the brighter of the two frames, with the region outlined. The raw
         // vertical and horizontal frames are always added as 16-bit PNGs alongside it.
         dto.PreviewImage = PngEncoder.Preview(result.FirstIsBrighter ? outcome.Vertical : outcome.Horizontal, result.Roi);
         dto.VerticalRawImage = PngEncoder.Raw16(outcome.Vertical);
         dto.HorizontalRawImage = PngEncoder.Raw16(outcome.Horizontal);
      }
      // A null result from the converter becomes an Undefined component, so the caller always gets
      // an object.
      MeasurementComponent component = new BlueHazeMeasurementComponentToResultConverter().ConvertToMeasurementComponent(dto)
         ?? new MeasurementComponent { Type = MeasurementTypes.Undefined };
      // The current time is filled in only when the converter has set no source timestamp.
      component.SourceTimestamp ??= DateTimeOffset.UtcNow;
      return component;
   }
   #endregion
   #region Commands

   /// <inheritdoc />
   public override async Task ExecuteCommand(string commandKey, IEnumerable<DeviceOperationParameter>? parameters = null)
   {
      (IBlueHazeCamera camera, IBlueHazeAnalyser analyser) = Rig();
      // setExposure and setLiveView return before the gate is taken. SetManual takes the gate
      // itself, and taking it twice would make SetManual time out against its own caller. Rig runs
      // first for every command, so even setLiveView fails while disconnected.
      if (commandKey == SetExposureCommand)
      {
         // Used only to require at least one of the two keys. A key given with a null value counts
         // as missing.
         List<DeviceOperationParameter> applied =
            parameters?.Where(parameter => parameter.Key is "exposureMs" or "gain" && parameter.Value is not null).ToList() ?? [];
         if (applied.Count == 0)
         {
            throw new BlueHazeException(BlueHazeErrorCodes.E133InvalidParameter, "setExposure needs exposureMs, gain or both.");
         }
         // A missing value keeps its current setting. For example, gain 2 alone leaves ExposureMs
         // as it was and sets the gain to 2.
         SetManual(camera, Read(parameters, "exposureMs", ExposureMs, 0.01, 10000), Read(parameters, "gain", Gain, 1, 100));
         return;
      }
      // The stretch flag changes without the gate, and each Snapshot reads it once.
      if (commandKey == SetLiveViewCommand)
      {
         object? value = parameters?.FirstOrDefault(parameter => parameter.Key == "autoStretch")?.Value;
         if (value is null)
         {
            throw new BlueHazeException(BlueHazeErrorCodes.E133InvalidParameter, "setLiveView needs autoStretch.");
         }
         try
         {
            // Convert.ToBoolean accepts a bool, "true" or "false" in any letter case, or a number,
            // where nonzero means true. Unparseable text or an unsupported type becomes E133.
            AutoStretch = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
         }
         catch (Exception exception) when (exception is FormatException or InvalidCastException)
         {
            throw new BlueHazeException(BlueHazeErrorCodes.E133InvalidParameter, "autoStretch must be true or false.");
         }
         return;
      }
      // Home and move hold the gate so they cannot move the analyser in the middle of a
      // measurement or calibration sweep. Any other key takes and frees the gate and does nothing.
      await _gate.WaitAsync();
      try
      {
         switch (commandKey)
         {
            case HomeAnalyserCommand:
               // The blocking rotator call runs on the thread pool, so the gate is held without
               // blocking the caller's thread.
               await Task.Run(analyser.Home);
               break;
            case MoveAnalyserCommand:
               {
                  // NaN is only the fallback for a missing key. An explicit "NaN" converts to NaN
                  // and is rejected by InRange, so NaN here always means angleDeg was not given.
                  double angle = Read(parameters, "angleDeg", double.NaN, -360, 720);
                  if (double.IsNaN(angle))
                  {
                     throw new BlueHazeException(BlueHazeErrorCodes.E133InvalidParameter, "moveAnalyser needs angleDeg.");
                  }
                  await Task.Run(() => analyser.MoveTo(angle));
                  break;
               }
            default:
               break;
         }
      }
      finally
      {
         _gate.Release();
      }
   }

   /// <summary>Applies the manual exposure while holding the gate, so it cannot interleave with a measurement or a calibration.</summary>
   /// <param name="camera">The camera to set.</param>
   /// <param name="exposureMs">The exposure, in milliseconds.</param>
   /// <param name="gain">The analog gain.</param>
   private void SetManual(IBlueHazeCamera camera, double exposureMs, double gain)
   {
      // A synchronous wait bounded by BusyWait. A measurement or calibration still running after 2
      // s makes the change fail with the Busy category instead of waiting for it to end.
      if (!_gate.Wait(BusyWait))
      {
         throw new BlueHazeException(
            BlueHazeErrorCodes.E136DetectorBusy,
            "The detector is measuring or calibrating; set the exposure when it has finished.",
            ExceptionCategory.Busy);
      }

      try
      {
         // The new values are also stored in ExposureMs and Gain, which become the defaults for
         // later measurements, calibrations and RestoreManual.
         ApplyManual(camera, exposureMs, gain);
         RLog.Info($"Blue haze detector {SerialNumber}: manual exposure {exposureMs.ToString(CultureInfo.InvariantCulture)} ms, " +
            $"gain {gain.ToString(CultureInfo.InvariantCulture)}");
      }
      finally
      {
         _gate.Release();
      }
   }

   /// <summary>Drives the camera and records the manual settings, which the operation leaves applied at the end.</summary>
   /// <param name="camera">The camera.</param>
   /// <param name="exposureMs">The exposure, in milliseconds.</param>
   /// <param name="gain">The analog gain.</param>
   private void ApplyManual(IBlueHazeCamera camera, double exposureMs, double gain)
   {
      // Each value is recorded right after the camera accepts it. If SetGain throws, the new
      // exposure is already recorded while the gain keeps its old value.
      camera.SetExposure(exposureMs);
      ExposureMs = exposureMs;
      camera.SetGain(gain);
      Gain = gain;
   }

   /// <summary>Returns the camera to the manual exposure, which a measurement or a calibration leaves at its own.</summary>
   /// <param name="camera">The camera.</param>
   private void RestoreManual(IBlueHazeCamera camera)
   {
      try
      {
         // Only a value that differs from the recorded one is sent again. Errors are logged and
         // not rethrown, because this runs in finally blocks, where a throw would replace the
         // operation's own result or exception.
         if (camera.ExposureMilliseconds != ExposureMs)
         {
            camera.SetExposure(ExposureMs);
         }
         if (camera.Gain != Gain)
         {
            camera.SetGain(Gain);
         }
      }
      catch (Exception exception)
      {
         RLog.Warning($"Blue haze detector {SerialNumber}: could not return to the manual exposure ({exception.Message}).");
      }
   }

   /// <inheritdoc />
   public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands() =>
      Task.FromResult<IEnumerable<DeviceCommandDefinition>>(
      [
         new DeviceCommandDefinition
         {
            // The ranges in these descriptions are text for the caller only. Read enforces
            // exposure from 0.01 to 10000 ms and gain from 1 to 100; anything narrower is left to
            // the camera.
            Identifier = SetExposureCommand,
            Title = "Set exposure",
            Category = "Camera",
            Parameters =
            [
               new DeviceOperationParameterDefinition
               {
                  Key = "exposureMs",
                  Type = DeviceOperationParameterTypes.Number,
                  Unit = "ms",
                  Description = "Manual exposure per frame, within the camera's range (0.042 to 1572 ms on the U3-368xXLE-M). " +
                     $"Used by the live view and by measurements and calibrations that name none. {DefaultExposureMs} after connect.",
               },
               new DeviceOperationParameterDefinition
               {
                  Key = "gain",
                  Type = DeviceOperationParameterTypes.Number,
                  Description = $"Manual analog gain, 1 to 15 on the U3-368xXLE-M (digital gain stays at 1). {DefaultGain} after connect.",
               },
            ],
         },
         new DeviceCommandDefinition
         {
            Identifier = SetLiveViewCommand,
            Title = "Live view settings",
            Category = "Camera",
            Parameters =
            [
               new DeviceOperationParameterDefinition
               {
                  // The same value the setLiveView branch of ExecuteCommand parses into
                  // AutoStretch.
                  Key = "autoStretch",
                  Type = DeviceOperationParameterTypes.Boolean,
                  Description = "Stretch the live image between its 0.5 and 99.5 percentiles (true, the default); false shows 0 to full scale linearly.",
               },
            ],
         },
         new DeviceCommandDefinition { Identifier = HomeAnalyserCommand, Title = "Home analyser", Category = "Analyser" },
         new DeviceCommandDefinition
         {
            Identifier = MoveAnalyserCommand,
            Title = "Move analyser",
            Category = "Analyser",
            Parameters =
            [
               new DeviceOperationParameterDefinition
               {
                  // ExecuteCommand accepts -360 to 720 for this key.
                  Key = "angleDeg",
                  Type = DeviceOperationParameterTypes.Number,
                  Unit = "deg",
                  Description = "Analyser angle in the rotator's frame, 0 to 360.",
               },
            ],
         },
      ]);

   /// <inheritdoc />
   public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers() =>
      Task.FromResult<IEnumerable<DeviceCommandDefinition>>(
      [
         new DeviceCommandDefinition
         {
            // The key must match MeasureTrigger in ExecuteMeasurement, and the parameter keys must
            // match those read there.
            Identifier = MeasureTrigger,
            Title = "Measure",
            Category = "Measurement",
            Parameters =
            [
               ExposureParameter(),
               GainParameter(),
               new DeviceOperationParameterDefinition
               {
                  Key = "average",
                  Type = DeviceOperationParameterTypes.Integer,
                  Description = $"Frames averaged per analyser position, 1 to 64. Default {DefaultMeasureAverage}.",
               },
               new DeviceOperationParameterDefinition
               {
                  Key = "includeAttachments",
                  Type = DeviceOperationParameterTypes.Boolean,
                  Description = "Include the preview image and the raw V and H frames (16-bit PNG). Default true.",
               },
            ],
         },
      ]);

   /// <inheritdoc />
   public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations() =>
      Task.FromResult<IEnumerable<DeviceCalibrationDefinition>>(
      [
         new DeviceCalibrationDefinition
         {
            // The key must match AnalyserAxesCalibration in ExecuteCalibration. stepDeg and
            // average are read there with the ranges described here.
            Identifier = AnalyserAxesCalibration,
            Title = "Analyser axes",
            Description = "Sweeps the analyser a full turn with a sample in the beam and fits the angles of maximum and minimum transmission. " +
               "Needed once per detector and again after the analyser or optics are moved.",
            Category = "calibration",
            Parameters =
            [
               ExposureParameter(),
               GainParameter(),
               new DeviceOperationParameterDefinition
               {
                  Key = "average",
                  Type = DeviceOperationParameterTypes.Integer,
                  Description = $"Frames averaged per angle, 1 to 64. Default {DefaultCalibrationAverage}.",
               },
               new DeviceOperationParameterDefinition
               {
                  Key = "stepDeg",
                  Type = DeviceOperationParameterTypes.Number,
                  Unit = "deg",
                  Description = $"Sweep step, 1 to 45 deg. Default {DefaultStepDeg}.",
               },
            ],
         },
      ]);

   /// <summary>
   /// Shared by the measurement and the calibration. A value given here does not change ExposureMs;
   /// only setExposure and a stream exposure do.
   /// </summary>
   private static DeviceOperationParameterDefinition ExposureParameter() =>
      new()
      {
         Key = "exposureMs",
         Type = DeviceOperationParameterTypes.Number,
         Unit = "ms",
         Description = "Exposure per frame for this call only. Default: the manual exposure (setExposure).",
      };

   /// <summary>
   /// Shared the same way, and also applies only to the call that names it.
   /// </summary>
   private static DeviceOperationParameterDefinition GainParameter() =>
      new()
      {
         Key = "gain",
         Type = DeviceOperationParameterTypes.Number,
         Description = "Analog gain for this call only (digital gain stays at 1). Default: the manual gain (setExposure).",
      };

   /// <summary>The stored axes, or null when the detector has never been calibrated or the file cannot be read.</summary>
   private AnalyserAxes? LoadAxes()
   {
      // Any exception from Load is logged and turned into null, so a corrupt or unreadable file
      // never stops Connect; only measurements wait for a new calibration.
      try
      {
         return AnalyserAxes.Load(DataDirectory, SerialNumber);
      }
      catch (Exception exception)
      {
         RLog.Warning($"Blue haze detector {SerialNumber}: the stored analyser axes could not be read ({exception.Message}); recalibrate.");
         return null;
      }
   }

   /// <summary>The connected rig.</summary>
   /// <exception cref="BlueHazeException">The device is not connected.</exception>
   private (IBlueHazeCamera Camera, IBlueHazeAnalyser Analyser) Rig()
   {
      // Both devices must be set; this is the single place where "not connected" is decided.
      if (_camera is null || _analyser is null)
      {
         throw new BlueHazeException(BlueHazeErrorCodes.E134NotConnected, "The blue haze detector is not connected.", ExceptionCategory.NotConnected);
      }
      return (_camera, _analyser);
   }

   /// <summary>Reads a numeric parameter, falling back to the default and validating the range.</summary>
   /// <param name="parameters">The call's parameters.</param>
   /// <param name="key">The parameter key.</param>
   /// <param name="fallback">Returned when the parameter is not supplied.</param>
   /// <param name="minimum">The smallest accepted value.</param>
   /// <param name="maximum">The largest accepted value.</param>
   /// <exception cref="BlueHazeException">The value is not a number or is out of range.</exception>
   private static double Read(IEnumerable<DeviceOperationParameter>? parameters, string key, double fallback, double minimum, double maximum)
   {
      // The first parameter with the key wins. A null value counts as not given and returns the
      // fallback unchecked, so the fallback is never range-checked.
      object? value = parameters?.FirstOrDefault(parameter => parameter.Key == key)?.Value;
      if (value is null)
      {
         return fallback;
      }
      try
      {
         // Converted with the invariant culture, so "0.5" parses with a dot on any machine. "abc"
         // becomes E133 "must be a number", and 20000 for exposure fails InRange with "between
         // 0.01 and 10000".
         return InRange(key, Convert.ToDouble(value, CultureInfo.InvariantCulture), minimum, maximum);
      }
      catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
      {
         throw new BlueHazeException(BlueHazeErrorCodes.E133InvalidParameter, $"{key} must be a number.");
      }
   }

   /// <summary>Validates a value against its accepted range.</summary>
   /// <param name="key">The parameter key, for the error message.</param>
   /// <param name="number">The value.</param>
   /// <param name="minimum">The smallest accepted value.</param>
   /// <param name="maximum">The largest accepted value.</param>
   /// <exception cref="BlueHazeException">The value is out of range.</exception>
   private static double InRange(string key, double number, double minimum, double maximum)
   {
      // NaN is rejected on its own because every comparison with NaN is false and would otherwise
      // pass. Infinities fail the range bounds.
      if (double.IsNaN(number) || number < minimum || number > maximum)
      {
         throw new BlueHazeException(
            BlueHazeErrorCodes.E133InvalidParameter,
            $"{key} must be between {minimum.ToString(CultureInfo.InvariantCulture)} and {maximum.ToString(CultureInfo.InvariantCulture)}.");
      }
      return number;
   }

   /// <summary>The DTO fields are nullable doubles, so a non-finite value has to stay out of them.</summary>
   /// <param name="value">The measured value.</param>
   private static double? Finite(double value) => double.IsFinite(value) ? value : null;
   #endregion

#pragma warning disable RS0016
   /// <summary>A frame's region, dimensions and readout, for the overlay and the live readout.</summary>
   private sealed record LiveFrame(Roi Roi, int Width, int Height, BlueHazeLiveReadout? Readout);
#pragma warning restore RS0016
   #region Live view

   /// <inheritdoc />
   public override Task<(byte[] Data, string MimeType)> GetImage(string sourceKey, double? exposureTimeMilliseconds, double? quality = 1)
   {
      // A one-off PNG at scale 1. The source key and requested exposure are not used, and a null
      // stream key means nothing is recorded for the overlay or the readout.
      return Snapshot(BlueHazeLiveImage.Settings.From(1, "image/png", quality), streamKey: null);
   }

   /// <inheritdoc />
   public override void StartImageStream(
      string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = 1, string? mimeType = null, double? quality = null)
   {
      // The exposure is applied first, so a busy or disconnected detector throws before the stream
      // is registered. Forgetting the key's frame keeps a render left over from an earlier session
      // of the same key from being stored.
      SetStreamExposure(exposureTimeMilliseconds);
      ForgetLiveFrame(sourceKey);
      _streams[sourceKey] = BlueHazeLiveImage.Settings.From(scaleFactor, mimeType, quality);
   }

   /// <inheritdoc />
   public override void StopImageStream(string sourceKey)
   {
      // Removing the key ends that key's StreamImages loop, and forgetting its frame blocks any
      // render still in flight.
      _streams.TryRemove(sourceKey, out _);
      ForgetLiveFrame(sourceKey);
   }

   /// <summary>
   /// Clears the key's stored frame and increments its generation in one locked step, so Snapshot
   /// cannot store between the two.
   /// </summary>
   private void ForgetLiveFrame(string sourceKey)
   {
      lock (_liveLock)
      {
         _liveFrames.Remove(sourceKey);
         _liveGenerations[sourceKey] = LiveGeneration(sourceKey) + 1;
      }
   }

   /// <summary>
   /// Used by Disconnect. It increments every known key's generation so that no render already
   /// running can be stored. The keys are copied to a list before the loop writes to the
   /// dictionary.
   /// </summary>
   private void ForgetLiveFrames()
   {
      lock (_liveLock)
      {
         _liveFrames.Clear();
         foreach (string key in _liveGenerations.Keys.ToList())
         {
            _liveGenerations[key]++;
         }
      }
   }

   /// <summary>
   /// The caller must hold _liveLock. A key never seen reads as generation 0.
   /// </summary>
   private long LiveGeneration(string sourceKey)
   {
      return _liveGenerations.GetValueOrDefault(sourceKey);
   }

   /// <summary>
   /// Null until a stream snapshot has been stored for the key since it was last started, stopped
   /// or disconnected.
   /// </summary>
   private LiveFrame? LastLiveFrame(string sourceKey)
   {
      lock (_liveLock)
      {
         return _liveFrames.GetValueOrDefault(sourceKey);
      }
   }

   /// <inheritdoc />
   public override void ConfigureImageStream(
      string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = null, string? mimeType = null, double? quality = null)
   {
      // Starts from the key's current settings, or the defaults if it has none, and overrides only
      // the values given. Writing the key also marks the stream active, and unlike
      // StartImageStream it keeps the last stored frame.
      SetStreamExposure(exposureTimeMilliseconds);
      _streams[sourceKey] = StreamSettings(sourceKey).With(scaleFactor, mimeType, quality);
   }

   /// <summary>Applies an exposure the operation names, which blocks until any measurement or calibration has finished.</summary>
   /// <param name="exposureMs">The exposure, in milliseconds, or null to leave it.</param>
   private void SetStreamExposure(double? exposureMs)
   {
      // Rig runs even when no exposure is given, so a disconnected device throws here.
      IBlueHazeCamera camera = Rig().Camera;
      if (exposureMs is not null)
      {
         // Only the exposure changes; the current gain is passed back unchanged. The error message
         // names the stream's parameter key.
         SetManual(camera, InRange("exposureTimeMilliseconds", (double)exposureMs, 0.01, 10000), Gain);
      }
   }

   private BlueHazeLiveImage.Settings StreamSettings(string sourceKey)
   {
      // Unknown keys get the default settings without being added to the map.
      return _streams.GetValueOrDefault(sourceKey, BlueHazeLiveImage.Settings.Default);
   }

   /// <inheritdoc />
   public override Task<(byte[] Data, string MimeType)> GetImageStreamSnapshot(string sourceKey)
   {
      // Passing the key lets this snapshot update the key's overlay region and readout.
      return Snapshot(StreamSettings(sourceKey), sourceKey);
   }

   /// <summary>Renders the camera's newest frame, recording the region it displayed for the overlay.</summary>
   private async Task<(byte[] Data, string MimeType)> Snapshot(BlueHazeLiveImage.Settings settings, string? streamKey)
   {
      // The camera is taken once, so the whole snapshot uses the same device even if a disconnect
      // clears the field midway.
      IBlueHazeCamera camera = Rig().Camera;
      long generation;
      // The generation is read before the frame is fetched and rendered, so a forget that happens
      // during the render is detected at store time.
      lock (_liveLock) generation = streamKey is null ? 0 : LiveGeneration(streamKey);
      // A null latest frame becomes E135 with the Busy category, asking the caller to try again.
      global::BlueHaze.Core.Frame frame = await Task.Run(() => camera.LatestFrame())
         ?? throw new DeviceImageException(
            BlueHazeErrorCodes.E135LiveImageNotReady,
            "The camera has not delivered a frame yet; ask again in a moment.",
            ExceptionCategory.Busy);
      // Read once, so the render uses one setting even if setLiveView changes it meanwhile.
      bool autoStretch = AutoStretch;
      BlueHazeLiveImage.Rendered rendered = await Task.Run(() => BlueHazeLiveImage.Render(frame, settings, autoStretch));
      if (streamKey is not null)
      {
         lock (_liveLock)
         {
            // Stored only if the stream is still active and its frame has not been forgotten since
            // the generation was read.
            if (_streams.ContainsKey(streamKey) && LiveGeneration(streamKey) == generation)
            {
               _liveFrames[streamKey] = new LiveFrame(rendered.Roi, frame.Width, frame.Height, rendered.Readout);
            }
         }
      }
      return (rendered.Data, rendered.MimeType);
   }

   /// <inheritdoc />
   public override LiveReadout? GetLiveReadout(string sourceKey)
   {
      // Null until a stream snapshot has been stored for this key.
      BlueHazeLiveReadout? readout = LastLiveFrame(sourceKey)?.Readout;
      if (readout is null)
      {
         return null;
      }
      // For example, a fraction of 0.00004 gives 0.004%, which is flagged as saturated and shown
      // with three decimals.
      bool saturated = readout.SaturatedFraction > 0;
      double saturatedPercent = 100 * readout.SaturatedFraction;
      return new LiveReadout(readout.Time,
      [
         new LiveReadoutValue("patchMedian", "Patch median", readout.PatchMedianDn, "DN", decimals: 0),
         new LiveReadoutValue("max", $"Max (of {readout.FullScaleDn})", readout.MaxDn, "DN", decimals: 0, saturated: saturated),
         new LiveReadoutValue(
            "saturated", "Saturated", saturatedPercent, "%", decimals: PercentDecimals(saturatedPercent), saturated: saturated),
         new LiveReadoutValue("sharpness", "Sharpness", readout.Sharpness),
         new LiveReadoutValue("exposure", "Exposure", readout.ExposureMs, "ms"),
         new LiveReadoutValue("gain", "Gain", readout.Gain),
      ],
      readout.PatchFound
         ? null
         : "No beam patch found: the values are for a square in the centre of the frame.");
   }

   /// <summary>Decimals needed to show a percentage: two for anything readable, up to six for a vanishing fraction. A plain two-decimal figure would read as a false zero.</summary>
   public static int PercentDecimals(double percent)
   {
      // A percentage above 0 and below 0.01 needs the ceiling of -log10 decimals, capped at 6. For
      // example, 0.004 gives -log10 = 2.40 and so 3 decimals, shown as 0.004, while 1e-7 would
      // need 7 and is capped at 6. Zero, negative values and 0.01 and above get 2.
      return percent is > 0 and < 0.01 ? Math.Min(6, (int)Math.Ceiling(-Math.Log10(percent))) : 2;
   }

   /// <inheritdoc />
   public override Task<byte[]> GetImageStreamOverlay(string sourceKey)
   {
      // Called only to throw when disconnected. Without a stored frame, the overlay gets zero
      // dimensions and no region.
      Rig();
      LiveFrame? frame = LastLiveFrame(sourceKey);
      return Task.FromResult(BlueHazeLiveImage.Overlay(
         sourceKey, frame?.Width ?? 0, frame?.Height ?? 0, frame?.Roi, StreamSettings(sourceKey).ScaleFactor));
   }

   /// <inheritdoc />
   public override async IAsyncEnumerable<(byte[] Data, string MimeType, DateTimeOffset Timestamp)> StreamImages(
      string sourceKey, [EnumeratorCancellation] CancellationToken cancellationToken)
   {
      // The camera is taken once per stream. Disconnect ends the loop by clearing _streams, not by
      // changing this reference.
      IBlueHazeCamera camera = Rig().Camera;
      // -1 matches no real sequence, so the first positive sequence is rendered.
      long previous = -1;
      while (!cancellationToken.IsCancellationRequested && _streams.TryGetValue(sourceKey, out BlueHazeLiveImage.Settings? settings))
      {
         long sequence = camera.FrameSequence;
         // Sequence 0 means the camera has not delivered a frame. An unchanged sequence means the
         // frame was already served, so it is not rendered again.
         if (sequence > 0 && sequence != previous)
         {
            DateTimeOffset started = DateTimeOffset.UtcNow;
            (byte[] data, string mimeType) = await Snapshot(settings, sourceKey);
            // The sequence is recorded only after a successful render. If Snapshot throws, the
            // exception ends the enumeration.
            previous = sequence;
            yield return (data, mimeType, DateTimeOffset.UtcNow);
            // Bounding the loop rate cuts redundant renders; the sequence check
            // above keeps a frame from being served twice.
            TimeSpan wait = StreamFrameInterval - (DateTimeOffset.UtcNow - started);
            // For example, a 150 ms render waits 50 ms before the next check, while a 250 ms
            // render goes straight on.
            if (wait > TimeSpan.Zero)
            {
               // A cancelled token makes Task.Delay throw, which ends the enumeration with a
               // cancellation exception rather than by the while check.
               await Task.Delay(wait, cancellationToken);
            }
         }
         else
         {
            // Short polls between frames, so a new frame is noticed within about 20 ms.
            await Task.Delay(StreamPollInterval, cancellationToken);
         }
      }
   }
   #endregion
}
