namespace Zalralix.Services;

/// <summary>
/// A colour axis: its range and its step.
/// </summary>
public readonly record struct ColourAxis(double Min, double Max, double Step);
