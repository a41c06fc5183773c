namespace Zalralix.Services;

/// <summary>
/// Keeps each instrument's chosen measurement profile in a string map keyed by Key.
/// </summary>
public static class ElementsHubPreferredProfiles
{
    /// <summary>
    /// The instrument the setting refers to, or the first candidate when none matches it, so a test that
    /// has to be repeated finds its instrument again.
    /// </summary>
    public static ElementsHubDevice? Pick(IReadOnlyList<ElementsHubDevice> candidates, string key)
        => candidates.FirstOrDefault(device => Key(device) == key) ?? candidates.FirstOrDefault();

    /// <summary>
    /// The one under which the selection is kept: a serial number tells the instruments themselves apart.
    /// Where there is no serial number the identifier has to do.
    /// </summary>
    public static string Key(ElementsHubDevice device)
        => string.IsNullOrWhiteSpace(device.SerialNumber) ? device.Identifier : $"{device.DeviceClass}/{device.SerialNumber}";

    /// <summary>The profile stored for this instrument, whichever way it was keyed.</summary>
    public static string? Get(IReadOnlyDictionary<string, string> profiles, ElementsHubDevice device)
        => profiles.GetValueOrDefault(Key(device)) ?? profiles.GetValueOrDefault(device.Identifier);

    /// <summary>Changes it when the choice changed, dropping the entry kept under the old key.</summary>
    public static bool Set(IDictionary<string, string> profiles, ElementsHubDevice device, string? profileIdentifier)
    {
        // When the device has a serial number, an entry still kept under its bare identifier is
        // removed so only the serial-number key remains.
        var key = Key(device);
        // The removal counts as a change even when the profile itself stays the same, so the
        // caller still saves.
        var migrated = key != device.Identifier && profiles.Remove(device.Identifier);
        // An empty or blank profile clears the choice; the result is true only if something was
        // removed.
        if (string.IsNullOrWhiteSpace(profileIdentifier))
            return profiles.Remove(key) || migrated;
        // Same profile under the current key: report a change only if the old entry was just
        // dropped.
        if (profiles.TryGetValue(key, out var existing) && existing == profileIdentifier)
            return migrated;

        profiles[key] = profileIdentifier;
        return true;
    }
}
