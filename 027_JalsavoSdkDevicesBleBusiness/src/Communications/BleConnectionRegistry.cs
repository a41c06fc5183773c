using System.Collections.Concurrent;
using Jalsavo.Sdk.Devices.Ble.Business.Entities;

namespace Jalsavo.Sdk.Devices.Ble.Business.Communications;

/// <summary>
/// Holds the live advertisement and channel factory for each connected BLE device.
/// Avoids the need to re-scan when reconnecting an already-known device.
/// </summary>
public sealed class BleConnectionRegistry
{
    /// <summary>Singleton instance shared by the SDK.</summary>
    public static BleConnectionRegistry Instance { get; } = new();

    /// <summary>
    /// Keys are compared case-sensitively, unlike the scanner's seen map, so identifiers that
    /// differ only in case get separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, BleConnectionEntry> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// The private constructor makes Instance the only registry. Every scanner shares it, so
    /// entries outlive a single scan session.
    /// </summary>
    private BleConnectionRegistry()
    {
    }

    /// <summary>Register or replace the entry for the given device identifier.</summary>
    public void Register(string identifier, BleAdvertisement advertisement, IBleGattClientFactory factory)
    {
        // Last write wins: a newer advertisement or factory replaces the old entry for that
        // identifier.
        _entries[identifier] = new BleConnectionEntry(advertisement, factory);
    }

    /// <summary>Get the entry for the given device identifier, or <c>null</c>.</summary>
    public BleConnectionEntry? Get(string identifier)
    {
        return _entries.TryGetValue(identifier, out var e) ? e : null;
    }

    /// <summary>Remove the entry for the given device identifier (e.g. after a clean disconnect).</summary>
    public void Remove(string identifier)
    {
        _entries.TryRemove(identifier, out _);
    }

    /// <summary>Clear all entries.</summary>
    public void Clear()
    {
        _entries.Clear();
    }
}

/// <summary>Bundle of what is needed to lazily open a GATT client for a device.</summary>
public sealed record BleConnectionEntry(
    BleAdvertisement Advertisement,
    IBleGattClientFactory Factory);
