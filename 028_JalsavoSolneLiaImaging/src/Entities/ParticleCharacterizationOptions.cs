/*
 * Settings for threshold-based particle characterization: foreground polarity, Otsu or a fixed
 * threshold, blur size, watershed splitting and its strength, an accepted pixel-area range, and
 * whether binary masks are accepted.
 */
namespace Jalsavo.SolneLia.Imaging.Entities;

public sealed record ParticleCharacterizationOptions
{
    public bool ForegroundIsBright { get; init; } = true;
    public bool UseOtsu { get; init; } = true;
    public int ManualThreshold { get; init; } = 128;
    public int BlurKernelSize { get; init; } = 3;
    public bool UseWatershed { get; init; } = true;
    public double WatershedStrength { get; init; } = 0.4;
    public double MinAreaPixels { get; init; } = 20;
    public double? MaxAreaPixels { get; init; }
    public bool AcceptBinaryMask { get; init; } = true;

    public static ParticleCharacterizationOptions Default { get; } = new();
}
