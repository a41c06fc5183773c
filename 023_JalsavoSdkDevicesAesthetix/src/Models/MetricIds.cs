/*
 * Lists metric group ids with Unknown first, so a default or unset value reads as Unknown. Values
 * follow declaration order, so reordering members changes them.
 */
namespace Jalsavo.Sdk.Devices.Aesthetix.Models;

/// <summary>
/// Allowed metric group ids
/// </summary>
public enum MetricIds
{
    Unknown,
    Bloom,
    Cell,
    ContrastHaze,
    CrossCut,
    FastGloss,
    Gloss,
    Grit,
    Haze,
    Roughness,
    ScratchLinear,
    ScratchRadial,
    ShadeImages,
    Sharpness,
    Sparkle,
    Spot,
    Surface,
    VisualContrast,
    VisualGloss,
    VisualHaze,
    Waviness,
    PciWaviness,
    Tension,
    MicroPeaks,
    Drill,
    LuminanceHaze
}
