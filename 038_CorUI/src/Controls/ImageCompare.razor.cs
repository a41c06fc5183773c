namespace CorUI.Controls;

/// <summary>Result of comparing two images, reported by <see cref="ImageCompare"/>.StatsChanged.</summary>
/// <param name="DifferentPixelsPercent">The share of the area where the images differ, in percent.</param>
/// <param name="MeanDifference">The mean difference, 0–255.</param>
/// <param name="MaxDifference">The maximum difference, 0–255.</param>
public record ImageCompareStats( double DifferentPixelsPercent,
    double MeanDifference, double MaxDifference );
