using Zalralix.Services;

namespace Zalralix.Components.ElementsHub;

/// <summary>Result of a calibration run on a hub device.</summary>
public sealed record HubCalibrationOutcome(
    ElementsHubDevice Device,
    ElementsHubCalibration Calibration,
    bool Succeeded,
    string? ErrorCode,
    string? Error,
    IReadOnlyDictionary<string, string> Parameters,
    DateTime At,
    IReadOnlyDictionary<string, string> Results);
