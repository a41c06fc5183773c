/*
 * Describes one device class as returned by the listing endpoint. Capabilities is an empty list
 * unless set.
 */
namespace Jalsavo.ElementsHub.Endpoints.DeviceClasses.Satellite;

public record DeviceClassV1Dto
{
    public required string Identifier { get; init; }
    public required string Title { get; init; }
    public required bool IsMock { get; init; }
    public string? ImageUrl { get; init; }
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();
}
