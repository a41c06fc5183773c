namespace Zalralix.Services;

/// <summary>
/// One point to plot in colour space.
/// </summary>
public sealed record ColourMarker(double L, double A, double B, int Fill, int Outline, bool Reference);
