namespace Jalsavo.Sdk.Devices.Business.Entities;

/// <summary>
/// What a calibration reports back besides success.
/// </summary>
public record CalibrationResult
{
    public static CalibrationResult Empty { get; } = new();

    public IReadOnlyDictionary<string, object?> Details { get; init; } = new Dictionary<string, object?>();
}
