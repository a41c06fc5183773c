namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// <see cref="FileReferenceData"/> with the binary transfer option.
/// Used by the measurement modules to transfer binary data to the DataVault.
/// </summary>
public record FileBinaryData : FileReferenceData
{
    /// <summary>
    /// Carries the file content itself, alongside the reference fields it inherits.
    /// </summary>
    public required byte[] BinaryData { get; init; }
}
