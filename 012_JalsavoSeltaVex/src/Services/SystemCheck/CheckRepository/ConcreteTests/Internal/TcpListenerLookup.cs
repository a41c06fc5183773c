using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests.Internal;

/// <summary>
/// A TCP listener found on a port.
/// </summary>
/// <param name="Endpoint">The listening endpoint.</param>
/// <param name="Pid">The owning process id, when it could be found.</param>
/// <param name="ProcessName">The owning process name, when it could be read.</param>
internal sealed record TcpListenerInfo(string Endpoint, int? Pid, string? ProcessName);

/// <summary>
/// Finds the TCP listeners on a port and, on Linux, the processes holding them (from /proc).
/// </summary>
internal static class TcpListenerLookup
{
    public static IReadOnlyList<TcpListenerInfo> ListenersOnPort(int port)
    {
        if (!OperatingSystem.IsLinux())
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                .Where(endpoint => endpoint.Port == port)
                .Select(endpoint => new TcpListenerInfo(endpoint.ToString(), null, null))
                .ToList();
        }

        // /proc/net/tcp(6): "sl local_address rem_address st ... inode"; state 0A is LISTEN
        var listeners = new List<(string Endpoint, string Inode)>();
        foreach (var file in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
        {
            if (!File.Exists(file))
                continue;
            foreach (var line in File.ReadLines(file).Skip(1))
            {
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 10 || fields[3] != "0A")
                    continue;
                var local = fields[1].Split(':');
                if (int.Parse(local[1], NumberStyles.HexNumber) != port)
                    continue;
                listeners.Add((FormatAddress(local[0]) + ":" + port, fields[9]));
            }
        }

        var owners = listeners.Count > 0 ? SocketOwners(listeners.Select(l => l.Inode).ToHashSet()) : [];
        return listeners.Select(l =>
        {
            if (!owners.TryGetValue(l.Inode, out var pid))
                return new TcpListenerInfo(l.Endpoint, null, null);
            string? name;
            try
            {
                using var process = Process.GetProcessById(pid);
                name = process.ProcessName;
            }
            catch (Exception)
            {
                name = null;
            }
            return new TcpListenerInfo(l.Endpoint, pid, name);
        }).ToList();
    }

    private static string FormatAddress(string hex)
    {
        // the kernel prints the address as 32-bit words in host (little-endian) order
        var bytes = Convert.FromHexString(hex);
        for (var i = 0; i < bytes.Length; i += 4)
            Array.Reverse(bytes, i, 4);
        var address = new System.Net.IPAddress(bytes);
        return bytes.Length == 16 ? "[" + address + "]" : address.ToString();
    }

    private static Dictionary<string, int> SocketOwners(HashSet<string> inodes)
    {
        var owners = new Dictionary<string, int>();
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid))
                continue;
            try
            {
                foreach (var fd in Directory.EnumerateFiles(Path.Combine(dir, "fd")))
                {
                    var target = new FileInfo(fd).LinkTarget;
                    if (target != null && target.StartsWith("socket:[", StringComparison.Ordinal)
                        && inodes.Contains(target[8..^1]))
                        owners[target[8..^1]] = pid;
                }
            }
            catch (Exception)
            {
                // another user's process: its sockets stay unattributed
            }
        }
        return owners;
    }
}
