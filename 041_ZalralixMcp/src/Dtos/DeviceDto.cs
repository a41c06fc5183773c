/*
 * Immutable record for a device whose class and serial number may be null.
 */
namespace Zalralix.Mcp.Dtos;

public sealed record DeviceDto(string Id, string? DeviceClass, string? SerialNumber);
