namespace Jalsavo.ElementsHub.Endpoints.Licences.Satellite;

/// <summary>
/// A file or directory the Hub scans for licence tokens.
/// </summary>
public record LicenceSourceV1Dto
{
    /// <summary>
    /// The normalized, absolute path of the file or directory.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Whether the file or directory currently exists.
    /// </summary>
    public required bool Exists { get; init; }

    /// <summary>
    /// The number of tokens the registered source currently exposes.
    /// </summary>
    public required int TokenCount { get; init; }
}
