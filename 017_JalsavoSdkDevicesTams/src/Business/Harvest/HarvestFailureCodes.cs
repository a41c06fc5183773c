namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// The five failure codes a result can carry in place of a DTO.
/// </summary>
public static class HarvestFailureCodes
{
    /// <summary>Row or file absent from the manifest/instrument.</summary>
    public const string NotInManifest = "notInManifest";

    /// <summary>Instrument has not yet reported a hash.</summary>
    public const string HashPending = "hashPending";

    /// <summary>Hash mismatch or otherwise unverifiable payload.</summary>
    public const string VerificationFailed = "verificationFailed";

    /// <summary>Payload present but the conversion failed.</summary>
    public const string ConversionFailed = "conversionFailed";

    /// <summary>The row holds no usable data.</summary>
    public const string Unusable = "unusable";
}
