using System.Collections.Generic;

namespace Jalsavo.SolneLia.Imaging.Models;

/// <summary>
/// Result data transfer object for compatibility-shaped particle analysis.
/// </summary>
public sealed record ParticleAnalysisResult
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
    /// Color-class results.
    /// </summary>
    public required IReadOnlyList<ColorClassResult> Classes { get; init; }
}

/// <summary>
/// Result data transfer object for one designated color class.
/// </summary>
public sealed record ColorClassResult
{
    /// <summary>
    /// Color-class label.
    /// </summary>
    public required string ClassName { get; init; }

    /// <summary>
    /// Number of detected particles after size filtering.
    /// </summary>
    public required int Count { get; init; }

    /// <summary>
    /// Total detected particle area in pixels.
    /// </summary>
    public required double TotalAreaPixels { get; init; }

    /// <summary>
    /// Mean detected particle area in pixels.
    /// </summary>
    public required double MeanAreaPixels { get; init; }

    /// <summary>
    /// Number of detected particles rejected by area filters.
    /// </summary>
    public required int RejectedByAreaCount { get; init; }

    /// <summary>
    /// Detected particles.
    /// </summary>
    public required IReadOnlyList<DetectedParticle> Particles { get; init; }
}

/// <summary>
/// Result data transfer object for one detected particle.
/// </summary>
public sealed record DetectedParticle
{
    /// <summary>
    /// Particle area in pixels.
    /// </summary>
    public required double AreaPixels { get; init; }

    /// <summary>
    /// Image-space centroid in pixels.
    /// </summary>
    public required Jalsavo.SolneLia.Entities.PointFloat Centroid { get; init; }

    /// <summary>
    /// Bounding-box origin in full-image coordinates.
    /// </summary>
    public required Jalsavo.SolneLia.Entities.PointInt BoundingBoxOrigin { get; init; }

    /// <summary>
    /// Bounding-box size in pixels.
    /// </summary>
    public required Jalsavo.SolneLia.Entities.SizeInt BoundingBoxSize { get; init; }

    /// <summary>
    /// Dominant contour in full-image coordinates.
    /// </summary>
    public required IReadOnlyList<Jalsavo.SolneLia.Entities.PointInt> Contour { get; init; }
}
