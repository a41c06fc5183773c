/*
 * Lists fourteen kinds of image tab; LedImage is the default zero value.
 */
namespace Zalralix.Services;

public enum ImageTabType
{
    LedImage,
    GrainImage,
    Surface,
    CrossCut,
    ScratchImage,
    Documentation,
    Watershed,
    Waviness,
    Sample,
    Spot,
    Images,
    MltLedLayers,
    MltLedContributions,
    MltLedContributionOverlay
}
