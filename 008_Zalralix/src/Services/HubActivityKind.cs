namespace Zalralix.Services;

/// <summary>
/// What the Elements Hub is doing with an instrument.
/// </summary>
public enum HubActivityKind
{
    /// <summary>
    /// Taking measurements.
    /// </summary>
    Measuring,
    Calibrating,
    Correcting
}
