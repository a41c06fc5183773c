namespace Jalsavo.Sdk.Devices.Ble.Business.Entities;
/// <summary>
/// The advertisement data captured when a BLE peripheral was discovered.
/// </summary>
/// <remarks>
/// Carries everything the GATT client needs to connect to the peripheral —
/// most importantly <see cref="DeviceId"/> (the platform Bluetooth address).
/// </remarks>
public sealed record BleAdvertisement
{
    /// <summary>The platform identifier of the peripheral.</summary>
    public required string DeviceId { get; init; }
    /// <summary>The best human-readable name available for the peripheral.</summary>
    public string Name { get; init; } = null!;
    /// <summary>The name carried in the advertisement, if any.</summary>
    public string? LocalName { get; init; }
    /// <summary>The service UUIDs advertised by the peripheral.</summary>
    public IReadOnlyList<Guid> ServiceUuids { get; init; } = Array.Empty<Guid>();
    /// <summary>Manufacturer-specific advertisement data, keyed by company ID.</summary>
    public IReadOnlyDictionary<ushort, byte[]> ManufacturerData { get; init; }
        = new Dictionary<ushort, byte[]>();
    /// <summary>Received signal strength in dBm at discovery time.</summary>
    public int Rssi { get; init; }
    /// <summary>When the peripheral was discovered.</summary>
    public DateTimeOffset DiscoveredAt { get; init; } = DateTimeOffset.UtcNow;
}
