namespace Jalsavo.AppearanceElements.Porters.Devices.Res;

/// <summary>
/// Numeric element type codes of a RES file.
/// </summary>
public enum ResNumericType
{
    /// <summary>
    /// Positive codes are byte types; signed multi-byte types use negative codes, so UInt8 and Int8
    /// are not simply negated counterparts of the others.
    /// </summary>
    UInt8 = 1,
    Int8 = 2,
    Int16 = -2,
    UInt16 = -3,
    Int32 = -4,
    UInt32 = -5,
    Single = -6,
    Double = -7
}

/// <summary>
/// Surface type codes of a RES file.
/// </summary>
public enum ResSurfaceType
{
    /// <summary>
    /// Zero means no surface type is set.
    /// </summary>
    None = 0,
    ClearCoat = 1,
    ECoat = 2,
    RawMaterial = 3,
    Interior = 4,
    MidGloss = 5
}

/// <summary>
/// Algorithm codes of a RES file, ordered clear coat, dull, then interior.
/// </summary>
public enum ResAlgorithm
{
    /// <summary>
    /// Values are file codes: 1 to 6 are clear coat, 7 to 15 dull, 16 and 17 interior; reordering
    /// or renumbering breaks reading existing files.
    /// </summary>
    None = 0,
    ClearCoatTamsStandard = 1,
    ClearCoatRenault = 2,
    ClearCoatWsBands = 3,
    ClearCoatOpticalRoughness = 4,
    ClearCoatCurvature = 5,
    ClearCoatTexture = 6,
    DullTamsStandard = 7,
    DullVwStandard = 8,
    DullGmStandard = 9,
    DullOpticalRoughness = 10,
    DullWsBands = 11,
    DullCurvature = 12,
    DullTexture = 13,
    DullOriStandard = 14,
    DullDaimler = 15,
    InteriorTamsStandard = 16,
    InteriorVwStandard = 17
}
