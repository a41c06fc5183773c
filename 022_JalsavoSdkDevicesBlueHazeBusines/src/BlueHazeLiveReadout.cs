namespace Jalsavo.Sdk.Devices.BlueHaze.Business;

/// <summary>
/// Represents one live display update without retaining an acquired image frame.
/// </summary>
public sealed record BlueHazeLiveReadout(
    DateTimeOffset Time,
    double ExposureMs,
    double Gain,
    double PatchMedianDn,
    int MaxDn,
    int FullScaleDn,
    double SaturatedFraction,
    double Sharpness,
    int[] Roi,
    bool PatchFound);
