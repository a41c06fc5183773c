using System.Net;
using System.Net.NetworkInformation;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Tams.Models;

namespace Jalsavo.Sdk.Devices.Tams.Business;

public class NetworkScanner
{
    /// <summary>
    /// Shared static list; each scan clears it, so results from a previous scan are lost and
    /// concurrent scans mix entries.
    /// </summary>
    public static List<TamsNetwork> Networks = new();


    /// <summary>
    /// Scans all local network subnets for TAMS devices (by hostname starting with "RTS").
    /// <para />
    /// This scan can take some time, depending on the size of the subnet and network traffic.
    /// </summary>
    /// <returns>True if a specific TAMS machine found, otherwise false.</returns>
    public static async Task<bool> ScanNetworkForHostnamesAsync()
    {
        // Reset before scanning so only hosts found in this run remain.
        Networks?.Clear();

        var networkInterfaces = new List<NetworkInterface>();
        var localMachineNetworks = NetworkInterface.GetAllNetworkInterfaces();

        foreach (var network in localMachineNetworks)
        {
            networkInterfaces.Add(network);

            // Interfaces are scanned one after another and the scan stops at the first interface
            // that yields a match.
            if (await ProcessNetworkInterface(network))
                return true;
        }

        // Targeted TAMS device not found
        return false;
    }


    private static async Task<bool> ProcessNetworkInterface(NetworkInterface network)
    {
        // Down and loopback interfaces cannot reach instruments on a subnet.
        if (network.OperationalStatus != OperationalStatus.Up || network.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            return false;

        foreach (var unicast in network.GetIPProperties().UnicastAddresses)
        {
            if (await ProcessUnicastAddress(unicast))
                return true;
        }

        // Targeted TAMS device not found
        return false;
    }


    private static async Task<bool> ProcessUnicastAddress(UnicastIPAddressInformation addressInformation)
    {
        // Only IPv4 is scanned, since the range arithmetic below works on 32-bit addresses.
        if (addressInformation.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return false;

        var ip = addressInformation.Address;
        if (addressInformation.IPv4Mask == null)
            return false;
        var subnet = addressInformation.IPv4Mask;

        // Address bytes are in network order; reversing makes the uint numerically ordered on
        // little-endian hosts so the range can be counted.
        uint ipAddress = BitConverter.ToUInt32(ip.GetAddressBytes().Reverse().ToArray(), 0);
        uint subnetMask = BitConverter.ToUInt32(subnet.GetAddressBytes().Reverse().ToArray(), 0);
        uint network = ipAddress & subnetMask;
        uint broadcast = network | ~subnetMask;

        var pingTasks = new List<Task<bool>>();

        // Network and broadcast addresses are excluded. A /31 or /32 mask gives no hosts; a wide
        // mask such as /16 starts tens of thousands of pings at once.
        for (uint i = network + 1; i < broadcast; i++)
        {
            pingTasks.Add(PingAddress(i));
        }

        // All pings run concurrently and every one must finish, so a match never shortens the
        // wait.
        var pingResults = await Task.WhenAll(pingTasks);

        if (pingResults.Any(r => r))
        {
            // Stores the address of the first matching host, rebuilt from its position in the range.
            var index = Array.IndexOf(pingResults, true);
            byte[] foundBytes = BitConverter.GetBytes(network + 1 + (uint)index).Reverse().ToArray();
            TamsCommunication.TamsAddress = new IPAddress(foundBytes).ToString();
            return true;
        }

        // Targeted TAMS device not found
        return false;
    }


    private static async Task<bool> PingAddress(uint i)
    {
        // Reverses the uint back into network byte order to rebuild the address.
        byte[] bytes = BitConverter.GetBytes(i).Reverse().ToArray();
        IPAddress address = new IPAddress(bytes);

        using var ping = new Ping();
        try
        {
            // A 10 ms timeout keeps the sweep short but can miss slow hosts.
            var reply = await ping.SendPingAsync(address, 10);
            if (reply.Status == IPStatus.Success)
            {
                // Look up the hostname for this IP address
                try
                {
                    var hostEntry = await System.Net.Dns.GetHostEntryAsync(address);
                    // Only a reply whose reverse lookup name starts with "RTS" counts as a match.
                    if (hostEntry.HostName.StartsWith("RTS", StringComparison.OrdinalIgnoreCase))
                    {
                        // Add the network to the list of successfully found TAMS devices
                        var network = new TamsNetwork
                        {
                            Hostname = hostEntry.HostName,
                            Address = address
                        };
                        // Called from many concurrent pings; List is not synchronized.
                        Networks?.Add(network);

                        return true;
                    }
                }
                catch (Exception ex2)
                {
                    // A lookup failure is only logged, so one unresolved host does not fail the
                    // whole sweep.
                    RLog.Warning(ex2, "Unable to resolve hostname for address '{ipAddress}'.", address);
                }
            }
        }
        catch (Exception ex1)
        {
            RLog.Warning(ex1, "Unable to ping address '{ipAddress}'.", address);
        }

        // Targeted TAMS device not found
        return false;
    }


    /// <summary>
    /// Tests IP connectivity to a host using both DNS resolution and ping.
    /// Useful for diagnosing Docker container connectivity issues.
    /// </summary>
    /// <param name="hostname">Hostname or IP address to ping (e.g., "host.docker.internal", "8.8.8.8", "192.168.65.2")</param>
    /// <param name="timeoutMs">Ping timeout in milliseconds (default: 5000)</param>
    /// <returns>True if the host is reachable via ping, false otherwise</returns>
    public static async Task<bool> PingHostAsync(string hostname, int timeoutMs = 5000)
    {
        // Diagnostic helper; every outcome is logged and none throws to the caller.
        RLog.Info($"Pinging hostname '{hostname}' with timeout {timeoutMs}ms");

        using var ping = new Ping();
        try
        {
            // First, test DNS resolution to see what IP we're getting
            var hostEntry = await System.Net.Dns.GetHostEntryAsync(hostname);
            // Throws when no IPv4 address resolves; the general catch then turns it into false.
            var ipAddress = hostEntry.AddressList.First(addr => addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            RLog.Info($"DNS resolution successful for '{hostname}': IP={ipAddress}, Aliases={hostEntry.Aliases.Length}");

            // Now try to ping
            var reply = await ping.SendPingAsync(hostname, timeoutMs).ConfigureAwait(false);

            if (reply.Status == IPStatus.Success)
            {
                // Options may be null, hence the null-conditional on Ttl.
                RLog.Info($"Ping successful to '{hostname}' ({ipAddress}): RoundTripTime={reply.RoundtripTime}ms, TTL={reply.Options?.Ttl}, BufferSize={reply.Buffer.Length} bytes");
                return true;
            }
            else
            {
                RLog.Info("Ping failed to '{hostname}' ({ipAddress}): Status={replyStatus}", hostname, ipAddress, reply.Status);
                return false;
            }
        }
        catch (System.Net.Sockets.SocketException sockEx)
        {
            RLog.Info($"Ping failed to '{hostname}': SocketException - {sockEx.Message} (ErrorCode={sockEx.ErrorCode}, SocketErrorCode={sockEx.SocketErrorCode})");
            return false;
        }
        catch (System.Net.NetworkInformation.PingException pingEx)
        {
            RLog.Info($"Ping failed to '{hostname}': PingException - {pingEx.Message} (InnerException={pingEx.InnerException?.Message ?? "none"})");
            return false;
        }
        catch (Exception ex)
        {
            RLog.Info($"Ping failed to '{hostname}': {ex.GetType().Name} - {ex.Message}");
            return false;
        }
    }
}
