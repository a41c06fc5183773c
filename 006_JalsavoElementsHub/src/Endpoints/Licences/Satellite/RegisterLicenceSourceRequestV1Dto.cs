namespace Jalsavo.ElementsHub.Endpoints.Licences.Satellite;

/// <summary>
/// Request body for registering — or unregistering — a licence source.
/// </summary>
public record RegisterLicenceSourceRequestV1Dto
{
    /// <summary>
    /// The absolute path of the file or directory.
    /// </summary>
    public required string Path { get; init; }
}
