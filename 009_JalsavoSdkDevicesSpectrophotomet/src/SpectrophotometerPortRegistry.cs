using System.Collections.Concurrent;

namespace Jalsavo.Sdk.Devices.Spectrophotometers.Business;

/// <summary>
/// Process-wide cache that translates between the serial number a spectrophotometer reports
/// and the COM port it was last seen on, and tracks which ports are reserved by running activities.
/// </summary>
internal static class SpectrophotometerPortRegistry
{
    /// <summary>
    /// Serial lookups ignore case, so serials that differ only in case share one entry. Later
    /// sightings overwrite the port, so only the last port seen is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> SerialToComPort =
        new(StringComparer.OrdinalIgnoreCase);

    // Claims are keyed by COM port and hold the serial number of the instrument the port is reserved for.
    private static readonly ConcurrentDictionary<int, string> PortsInUse = new();

    public static void Remember(string serialNumber, int comPort) => SerialToComPort[serialNumber] = comPort;

    public static bool TryGetPort(string serialNumber, out int comPort) =>
        SerialToComPort.TryGetValue(serialNumber, out comPort);

    /// <summary>
    /// Marks a port as owned by a running activity. Discovery probes skip reserved ports
    /// and report the instrument under the reserved serial number instead.
    /// </summary>
    public static void ReservePort(int comPort, string serialNumber) => PortsInUse[comPort] = serialNumber;

    /// <summary>
    /// Releasing a port that is not reserved does nothing.
    /// </summary>
    public static void ReleasePort(int comPort) => PortsInUse.TryRemove(comPort, out _);

    public static bool TryGetReservedSerial(int comPort, out string serialNumber)
    {
        var found = PortsInUse.TryGetValue(comPort, out var owner);
        // On a miss the out value is an empty string rather than null, so callers must check the
        // return value.
        serialNumber = owner ?? string.Empty;
        return found;
    }
}
