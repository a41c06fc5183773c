using Jalsavo.AppearanceElements.Porters.Devices.Res;

namespace Jalsavo.AppearanceElements.Porters.Devices.Tams;

/// <summary>
/// How numbers from a TAMS result file are written as the words TAMS uses for them.
/// </summary>
public static class TamsLabels
{
    /// <summary>How TAMS names a surface type.</summary>
    public static string Surface(ResSurfaceType type) => type switch
    {
        ResSurfaceType.ClearCoat => "Clear coat",
        ResSurfaceType.ECoat => "E-coat",
        ResSurfaceType.RawMaterial => "Raw material",
        ResSurfaceType.Interior => "Interior",
        ResSurfaceType.MidGloss => "Mid gloss",
        _ => "",
    };

    /// <summary>How TAMS names an algorithm - "REFLECTIVE_TAMS_STD", capital letters and underscores.</summary>
    public static string Algorithm(int algorithm) => ((ResAlgorithm)algorithm) switch
    {
        ResAlgorithm.ClearCoatTamsStandard => "REFLECTIVE_TAMS_STD",
        ResAlgorithm.ClearCoatRenault => "REFLECTIVE_RENAULT",
        ResAlgorithm.ClearCoatWsBands => "REFLECTIVE_ALTITUDE",
        ResAlgorithm.ClearCoatOpticalRoughness => "REFLECTIVE_O_ROUGH",
        ResAlgorithm.ClearCoatCurvature => "REFLECTIVE_CURVATURE",
        ResAlgorithm.ClearCoatTexture => "REFLECTIVE_TEXTURE",
        ResAlgorithm.DullTamsStandard => "DULL_TAMS_STD",
        ResAlgorithm.DullVwStandard => "DULL_VW_STD",
        ResAlgorithm.DullGmStandard => "DULL_GM_STD",
        ResAlgorithm.DullOpticalRoughness => "DULL_O_ROUGH",
        ResAlgorithm.DullWsBands => "DULL_ALTITUDE",
        ResAlgorithm.DullCurvature => "DULL_CURVATURE",
        ResAlgorithm.DullTexture => "DULL_TEXTURE",
        ResAlgorithm.DullOriStandard => "DULL_ORI_STD",
        ResAlgorithm.DullDaimler => "DULL_DAIMLER",
        ResAlgorithm.InteriorTamsStandard => "INTERIOR_TAMS_STD",
        ResAlgorithm.InteriorVwStandard => "INTERIOR_VW_STD",
        // An unknown code is written as its number.
        _ => algorithm.ToString(),
    };

    /// <summary>
    /// An importance filter's type - 0, 1 or 2 - as the filter's name; any other number as itself.
    /// </summary>
    public static string FilterType(int type) => type switch
    {
        0 => "HPF",
        1 => "LPF",
        2 => "BPF",
        _ => type.ToString(),
    };
}
