/*
 * Calibration states of a device, with explicit values from 0 to 4.
 */
namespace Jalsavo.Sdk.Devices.Business.Entities
{
    public enum CalibrationStatus
    {
        NotCalibrated = 0,
        CalibrationValid = 1,
        CalibrationRecommended = 2,
        CalibrationOverdue = 3,
        Unknown = 4
    }
}
