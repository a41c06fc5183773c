/*
 * Numeric codes for spectrophotometer failures, covering connection, SDK, calibration,
 * measurement, lookup and condition errors.
 */
namespace Jalsavo.Sdk.Devices.Spectrophotometers.Business.Errors;

/// <summary>
/// Error codes for spectrophotometer operations.
/// </summary>
public enum SpectrophotometerErrorCodes
{
    /// <summary>
    /// Starts at zero; each later member is one higher.
    /// </summary>
    E60UnableToConnect = 0,

    E61UnsupportedInstrument,

    E62SdkError,

    E63CalibrationRequired,

    E64MeasurementTimeout,

    E65CalibrationNotFound,

    E66ImagingNotSupported,

    E67CommandNotFound,

    E68DeviceNotFound,

    E69MeasurementTriggerNotFound,

    E70InvalidCondition,
}
