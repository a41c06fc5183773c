/*
 * Maps named image sources to their identifier strings. The values do not follow the order of the
 * names, so always look them up by constant, never by sequence.
 */
namespace Zalralix.Services;

/// <summary>
/// Because each value is const, it is copied into callers at compile time, so changing one requires
/// rebuilding every caller.
/// </summary>
public static class ImageSourceIds
{
    public const string SampleImage = "Img0001";
    public const string SurfaceImage = "Img0008";
    public const string SparkleAlbedoImage = "Img0009";
    public const string SpotImage = "Img0014";
    public const string LedSparkleImages = "ImgL0001";
    public const string LedSparkleOverlays = "ImgL0002";
    public const string CrossCutImage = "Img0005";
    public const string CrossCutFullOverlay = "Img0006";
    public const string CrossCutFoundOverlay = "Img0007";
    public const string ScratchImage = "Img0003";
    public const string ScratchOverlay = "Img0002";
    public const string ScratchHorizontalOverlay = "Img0010";
    public const string ScratchVerticalOverlay = "Img0004";
    public const string CellOverlay = "Img0012";
    public const string WavinessImage = "Img0013";
}
