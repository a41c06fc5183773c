namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;

/// <summary>
/// Describes the calibration state of the device.
/// </summary>
public enum CalibrationStatusV1Dto
{
  /// <summary>
  /// The device has never been calibrated.
  /// </summary>
  NotCalibrated,

  /// <summary>
  /// Calibration is valid.
  /// </summary>
  CalibrationValid,

  /// <summary>
  /// Calibration is valid, but calibrating is recommended.
  /// </summary>
  CalibrationRecommended,

  /// <summary>
  /// Calibration is overdue.
  /// </summary>
  CalibrationOverdue,

  /// <summary>
  /// No calibration of this kind is on record for the device.
  /// </summary>
  Unknown
}
