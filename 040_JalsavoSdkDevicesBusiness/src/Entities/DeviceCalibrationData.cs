/*
 * Keeps the latest CalibrationInfo of one device for each calibration key. Recording a calibration
 * replaces the earlier entry for that key, and UpdateAllStatuses recomputes every status against
 * the current UTC time.
 */
namespace Jalsavo.Sdk.Devices.Business.Entities;

/// <summary>
/// The calibration history of one device, stored as one JSON file per serial number.
/// </summary>
public class DeviceCalibrationData
{
    public string DeviceSerialNumber { get; set; } = string.Empty;
    public string DeviceClass { get; set; } = string.Empty;
    public Dictionary<string, CalibrationInfo> Calibrations { get; set; } = new();

    public void RecordCalibration(string calibrationKey, DateTimeOffset time, TimeSpan? recommendedInterval, TimeSpan? overdueInterval)
    {
        var info = new CalibrationInfo
        {
            CalibrationKey = calibrationKey,
            LastCalibrationTime = time,
            RecommendedInterval = recommendedInterval,
            OverdueInterval = overdueInterval
        };
        // A fresh entry is judged at its own time, so its age is zero. It starts valid unless an
        // interval is zero or less.
        info.UpdateStatus(time);
        Calibrations[calibrationKey] = info;
    }

    public void UpdateAllStatuses()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var info in Calibrations.Values)
        {
            info.UpdateStatus(now);
        }
    }
}
