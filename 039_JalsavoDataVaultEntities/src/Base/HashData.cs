namespace Jalsavo.DataVault.Entities.Base;

/// <summary>
/// The hash of raw input data.
/// </summary>
public record HashData
{
    /// <summary>
    /// The hash algorithm used.
    /// </summary>
    public required HashAlgorithms Algorithm { get; init; }


    /// <summary>
    /// The hash in hex notation.
    /// </summary>
    public required string Hash { get; init; }
}
