/*
 * Declares the error codes that ColorFlex device operations report, from connection through
 * verification failures.
 */
namespace Jalsavo.Sdk.Devices.HunterLab.Business.Errors;

/// <summary>
/// Error codes used by ColorFlex device operations.
/// </summary>
public enum ColorFlexErrorCodes
{
    /// <summary>
    /// No values are assigned, so each member's number is its position: E100UnableToConnect is 0
    /// and E116 is 16.
    /// </summary>
    E100UnableToConnect,
    E101UnsupportedInstrument,
    E102CommunicationFailed,
    E103ResponseTimeout,
    E104MalformedResponse,
    E105InstrumentRejectedCommand,
    E106StandardizationRequired,
    E107StandardizationFailed,
    E108MeasurementFailed,
    E109CalibrationNotFound,
    E110MeasurementTriggerNotFound,
    E111CommandNotFound,
    E112ImagingNotSupported,
    E113DeviceNotFound,
    E114InvalidCondition,
    E115InvalidVerificationReference,
    E116VerificationOutOfTolerance,
}
