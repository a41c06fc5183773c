namespace Jalsavo.Sdk.Devices.Ble.Business.Entities;

/// <summary>
/// BLE-only filter forwarded to <see cref="Communications.IBleScanner"/>. It is built from a
/// <c>ScanFilter</c> by the platform-specific scanner so the transport-agnostic filter does not
/// have to depend on BLE GUID semantics.
/// </summary>
public sealed record BleScanFilter
{
    /// <summary>
    /// Empty lists by default, so consumers can read Count without a null check. An empty list
    /// together with an empty NamePrefix makes the platform scan accept all advertisements.
    /// </summary>
    public IReadOnlyList<Guid> RequiredAdvertisingServices { get; init; } = Array.Empty<Guid>();

    public IReadOnlyList<Guid> OptionalServices { get; init; } = Array.Empty<Guid>();

    public string? NamePrefix { get; init; }

    public int? MinRssi { get; init; }
}
