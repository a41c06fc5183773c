namespace BlueHaze.Core;

/// <summary>How the histogram's ROI is chosen when the caller doesn't pass one.</summary>
public sealed record HazeOptions
{
    /// <summary>
    /// Side in pixels of the fixed centred square; Centred clips it to the frame.
    /// </summary>
    public int RoiSize { get; init; } = 20;
    /// <summary>
    /// When true, find the flare's own bright patch from the light frame itself
    /// (see <see cref="Roi.FindPatch"/>), instead of a fixed centred square.
    /// </summary>
    public bool AutoRoi { get; init; } = true;
    public Frame? Dark { get; init; }
    /// <summary>
    /// Expressed in DN, the same raw units as the frame pixels.
    /// </summary>
    public double HistogramSigmaDn { get; init; } = 2.0;
}
