using System.Collections.Concurrent;

namespace Jalsavo.Sdk.Devices.HunterLab.Business;

/// <summary>
/// Remembers which serial number lives on which COM port across instrument instances, and which ports are
/// currently held by a connected instrument.
/// </summary>
internal static class ColorFlexPortRegistry
{
    /// <summary>
    /// Keys ignore case, so "COM3" and "com3" map to the same entry; the last Remember for a serial
    /// wins.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> SerialToPort = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A port stays reserved until ReleasePort is called; while reserved, scans report its serial
    /// without opening it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> PortsInUse = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Records the port last observed for a serial number.</summary>
    public static void Remember(string serialNumber, string portName)
        => SerialToPort[serialNumber] = portName;

    /// <summary>The last port observed for a serial number, if any.</summary>
    public static bool TryGetPort(string serialNumber, out string portName)
    {
        if (SerialToPort.TryGetValue(serialNumber, out string? roaming))
        {
            portName = roaming;
            return true;
        }

        // On failure the out value is empty, never null, so callers must check the return value.
        portName = string.Empty;
        return false;
    }

    /// <summary>Marks a port as held by the instrument with the given serial number.</summary>
    public static void ReservePort(string portName, string serialNumber)
        => PortsInUse[portName] = serialNumber;

    /// <summary>Releases a port so a later instrument can acquire it.</summary>
    public static void ReleasePort(string portName)
        => PortsInUse.TryRemove(portName, out _);

    /// <summary>The serial number currently holding the port, if any.</summary>
    public static bool TryGetReservedSerial(string portName, out string serialNumber)
    {
        if (PortsInUse.TryGetValue(portName, out string? serial))
        {
            serialNumber = serial;
            return true;
        }

        // An empty string here means no reservation, not an instrument with a blank serial.
        serialNumber = string.Empty;
        return false;
    }
}
