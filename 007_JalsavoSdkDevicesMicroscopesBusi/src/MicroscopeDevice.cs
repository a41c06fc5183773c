/*
 * Drives one USB camera microscope, matched by serial number, through the connected-device
 * contract: connect, commands, scale calibration, still captures and live image streams. Connect
 * enumerates cameras through a lazily created backend, loads the per-serial settings, overlays any
 * connect parameters, opens a camera session and re-applies the stored controls. Every later
 * change to controls, format, orientation, scale or exposure goes through Persist, which keeps the
 * in-memory settings and the settings file in step. Each capture and stream frame is encoded with
 * the stored orientation, and captures carry the active scale and current exposure as image
 * metadata. Most operations need a live session and throw a connect error until Connect has
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Microscopes.Business.Cameras;
using Jalsavo.Sdk.Devices.Microscopes.Business.Cameras.MediaFoundation;
using Jalsavo.Sdk.Devices.Microscopes.Business.Discovery;
using Jalsavo.Sdk.Devices.Microscopes.Business.Errors;
using Jalsavo.Sdk.Devices.Microscopes.Business.Settings;
using Jalsavo.Sdk.Devices.Microscopes.Models;

namespace Jalsavo.Sdk.Devices.Microscopes.Business;

using DataVault = Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
///     A USB camera microscope or borescope - any camera the platform capture backend can open.
/// </summary>
public class MicroscopeDevice : ConnectedDevice
{
    #region Additional - Fields

    /// <summary>
    /// Command keys are compared after ToLowerInvariant in ExecuteCommand, so these constants must
    /// stay lowercase or their switch cases can never match.
    /// </summary>
    private const string SetScaleCalibration = "set-scale";
    private const string SetControlCommand = "set-control";
    private const string SetFormatCommand = "set-format";
    private const string SetOrientationCommand = "set-orientation";
    private const string SelectScaleCommand = "select-scale";

    /// <summary>
    /// Used only in Connect, to ask the service settings for the data directory where the settings
    /// store keeps its files.
    /// </summary>
    private ILifecycle lifecycle;
    /// <summary>
    /// Created on first use through the Backend property and then kept for the lifetime of the
    /// device, across reconnects.
    /// </summary>
    private ICameraBackend? _backend;
    /// <summary>
    /// Null while disconnected; the Session property turns that into a connect exception.
    /// Disconnect swaps it out atomically.
    /// </summary>
    private ICameraSession? _session;
    /// <summary>
    /// Null until the first Connect, so any Persist before then changes only the in-memory
    /// settings.
    /// </summary>
    private MicroscopeSettingsStore? _settingsStore;
    /// <summary>
    /// Replaced as a whole on every change, never edited in place; it starts as defaults and is
    /// overwritten by the stored file on Connect.
    /// </summary>
    private MicroscopeSettings _settings;
    /// <summary>
    /// Stream settings per image source key, compared without case. Every access takes a lock on
    /// this dictionary because stream calls can come from several threads.
    /// </summary>
    private readonly Dictionary<string, StreamConfiguration> _streams;

    #endregion

    #region Public - Monitoring

    /// <summary>Calibrates the scale against a reference whose metre length is known.</summary>
    public override Task<CalibrationResult> ExecuteCalibration(string calibrationKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        // The key is compared without case, so "Set-Scale" is accepted as well.
        if (!string.Equals(calibrationKey, SetScaleCalibration, StringComparison.OrdinalIgnoreCase))
        {
            throw new DeviceCalibrationException(nameof(MicroscopeErrorCodes.E79ScaleCalibrationNotFound),
                $"A camera microscope only supports the calibration \"{SetScaleCalibration}\", not \"{calibrationKey}\".",
                ExceptionCategory.Validation);
        }

        // The parameters are materialised once because the helper lookups below each read the list
        // again.
        List<DeviceOperationParameter> parameterList = parameters?.ToList() ?? [];
        string? scaleName = MicroscopeParameters.GetString(parameterList, "scale");
        if (scaleName is null)
        {
            throw new DeviceCalibrationException(nameof(MicroscopeErrorCodes.E79ScaleCalibrationNotFound),
                "The parameter \"scale\" is required - it names the objective or zoom step, e.g. \"10x\".",
                ExceptionCategory.Validation);
        }

        double? micrometresPerPixel = MicroscopeParameters.GetDouble(parameterList, "micrometresPerPixel");
        // A null value and zero or negative values are rejected alike; only a positive number
        // reaches the calibration record.
        if (micrometresPerPixel is null or <= 0)
        {
            throw new DeviceCalibrationException(nameof(MicroscopeErrorCodes.E79ScaleCalibrationNotFound),
                "The parameter \"micrometresPerPixel\" is required and must be greater than zero.",
                ExceptionCategory.Validation);
        }

        // The active resolution is stored alongside the factor so a scale measured at one
        // resolution can later be related to a frame of another width. This also throws when no
        // camera is connected, before anything is stored.
        CameraFormat format = Session.ActiveFormat;
        MicroscopeScaleCalibration scale = new()
        {
            Name = scaleName,
            MicrometresPerPixel = micrometresPerPixel.Value,
            CalibratedAt = DateTimeOffset.UtcNow,
            ReferenceWidth = format.Width,
            ReferenceHeight = format.Height,
            Notes = MicroscopeParameters.GetString(parameterList, "notes")
        };

        // The new scale reaches both memory and disk before the log line, so it is already listed
        // by GetCalibrations and can be chosen with select-scale.
        Persist(_settings.WithScale(scale));

        RLog.Info("Microscope {Serial}: scale \"{Name}\" calibrated to {Scale} µm/px at {Width}x{Height}.",
            SerialNumber, scaleName, micrometresPerPixel.Value, format.Width, format.Height);

        // Everything is done synchronously; the completed task carries an empty result because the
        // outcome is held in the settings, not returned.
        return Task.FromResult(CalibrationResult.Empty);
    }

    /// <summary>Exposes the scale calibration, which points a user at their stage micrometer.</summary>
    public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations()
    {
        // Lists the stored scales with up to four decimals, e.g. a factor of 0.123456 shows as
        // "10x (0.1235 µm/px)"; with no scales the text reads "none".
        string known = _settings.Scales.Count > 0
            ? string.Join(", ", _settings.Scales.Select(scale => $"{scale.Name} ({scale.MicrometresPerPixel:0.####} µm/px)"))
            : "none";

        // Only the definition is built here; it needs no open camera, unlike GetCommands.
        DeviceCalibrationDefinition scaleCalibration = new()
        {
            Identifier = SetScaleCalibration,
            Title = "Scale calibration",
            Description = "Records micrometres per pixel for one objective or zoom step, measured against a stage micrometer. "
                + "Stored per camera and written into the image metadata of every capture. Existing scales: " + known + ".",
            Category = "Scale",
            Parameters =
            [
                new DeviceOperationParameterDefinition { Key = "scale", Type = DeviceOperationParameterTypes.String, Description = "Name of the objective or zoom step, e.g. \"10x\"." },
                new DeviceOperationParameterDefinition { Key = "micrometresPerPixel", Type = DeviceOperationParameterTypes.Double, Description = "Measured micrometres per pixel at the current resolution." },
                new DeviceOperationParameterDefinition { Key = "notes", Type = DeviceOperationParameterTypes.String, Description = "Optional note, e.g. which micrometer was used." }
            ]
        };

        // A single-element collection; set-scale is the only calibration ExecuteCalibration
        // accepts.
        return Task.FromResult<IEnumerable<DeviceCalibrationDefinition>>([scaleCalibration]);
    }

    #endregion

    #region Public - Configuration

    /// <summary>Changes a camera control, the resolution or the image orientation without reconnecting.</summary>
    public override async Task ExecuteCommand(string commandKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        List<DeviceOperationParameter> parameterList = parameters?.ToList() ?? [];

        // Lowercasing the key makes the match case-insensitive against the lowercase constants; a
        // null key would fail here before reaching the default branch.
        switch (commandKey.ToLowerInvariant())
        {
            case SetControlCommand:
                SetControlFromParameters(parameterList);
                return;

            case SetFormatCommand:
                // The only awaited branch, because changing the format restarts the capture
                // stream.
                await SetFormatFromParameters(parameterList);
                return;

            case SetOrientationCommand:
                SetOrientationFromParameters(parameterList);
                return;

            case SelectScaleCommand:
                SelectScaleFromParameters(parameterList);
                return;

            default:
                // Unknown commands are reported as a validation error instead of being ignored.
                throw new DeviceCommunicationException(nameof(MicroscopeErrorCodes.E78CameraControlNotSupported),
                    $"A camera microscope does not support the command \"{commandKey}\".", ExceptionCategory.Validation);
        }
    }

    /// <summary>Sets a UVC camera control on the open capture stream.</summary>
    private void SetControlFromParameters(List<DeviceOperationParameter> parameters)
    {
        // MissingParameter returns the exception rather than throwing it, which lets it sit in a
        // throw expression after the null-coalescing operator.
        string? controlKey = MicroscopeParameters.GetString(parameters, "control")
            ?? throw MissingParameter("control");

        // Automatic mode defaults to off, so a plain call needs an explicit value; with auto=true
        // the value may be left out.
        bool automatic = MicroscopeParameters.GetBool(parameters, "auto") ?? false;
        double? value = MicroscopeParameters.GetDouble(parameters, "value");
        if (!automatic && value is null)
        {
            throw MissingParameter("value");
        }

        CameraControlSetting setting = new()
        {
            Key = controlKey,
            Value = value,
            Automatic = automatic
        };

        // The control is applied to the camera first; if the session rejects it, the exception
        // leaves the stored settings untouched.
        Session.SetControl(setting);
        // Stored controls are replayed by RestoreControls after a reconnect or format change, so
        // the camera keeps this value.
        Persist(_settings.WithControl(setting));

        RLog.Info("Microscope {Serial}: control {Key} set to {Value}.",
            SerialNumber, controlKey, automatic ? "auto" : value?.ToString() ?? "unchanged");
    }

    /// <summary>Switches the capture format. This restarts the capture stream.</summary>
    private async Task SetFormatFromParameters(List<DeviceOperationParameter> parameters)
    {
        // Width and height are both required; subtype is optional and passed on as null when
        // absent.
        int width = MicroscopeParameters.GetInt(parameters, "width") ?? throw MissingParameter("width");
        int height = MicroscopeParameters.GetInt(parameters, "height") ?? throw MissingParameter("height");
        string? subtype = MicroscopeParameters.GetString(parameters, "subtype");

        // The format is switched before it is persisted, so a format the camera refuses never ends
        // up in the settings file.
        await Session.SetFormat(width, height, subtype);

        Persist(_settings with { Width = width, Height = height, Subtype = subtype });

        // A new capture stream comes up with no UVC values, so the stored controls go back onto it.
        RestoreControls();
    }

    /// <summary>Stores the image orientation, which is applied to every frame and snapshot.</summary>
    private void SetOrientationFromParameters(List<DeviceOperationParameter> parameters)
    {
        // Each omitted parameter keeps its current value, e.g. sending only flipx=true leaves
        // flipy and rotation as they were.
        ImageOrientation orientation = new()
        {
            FlipHorizontal = MicroscopeParameters.GetBool(parameters, "flipx") ?? _settings.Orientation.FlipHorizontal,
            FlipVertical = MicroscopeParameters.GetBool(parameters, "flipy") ?? _settings.Orientation.FlipVertical,
            Rotation = ImageOrientation.NormalizeRotation(MicroscopeParameters.GetInt(parameters, "rotation") ?? _settings.Orientation.Rotation)
        };

        // Only the stored settings change here; the orientation is read from _settings each time a
        // frame is encoded, so no camera call is needed.
        Persist(_settings with { Orientation = orientation });
    }

    /// <summary>Selects the scale that subsequent captures are measured against.</summary>
    private void SelectScaleFromParameters(List<DeviceOperationParameter> parameters)
    {
        // The name must match an existing calibration; FindScale decides how names are compared.
        string scaleName = MicroscopeParameters.GetString(parameters, "scale") ?? throw MissingParameter("scale");
        if (_settings.FindScale(scaleName) is null)
        {
            // Builds the list of known names for the error message, or "none" when nothing is
            // calibrated yet.
            string known = _settings.Scales.Count > 0 ? string.Join(", ", _settings.Scales.Select(scale => scale.Name)) : "none";
            throw new DeviceCommunicationException(nameof(MicroscopeErrorCodes.E79ScaleCalibrationNotFound),
                $"No scale calibration named \"{scaleName}\" exists for this camera. Known scales: {known}.", ExceptionCategory.Communication);
        }

        // Only the selection is stored; BuildImageMetadata reads the active scale at each capture.
        Persist(_settings with { ActiveScaleName = scaleName });
    }

    /// <summary>Exposes camera controls, the streaming format, the image orientation and the scale selection.</summary>
    public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands()
    {
        // Reads the controls reported by the open session, so listing commands throws while no
        // camera is connected.
        IReadOnlyList<CameraControlDescriptor> controls = Session.GetControls();
        string supportedControls = controls.Count > 0
            ? string.Join(", ", controls.Select(control => control.Key))
            : "none reported by this camera";

        List<DeviceCommandDefinition> commands =
        [
            new DeviceCommandDefinition
            {
                // Command definitions are rebuilt on every call so the descriptions list the
                // controls, formats and scales that apply right now.
                Identifier = SetControlCommand,
                Title = "Set camera control",
                Category = "Camera",
                Parameters =
                [
                    new DeviceOperationParameterDefinition { Key = "control", Type = DeviceOperationParameterTypes.String, Description = $"Control to change. Supported by this camera: {supportedControls}." },
                    new DeviceOperationParameterDefinition { Key = "value", Type = DeviceOperationParameterTypes.Double, Description = "Target value in the control's unit (exposureTime in ms, whiteBalance in K, everything else in device units). Ignored when auto is true." },
                    new DeviceOperationParameterDefinition { Key = "auto", Type = DeviceOperationParameterTypes.Boolean, Description = "Hand the control back to the camera's automatic regulation." }
                ]
            },
            new DeviceCommandDefinition
            {
                Identifier = SetFormatCommand,
                Title = "Set streaming format",
                Category = "Camera",
                Parameters =
                [
                    new DeviceOperationParameterDefinition
                    {
                        // The available formats are listed in the width description only, because
                        // the width and height parameters describe one format together.
                        Key = "width", Type = DeviceOperationParameterTypes.Integer,
                        Description = "Image width. Available: " + string.Join(", ", Session.SupportedFormats.Select(format => format.ToString())) + "."
                    },
                    new DeviceOperationParameterDefinition { Key = "height", Type = DeviceOperationParameterTypes.Integer, Description = "Image height." },
                    new DeviceOperationParameterDefinition { Key = "subtype", Type = DeviceOperationParameterTypes.String, Description = "Media subtype such as MJPG or NV12. Optional." }
                ]
            },
            new DeviceCommandDefinition
            {
                Identifier = SetOrientationCommand,
                Title = "Set image orientation",
                Category = "Camera",
                Parameters =
                [
                    new DeviceOperationParameterDefinition { Key = "flipx", Type = DeviceOperationParameterTypes.Boolean, Description = "Mirror the image horizontally." },
                    new DeviceOperationParameterDefinition { Key = "flipy", Type = DeviceOperationParameterTypes.Boolean, Description = "Mirror the image vertically." },
                    new DeviceOperationParameterDefinition { Key = "rotation", Type = DeviceOperationParameterTypes.Integer, Description = "Clockwise rotation applied after flipping: 0, 90, 180 or 270." }
                ]
            },
            new DeviceCommandDefinition
            {
                Identifier = SelectScaleCommand,
                Title = "Select scale calibration",
                Category = "Calibration",
                Parameters =
                [
                    new DeviceOperationParameterDefinition { Key = "scale", Type = DeviceOperationParameterTypes.String, Description = "Name of the scale to apply to captures. Known scales: " + (_settings.Scales.Count > 0 ? string.Join(", ", _settings.Scales.Select(scale => scale.Name)) : "none") + "." }
                ]
            }
        ];

        // The list is handed out as a completed task; nothing here is asynchronous.
        return Task.FromResult<IEnumerable<DeviceCommandDefinition>>(commands);
    }

    /// <summary>
    /// Every missing command parameter is reported as a validation error under the same error code.
    /// </summary>
    private static DeviceCommunicationException MissingParameter(string key)
    {
        return new DeviceCommunicationException(nameof(MicroscopeErrorCodes.E78CameraControlNotSupported),
            $"The parameter \"{key}\" is required.", ExceptionCategory.Validation);
    }

    #endregion

    #region Other - Constructors, Destructors

    /// <summary>
    /// Only the lifecycle is kept here; camera, settings store and backend wait until Connect or
    /// first use.
    /// </summary>
    public MicroscopeDevice(ILifecycle lifecycle)
    {
        this.lifecycle = lifecycle;
        // Defaults cover calls made before Connect, such as listing calibrations, until the stored
        // file replaces them.
        _settings = new MicroscopeSettings();
        // Case-insensitive keys make "Camera" and "camera" the same stream entry.
        _streams = new Dictionary<string, StreamConfiguration>(StringComparer.OrdinalIgnoreCase);
    }

    #endregion

    #region Other - Properties

    /// <summary>
    /// Central guard: each member that needs a live camera reads it through this property and gets
    /// a connect exception when _session is null.
    /// </summary>
    private ICameraSession Session => _session ?? throw new DeviceConnectException(DeviceSdkErrorCodes.UnknownDevice, "The microscope is not connected.", ExceptionCategory.Communication);

    /// <summary>
    /// The ??= assignment creates the backend once and reuses it for later enumerations and opens.
    /// </summary>
    private ICameraBackend Backend => _backend ??= CreateBackend();

    /// <summary>
    /// Creates the platform capture backend. Windows uses Media Foundation.
    /// </summary>
    protected virtual ICameraBackend CreateBackend()
    {
        // Media Foundation exists only on Windows, so other platforms fail here on first use of
        // Backend rather than at construction.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The USB camera backend (Media Foundation) runs on Windows only.");
        // Declared virtual, so a derived class can supply another backend without changing the
        // connect logic.
        return new MediaFoundationCameraBackend();
    }

    /// <summary>The device class the storage provider is asked for a settings file.</summary>
    protected virtual string DeviceClassName => "microscope-uvc";

    #endregion

    #region Public - Connection

    /// <summary>Opens the camera that matches the serial number and selects its format.</summary>
    public override async Task<bool> Connect(IEnumerable<DeviceOperationParameter>? parameters)
    {
        // Materialised once; ApplyConnectParameters reads this list many times.
        List<DeviceOperationParameter> parameterList = parameters?.ToList() ?? [];

        // The camera is found by serial number without case, so the serial must be known before
        // Connect is called.
        IReadOnlyList<CameraIdentity> cameras = await Backend.EnumerateCameras();
        CameraIdentity? identity = cameras.FirstOrDefault(candidate =>
            string.Equals(candidate.SerialNumber, SerialNumber, StringComparison.OrdinalIgnoreCase));
        if (identity is null)
        {
            throw new DeviceConnectException(nameof(MicroscopeErrorCodes.E73CameraNotFound),
                $"No camera with serial number \"{SerialNumber}\" is attached.", ExceptionCategory.Communication);
        }

        // The store is created per connect; from here on Persist also writes to disk.
        _settingsStore = new MicroscopeSettingsStore(lifecycle.ServiceSettings.GetDataDirectoryForDevice(DeviceClassName));
        _settings = _settingsStore.Load(SerialNumber);
        // Connect parameters override the stored values and are persisted at once, before the
        // camera is opened; a failing open below leaves them saved.
        _settings = ApplyConnectParameters(_settings, parameterList);

        // The session opens with the merged width, height and subtype, which may still be null
        // when nothing was ever chosen.
        ICameraSession session = await Backend.OpenCamera(identity, new CameraSessionOptions
        {
            Width = _settings.Width,
            Height = _settings.Height,
            Subtype = _settings.Subtype
        });

        // The session must be stored before RestoreControls, since that method reaches the camera
        // through the Session property.
        _session = session;
        // Subscribed here and removed in Disconnect before disposal, so a disposed session no
        // longer calls into this device.
        _session.CameraLost += OnCameraLost;
        _session.StillTriggered += OnStillTriggered;

        RestoreControls();

        HardwareId = identity.HardwareId;
        // A model name that is already set is kept; the camera's display name only fills a missing
        // one.
        ModelName ??= identity.DisplayName;
        ConnectTime = DateTimeOffset.UtcNow;

        RLog.Info("Microscope {Serial} connected: {Format}, orientation flipX={FlipX} flipY={FlipY} rotation={Rotation}, scale {Scale}.",
            SerialNumber, _session.ActiveFormat, _settings.Orientation.FlipHorizontal, _settings.Orientation.FlipVertical,
            _settings.Orientation.Rotation, _settings.ActiveScale?.Name ?? "none");

        return true;
    }

    public override async Task<bool> Disconnect()
    {
        // Interlocked.Exchange hands the session to exactly one caller, so concurrent disconnects
        // dispose it only once and later calls find null.
        ICameraSession? session = Interlocked.Exchange(ref _session, null);
        if (session is not null)
        {
            session.CameraLost -= OnCameraLost;
            session.StillTriggered -= OnStillTriggered;
            await session.DisposeAsync();
        }

        // Stream settings do not outlive the session; a later StartImageStream has to register
        // them again.
        lock (_streams)
        {
            _streams.Clear();
        }

        RLog.Info("Microscope {Serial} disconnected.", SerialNumber);
        // Returns true even when nothing was connected.
        return true;
    }

    public override void DeviceRemoved()
    {
        // The disconnect is started without waiting for it, so this method returns before the
        // session has been disposed.
        _ = Disconnect();
    }

    private void OnCameraLost(object? sender, string reason)
    {
        RLog.Warning("Microscope {Serial} lost: {Reason}", SerialNumber, reason);
        // Only logs and notifies; the session stays in place until Disconnect or DeviceRemoved
        // clears it.
        NotifyDeviceDisconnected();
    }

    /// <summary>Captures the still requested by the camera's own button.</summary>
    private void OnStillTriggered(object? sender, EventArgs args)
    {
        // The capture runs on the thread pool so the camera's event thread is not held up while a
        // frame is grabbed and encoded.
        _ = Task.Run(async () =>
        {
            try
            {
                // A button press always attaches the image, unlike ExecuteMeasurement, where the
                // caller can opt out.
                NotifyMeasurementPublished(await CaptureMeasurement(includeImage: true));
            }
            catch (Exception exception)
            {
                // Errors are logged here because nothing awaits this task and would otherwise see
                // them.
                RLog.Error(exception, "Handling the still trigger of microscope {Serial} failed.", SerialNumber);
            }
        });
    }

    /// <summary>Applies connect parameters on top of the stored settings and persists the result.</summary>
    private MicroscopeSettings ApplyConnectParameters(MicroscopeSettings settings, List<DeviceOperationParameter> parameters)
    {
        // Every connect parameter falls back to the stored value, so a connect without parameters
        // keeps the last settings.
        int? width = MicroscopeParameters.GetInt(parameters, "width") ?? settings.Width;
        int? height = MicroscopeParameters.GetInt(parameters, "height") ?? settings.Height;
        string? subtype = MicroscopeParameters.GetString(parameters, "subtype") ?? settings.Subtype;

        ImageOrientation orientation = new()
        {
            FlipHorizontal = MicroscopeParameters.GetBool(parameters, "flipx") ?? settings.Orientation.FlipHorizontal,
            FlipVertical = MicroscopeParameters.GetBool(parameters, "flipy") ?? settings.Orientation.FlipVertical,
            Rotation = ImageOrientation.NormalizeRotation(MicroscopeParameters.GetInt(parameters, "rotation") ?? settings.Orientation.Rotation)
        };

        string? activeScale = MicroscopeParameters.GetString(parameters, "scale") ?? settings.ActiveScaleName;
        // The requested or stored scale must exist; with neither given the active scale stays null
        // and no check is made.
        if (activeScale is not null && settings.FindScale(activeScale) is null)
        {
            string known = settings.Scales.Count > 0 ? string.Join(", ", settings.Scales.Select(scale => scale.Name)) : "none";
            throw new DeviceConnectException(nameof(MicroscopeErrorCodes.E79ScaleCalibrationNotFound),
                $"No scale calibration named \"{activeScale}\" exists for this camera. Known scales: {known}.", ExceptionCategory.Communication);
        }

        // Copied so the stored list is not changed before the new settings record is built.
        List<CameraControlSetting> controls = settings.Controls.ToList();
        // Any parameter named after a known control key sets that control at connect time.
        foreach (string key in CameraControlKeys.All)
        {
            double? value = MicroscopeParameters.GetDouble(parameters, key);
            if (value is null)
            {
                continue;
            }

            // Replaces an earlier entry for the same key, e.g. a stored exposureTime of 10 and a
            // parameter of 20 leave one entry with 20 at the end of the list.
            controls.RemoveAll(existing => string.Equals(existing.Key, key, StringComparison.OrdinalIgnoreCase));
            // Connect parameters carry values only, so a control that was automatic becomes a
            // fixed value here.
            controls.Add(new CameraControlSetting { Key = key, Value = value });
        }

        MicroscopeSettings updated = settings with
        {
            Width = width,
            Height = height,
            Subtype = subtype,
            Orientation = orientation,
            ActiveScaleName = activeScale,
            Controls = controls
        };

        // Persist already stores the record in _settings; the caller assigns the return value as
        // well.
        Persist(updated);
        return updated;
    }

    /// <summary>Re-applies the stored controls to the open stream. They are lost when a stream is restarted.</summary>
    private void RestoreControls()
    {
        // Controls are replayed in their stored order, which is also the order they were last set
        // or added.
        foreach (CameraControlSetting control in _settings.Controls)
        {
            try
            {
                // Each control is tried on its own so one that the camera rejects does not stop
                // the rest from being restored.
                Session.SetControl(control);
            }
            catch (Exception exception)
            {
                RLog.Warning(exception, "Could not restore control {Key} on microscope {Serial}.", control.Key, SerialNumber);
            }
        }
    }

    /// <summary>Keeps the settings in memory and on disk.</summary>
    private void Persist(MicroscopeSettings settings)
    {
        // Memory is updated first, so later reads see the new settings even when writing the file
        // fails.
        _settings = settings;
        // Skipped before the first Connect, when no store exists yet.
        _settingsStore?.Save(SerialNumber, settings);
    }

    #endregion

    #region Public - Monitoring

    /// <summary>Captures one still. There is no other measurement a camera can take.</summary>
    public override async Task<DataVault.MeasurementComponent?> ExecuteMeasurement(string measurementKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        // Materialised once; the exposure and includeImage lookups both read it.
        List<DeviceOperationParameter> parameterList = parameters?.ToList() ?? [];

        // Capture is the only measurement key; anything else is a validation error.
        if (!string.Equals(measurementKey, "capture", StringComparison.OrdinalIgnoreCase))
        {
            throw new DeviceMeasureException(nameof(MicroscopeErrorCodes.E80UnknownImageSource),
                $"A camera microscope only supports the measurement \"capture\", not \"{measurementKey}\".",
                ExceptionCategory.Validation);
        }

        // An exposure given here is set on the camera and persisted, so it stays in effect for
        // later captures and streams as well.
        double? exposureTime = MicroscopeParameters.GetDouble(parameterList, "exposureTime");
        if (exposureTime is not null)
        {
            ApplyExposure(exposureTime);
        }

        // Images are attached unless the caller passes includeImage=false.
        bool includeImage = MicroscopeParameters.GetBool(parameterList, "includeImage") ?? true;
        return await CaptureMeasurement(includeImage);
    }

    /// <summary>Grabs one frame and turns it into a DataVault measurement.</summary>
    private async Task<DataVault.MeasurementComponent> CaptureMeasurement(bool includeImage)
    {
        // One frame is taken from the open session; without a connection the Session property
        // throws first.
        CameraFrame frame = await Session.GrabFrame(TimeSpan.Zero);
        // Two timestamps are kept: when the measurement was made here and the frame's own camera
        // timestamp.
        DateTimeOffset timestamp = DateTimeOffset.UtcNow;

        DataVault.MeasurementComponent measurement = new()
        {
            Type = DataVault.MeasurementTypes.Informational,
            Name = "capture",
            Timestamp = timestamp,
            SourceTimestamp = frame.Timestamp,
            Source = new DataVault.MeasurementSource { DeviceIdentifier = SerialNumber },
            Components = []
        };

        // Without the image the measurement holds only timestamps and the source serial.
        if (!includeImage)
        {
            return measurement;
        }

        // The frame is oriented during encoding, so the stored image is already flipped and
        // rotated.
        MicroscopeImageEncoder.EncodedImage encoded = MicroscopeImageEncoder.Encode(frame, _settings.Orientation);
        measurement.Components.Add(
            new DataVault.MeasurementComponent
            {
                Type = DataVault.MeasurementTypes.File,
                Name = "image.microscope",
                Timestamp = timestamp,
                SourceTimestamp = frame.Timestamp,
                Data = new DataVault.FileBinaryData
                {
                    BinaryData = encoded.Data,
                    MimeType = encoded.MimeType,
                    FileIdentifier = "image",
                    Filename = $"microscope-{SerialNumber}-{timestamp:yyyyMMdd-HHmmss}.png",
                    Metadata = new DataVault.FileMetadata
                    {
                        Created = timestamp,
                        Image = BuildImageMetadata(frame, encoded)
                    }
                }
            });

        return measurement;
    }

    /// <summary>Describes the captured image so the scale is applied wherever the image is read.</summary>
    private DataVault.ImageMetadata BuildImageMetadata(CameraFrame frame, MicroscopeImageEncoder.EncodedImage encoded)
    {
        // The active scale is null when none is selected, and then the metadata carries no scale;
        // ScaleFor is given the frame width.
        double? scale = _settings.ActiveScale?.ScaleFor(frame.Width);

        return new DataVault.ImageMetadata
        {
            // The frame is already oriented, so the region spans the whole image.
            Region = new DataVault.ImageRegionMetadata
            {
                X = 0, Y = 0,
                Width = encoded.Width, Height = encoded.Height,
                SourceWidth = encoded.Width, SourceHeight = encoded.Height
            },
            Scale = scale is null ? null : new DataVault.ImageScaleMetadata { MillimetersPerPixel = scale.Value / 1000.0 },
            Exposure = ReadExposureMetadata()
        };
    }

    /// <summary>Records the exposure the camera is running with.</summary>
    private DataVault.ImageExposureMetadata? ReadExposureMetadata()
    {
        // Asks the camera again for its controls at each capture; cameras that report no
        // exposureTime control produce null metadata.
        CameraControlDescriptor? exposure = Session.GetControls().FirstOrDefault(control => control.Key == "exposureTime");
        return exposure is null
            ? null
            : new DataVault.ImageExposureMetadata { Microseconds = (int)Math.Round(exposure.Value * 1000.0) };
    }

    /// <summary>Exposes a still capture so it can run from the test console or a scheduler.</summary>
    public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers()
    {
        List<DeviceCommandDefinition> triggers =
        [
            new DeviceCommandDefinition
            {
                // Matches the only key ExecuteMeasurement accepts.
                Identifier = "capture",
                Title = "Capture image",
                Category = "Measurement",
                Parameters =
                [
                    new DeviceOperationParameterDefinition { Key = "includeImage", Type = DeviceOperationParameterTypes.Boolean, Description = "Attach the captured image to the measurement. Defaults to true." },
                    new DeviceOperationParameterDefinition { Key = "exposureTime", Type = DeviceOperationParameterTypes.Double, Description = "Exposure time in milliseconds, applied before the capture. Rounded to the steps the camera supports." }
                ]
            }
        ];

        // A fixed list with a single trigger.
        return Task.FromResult<IEnumerable<DeviceCommandDefinition>>(triggers);
    }

    /// <summary>Offers the calibrated still capture as a measurement profile.</summary>
    public override Task<IEnumerable<MeasurementProfile>> GetMeasurementProfiles()
    {
        List<MeasurementProfile> profiles =
        [
            new MeasurementProfile
            {
                // The profile points at the capture measurement and is available only with the
                // microscope licence module.
                Identifier = "microscope-capture",
                Title = "Microscope Capture",
                Description = "Captures a calibrated microscope image.",
                MeasurementKey = "capture",
                RequiredLicenceModuleId = MicroscopeModuleIds.Microscope
            }
        ];

        return Task.FromResult<IEnumerable<MeasurementProfile>>(profiles);
    }

    #endregion

    #region Public - Image

    /// <summary>Offers the live stream as the only image source.</summary>
    public override async Task<(byte[] Data, string MimeType)> GetImage(string sourceKey, double? exposureTimeMilliseconds, double? quality = 1.0)
    {
        // Blank keys and "camera" pass; any other key throws before the camera is touched.
        EnsureKnownSource(sourceKey);
        // A null or non-positive exposure is ignored; a positive one is set and persisted before
        // the frame is grabbed.
        ApplyExposure(exposureTimeMilliseconds);

        CameraFrame frame = await Session.GrabFrame(TimeSpan.Zero);
        // A single image defaults to full quality, unlike streams, which default to 0.85.
        MicroscopeImageEncoder.EncodedImage encoded = MicroscopeImageEncoder.Encode(frame, _settings.Orientation, quality: quality ?? 1.0);
        return (encoded.Data, encoded.MimeType);
    }

    public override void StartImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = 1.0, string? mimeType = null, double? quality = null)
    {
        // Validates the key before any exposure is changed.
        EnsureKnownSource(sourceKey);
        ApplyExposure(exposureTimeMilliseconds);

        lock (_streams)
        {
            // Starting again for the same source replaces its settings without complaint; defaults
            // are JPEG, full size and quality 0.85.
            _streams[sourceKey] = new StreamConfiguration
            {
                MimeType = MicroscopeImageEncoder.NormalizeMimeType(mimeType ?? "image/jpeg"),
                ScaleFactor = scaleFactor ?? 1.0,
                Quality = quality ?? 0.85
            };
        }
    }

    /// <summary>
    /// Removing a source that has no stream does nothing.
    /// </summary>
    public override void StopImageStream(string sourceKey)
    {
        lock (_streams)
        {
            _streams.Remove(sourceKey);
        }
    }

    /// <summary>
    /// Unlike StartImageStream, the stream must already exist, and only the values passed in
    /// change.
    /// </summary>
    public override void ConfigureImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = null, string? mimeType = null, double? quality = null)
    {
        EnsureKnownSource(sourceKey);
        ApplyExposure(exposureTimeMilliseconds);

        lock (_streams)
        {
            // Checked inside the lock so the stream cannot be removed between the lookup and the
            // update.
            if (!_streams.TryGetValue(sourceKey, out StreamConfiguration? configuration))
            {
                throw new DeviceImageException(DeviceSdkErrorCodes.NoActiveConnection, $"No image stream is active for source \"{sourceKey}\".",
                    ExceptionCategory.Communication);
            }

            if (scaleFactor.HasValue)
            {
                // The stored object is changed in place, so a running StreamImages loop that holds
                // this instance uses the new values on its next frame.
                configuration.ScaleFactor = scaleFactor.Value;
            }

            // A null or empty MIME type keeps the current one.
            if (!string.IsNullOrEmpty(mimeType))
            {
                configuration.MimeType = MicroscopeImageEncoder.NormalizeMimeType(mimeType);
            }

            if (quality.HasValue)
            {
                configuration.Quality = quality.Value;
            }
        }
    }

    /// <summary>A snapshot is the next frame that has not been delivered yet, re-encoded with the stream settings.</summary>
    public override async Task<(byte[] Data, string MimeType)> GetImageStreamSnapshot(string sourceKey)
    {
        EnsureKnownSource(sourceKey);
        // Returns the stream's settings, or defaults when no stream was started for this key.
        StreamConfiguration configuration = GetStreamConfiguration(sourceKey);

        // Snapshots wait up to the configured frame timeout, while single images and the stream
        // loop pass a zero timeout.
        CameraFrame frame = await Session.GrabFrame(MicroscopeConstants.FrameTimeout);
        MicroscopeImageEncoder.EncodedImage encoded = MicroscopeImageEncoder.Encode(frame, _settings.Orientation,
            configuration.MimeType, configuration.ScaleFactor, configuration.Quality);

        return (encoded.Data, encoded.MimeType);
    }

    public override async IAsyncEnumerable<(byte[] Data, string MimeType, DateTimeOffset Timestamp)> StreamImages(string sourceKey,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        EnsureKnownSource(sourceKey);
        // The settings object is captured once; changes from ConfigureImageStream reach the loop
        // only if a started stream supplied this instance.
        StreamConfiguration configuration = GetStreamConfiguration(sourceKey);

        // Frames are compared by timestamp to avoid resending the same one; the loop polls
        // until a newer frame arrives or the enumeration is cancelled.
        DateTimeOffset lastSourceTimestamp = DateTimeOffset.MinValue;
        // Runs until cancelled; a cancellation during the delay or the grab ends the enumeration
        // with an exception instead of this check.
        while (!cancellationToken.IsCancellationRequested)
        {
            CameraFrame frame = await Session.GrabFrame(TimeSpan.Zero, cancellationToken);
            // A frame whose timestamp is not newer has already been sent, so the loop waits 15 ms
            // and polls again instead of repeating it.
            if (frame.Timestamp <= lastSourceTimestamp)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(15), cancellationToken);
                continue;
            }

            lastSourceTimestamp = frame.Timestamp;
            MicroscopeImageEncoder.EncodedImage encoded = MicroscopeImageEncoder.Encode(frame, _settings.Orientation,
                configuration.MimeType, configuration.ScaleFactor, configuration.Quality);
            // The frame's own timestamp goes out with each image so the consumer can order and
            // match frames.
            yield return (encoded.Data, encoded.MimeType, frame.Timestamp);
        }
    }

    private StreamConfiguration GetStreamConfiguration(string sourceKey)
    {
        lock (_streams)
        {
            // A missing entry yields a fresh default object that is not stored, so later Configure
            // calls cannot reach it.
            return _streams.TryGetValue(sourceKey, out StreamConfiguration? configuration) ? configuration : new StreamConfiguration();
        }
    }

    #endregion

    #region Validation

    /// <summary>Sets the exposure and persists it so the camera keeps it after a format change or reconnect.</summary>
    private void ApplyExposure(double? exposureTimeMilliseconds)
    {
        // Null, zero and negative values are ignored so callers can always pass their optional
        // exposure through.
        if (exposureTimeMilliseconds is null or <= 0)
        {
            return;
        }

        CameraControlSetting setting = new()
        {
            Key = "exposureTime",
            Value = exposureTimeMilliseconds
        };

        // Set on the camera first; a value the camera rejects throws and is therefore not
        // persisted.
        Session.SetControl(setting);
        Persist(_settings.WithControl(setting));
    }

    /// <summary>A camera has one image, so any other source key is a mistake by the caller.</summary>
    private static void EnsureKnownSource(string sourceKey)
    {
        // A blank key counts as the camera, so callers may leave the source key empty.
        if (string.IsNullOrWhiteSpace(sourceKey) || string.Equals(sourceKey, "camera", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        throw new DeviceImageException(nameof(MicroscopeErrorCodes.E80UnknownImageSource),
            $"A camera microscope only offers the image source \"camera\", not \"{sourceKey}\".",
            ExceptionCategory.Communication);
    }

    #endregion

    /// <summary>How one image source is encoded and delivered.</summary>
    private sealed record StreamConfiguration
    {
        /// <summary>
        /// A mutable record class, so one stored instance is shared between a running stream and
        /// ConfigureImageStream.
        /// </summary>
        public string MimeType { get; set; } = "image/jpeg";
        public double ScaleFactor { get; set; } = 1.0;
        /// <summary>
        /// These defaults match the fallbacks StartImageStream uses when it is given null values.
        /// </summary>
        public double Quality { get; set; } = 0.85;
    }
}
