namespace Jalsavo.AppearanceElements.Porters.Devices.Envi;

/// <summary>Fields that devices carry alongside the image.</summary>
public sealed record SpectralImageInfo(
    string? Name,
    DateTimeOffset? Timestamp,
    string? Serial,
    string? Sensor,
    string? Firmware,
    string? RecordingMode,
    double? IntegrationTime,
    bool TurnClockwise,
    string? ReflectanceSource,
    string? Comment = null);
