namespace Jalsavo.Sdk.Devices.Business.Entities;

/// <summary>
/// The last run of one calibration of a device.
/// </summary>
public class CalibrationInfo
{
    public string CalibrationKey { get; set; } = string.Empty;
    public DateTimeOffset? LastCalibrationTime { get; set; }
    public TimeSpan? RecommendedInterval { get; set; }
    public TimeSpan? OverdueInterval { get; set; }
    public CalibrationStatus Status { get; set; }

    /// <summary>
    /// Overdue wins over recommended; without intervals a calibration stays valid.
    /// </summary>
    public void UpdateStatus(DateTimeOffset now)
    {
        if (LastCalibrationTime == null)
        {
            Status = CalibrationStatus.NotCalibrated;
            return;
        }

        var age = now - LastCalibrationTime.Value;
        if (OverdueInterval != null && age >= OverdueInterval.Value)
            Status = CalibrationStatus.CalibrationOverdue;
        else if (RecommendedInterval != null && age >= RecommendedInterval.Value)
            Status = CalibrationStatus.CalibrationRecommended;
        else
            Status = CalibrationStatus.CalibrationValid;
    }
}
