namespace Jalsavo.ElementsHub.Business.Errors;

/// <summary>
/// Error codes used in the Core services.
/// </summary>
public enum ErrorCodes
{
  /// <summary>
  /// Device scan is not completed, please wait for the scan to complete.
  /// Or start a new device scan if not started.
  /// </summary>
  E1DeviceScanNotFound,

  /// <summary>
  /// Device Scan doesn't have the correct property.
  /// </summary>
  E2DeviceScanPropertyNotFound,

  /// <summary>
  /// Device isn't available, may be already connected.
  /// </summary>
  E3AvailableDeviceNotFound,

  /// <summary>
  /// Device doesn't have the correct property.
  /// </summary>
  E4DevicePropertyNotFound,

  /// <summary>
  /// Device isn't connected.
  /// </summary>
  E5ConnectedDeviceNotFound,

  /// <summary>
  /// Device is probably disconnected.
  /// </summary>
  E8UnableToConnectToDevice,

  /// <summary>
  /// Measurement trigger doesn't exist.
  /// </summary>
  E15MeasurementTriggerNotFound,

  /// <summary>
  /// Container format entered for measurement isn't recognized.
  /// </summary>
  E16ContainerFormatNotRecognized,

  /// <summary>
  /// Calibration doesn't exists for the device.
  /// </summary>
  E28CalibrationNotFound,

  /// <summary>
  /// Empty error, unknown error.
  /// </summary>
  E30EmptyErrorCode,

  /// <summary>
  /// Demo error.
  /// </summary>
  E31DemoError,

  /// <summary>
  /// Image streaming camera isn't found, please connect it.
  /// </summary>
  E37ImageStreamNotFound,

  /// <summary>
  /// A requested measurement profile isn't offered by the device driver.
  /// </summary>
  E59MeasurementProfileNotFound,

  /// <summary>
  /// The hub licence doesn't allow the requested measurement profile.
  /// </summary>
  E60MeasurementProfileNotLicensed,

  /// <summary>
  /// A configured licence source folder doesn't exist.
  /// </summary>
  E61LicenceSourcePathInvalid,

  /// <summary>
  /// No valid licence source has been registered (yet).
  /// </summary>
  E62LicenceSourceNotRegistered,

  /// <summary>
  /// Exporting a measurement to its file failed (for example a full disk).
  /// </summary>
  E63MeasurementExportFailed,

  /// <summary>
  /// Devices haven't been scanned yet; start a scan first.
  /// </summary>
  E64DeviceScanNotStarted,

  /// <summary>
  /// The current licence doesn't allow a microscope to create images.
  /// </summary>
  E81DeviceImagesNotLicensed,

  /// <summary>
  /// The device doesn't offer the requested command.
  /// </summary>
  E82CommandNotFound,

  /// <summary>
  /// The command was executed but did not succeed.
  /// </summary>
  E83ExecutionNotSucceed,

  /// <summary>
  /// A requested measurement parameter isn't licensed.
  /// </summary>
  E85MeasurementParameterNotLicensed,

  /// <summary>
  /// A run is already active on this device (or one is still being stopped).
  /// </summary>
  E86DeviceBusyWithMeasurementRun,

  /// <summary>
  /// No run with this id (on this device).
  /// </summary>
  E87MeasurementRunNotFound,

  /// <summary>
  /// The licence doesn't allow this.
  /// </summary>
  E88MeasurementRunNotLicensed,

  /// <summary>
  /// The delivery doesn't exist (anymore).
  /// </summary>
  E89MeasurementRunDeliveryNotFound,

  /// <summary>
  /// The request can't be served as sent.
  /// </summary>
  E90MeasurementRunRequestInvalid,

  /// <summary>
  /// The file system is full; the run stopped.
  /// </summary>
  E91MeasurementRunDiskFull,

  /// <summary>
  /// No successful measurement came within the timeout; the run stopped.
  /// </summary>
  E92MeasurementRunReadingTimedOut,

  /// <summary>
  /// A measurement profile needs to be configured first.
  /// </summary>
  E118MeasurementNeedsConfiguration,

  /// <summary>
  /// The device doesn't expose a configuration of this scheme.
  /// </summary>
  E121DeviceConfigurationNotSupported,

  /// <summary>
  /// The device doesn't expose an image overlay.
  /// </summary>
  E122ImageOverlayNotSupported,

  /// <summary>
  /// The device doesn't offer live readouts.
  /// </summary>
  E137LiveReadoutNotSupported,
}
