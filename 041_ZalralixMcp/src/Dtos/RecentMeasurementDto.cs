/*
 * Immutable record of one received measurement, with its device, source and timing details.
 */
namespace Zalralix.Mcp.Dtos;

/// <summary>
/// ReceivedAt is always set, but the measurement's own timestamp and index may be null.
/// </summary>
public sealed record RecentMeasurementDto(string? DeviceIdentifier, string? DeviceSerialNumber, DateTimeOffset ReceivedAt,
    string? SourceIdentifier, string? MeasurementType, DateTimeOffset? MeasurementTimestamp, string Name, int? Index);
