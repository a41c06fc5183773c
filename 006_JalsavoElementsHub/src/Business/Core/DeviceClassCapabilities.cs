using System.Collections.Concurrent;

namespace Jalsavo.ElementsHub.Business.Core;

/// <summary>
/// Capabilities that hub-level services share with the UI about a device class, illustrated by which
/// measurement initiators the hub has registered. Unregistered classes reported no capabilities.
/// </summary>
public static class DeviceClassCapabilities
{
    /// <summary>
    /// Device classes that start a measurement visit and after which a visit is saved, completed from
    /// the hub's device measurement event stream without hub-side orchestration.
    /// </summary>
    public const string Harvest = "harvest";

    /// <summary>
    /// Device classes with a device side measurement that initiates, completes and saves a visit by
    /// itself, for example the hardware trigger of a spectrophotometer.
    /// </summary>
    public const string InstrumentTrigger = "instrumentTrigger";

    /// <summary>
    /// Device classes that report the device tare status, streamed by the device on the device tare
    /// status endpoint.
    /// </summary>
    public const string TareStatus = "tareStatus";

    /// <summary>
    /// Device classes whose captured measurement data can be saved to a configuration file.
    /// </summary>
    public const string ConfigurationFile = "configurationFile";

    /// <summary>
    /// Device classes that capture live image data, essentially microscopes, possibly data from spectrophotometers.
    /// </summary>
    public const string LiveImage = "liveImage";

    /// <summary>
    /// Device classes that deliver live reading data, possibly sensor measurements, for example the haze detector.
    /// </summary>
    public const string LiveReadout = "liveReadout";

    /// <summary>
    /// Case-insensitive keys match the alias table, so "Glossmeter" and "glossmeter" find the same
    /// entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string[]> Capabilities =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Registers capabilities for a device class; safe to call for registration paths shared by
    /// several device classes and while the hub is running, for example after a plugin deployment.
    /// Capabilities already registered remain registered.
    /// </summary>
    public static void Register(string deviceClass, params string[] capabilities)
    {
        // The first registration removes duplicates; later ones add a union with what exists, so
        // capabilities are never removed, only added.
        Capabilities.AddOrUpdate(deviceClass, capabilities.Distinct().ToArray(),
            (_, existing) => existing.Union(capabilities).ToArray());
    }

    /// <summary>
    /// The capabilities a device class was registered with, empty for an unregistered one.
    /// </summary>
    public static IReadOnlyList<string> Of(string deviceClass)
    {
        // An unregistered class gets an empty collection, never null.
        return Capabilities.TryGetValue(deviceClass, out var capabilities) ? capabilities : [];
    }
}
