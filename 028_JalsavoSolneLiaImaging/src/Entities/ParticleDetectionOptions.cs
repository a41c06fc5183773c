/*
 * Preprocessing settings for ParticleAnalysis. A blur kernel below 3 or a morphology kernel below
 * 2 skips that step.
 */
namespace Jalsavo.SolneLia.Imaging.Entities;

public sealed record ParticleDetectionOptions
{
    public int MedianBlurKernelSize { get; init; } = 0;
    public int MorphologyOpenKernelSize { get; init; } = 3;
    public int MorphologyCloseKernelSize { get; init; } = 0;

    public static ParticleDetectionOptions Default { get; } = new();
}
