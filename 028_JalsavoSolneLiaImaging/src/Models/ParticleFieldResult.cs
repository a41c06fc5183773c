using System.Collections.Generic;
using Jalsavo.SolneLia.Entities;

namespace Jalsavo.SolneLia.Imaging.Models;

/// <summary>
/// Result data transfer object for captured-image particle extraction.
/// </summary>
public sealed record ParticleFieldResult
{
    /// <summary>
    /// Full-image width in pixels.
    /// </summary>
    public required int ImageWidth { get; init; }

    /// <summary>
    /// Full-image height in pixels.
    /// </summary>
    public required int ImageHeight { get; init; }

    /// <summary>
    /// Extracted particles.
    /// </summary>
    public required IReadOnlyList<ParticleFeature> Particles { get; init; }

    /// <summary>
    /// Number of rejected regions/particles.
    /// </summary>
    public required int RejectedByFilterCount { get; init; }

    /// <summary>
    /// Mean brightness of the non-particle background estimate.
    /// </summary>
    public required double BackgroundMeanBrightness { get; init; }

    /// <summary>
    /// Threshold value used for binary segmentation.
    /// </summary>
    public required double UsedThreshold { get; init; }

    /// <summary>
    /// Indicates whether an existing binary mask was used.
    /// </summary>
    public required bool UsedExistingMask { get; init; }
}

/// <summary>
/// Result data transfer object for one extracted particle.
/// </summary>
public sealed record ParticleFeature
{
    /// <summary>
    /// Area in pixels.
    /// </summary>
    public required double AreaPixels { get; init; }

    /// <summary>
    /// Equivalent diameter in pixels.
    /// </summary>
    public required double EquivalentDiameterPixels { get; init; }

    /// <summary>
    /// Maximum Feret diameter in pixels.
    /// </summary>
    public required double FeretMaxPixels { get; init; }

    /// <summary>
    /// Minimum Feret diameter in pixels.
    /// </summary>
    public required double FeretMinPixels { get; init; }

    /// <summary>
    /// Circularity.
    /// </summary>
    public required double Circularity { get; init; }

    /// <summary>
    /// Aspect ratio.
    /// </summary>
    public required double AspectRatio { get; init; }

    /// <summary>
    /// Solidity.
    /// </summary>
    public required double Solidity { get; init; }

    /// <summary>
    /// Mean grayscale brightness.
    /// </summary>
    public required double MeanBrightness { get; init; }

    /// <summary>
    /// Image-space centroid in pixels.
    /// </summary>
    public required PointFloat Centroid { get; init; }

    /// <summary>
    /// Outline points.
    /// </summary>
    public required IReadOnlyList<PointInt> Contour { get; init; }
}
