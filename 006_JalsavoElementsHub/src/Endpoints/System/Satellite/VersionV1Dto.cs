/*
 * Immutable response record with version, environment name and per-component versions, all three
 * required.
 */
namespace Jalsavo.ElementsHub.Endpoints.System.Satellite;

public record class VersionV1Dto
{
    public required string Version { get; init; }

    public required string Environment { get; init; }

    public required Dictionary<string, string> ComponentVersions { get; init; }
}
