/*
 * Immutable record for a device class: identifier, title and an IsMock flag.
 */
namespace Zalralix.Mcp.Dtos;

public sealed record DeviceClassDto(string Id, string Title, bool IsMock);
