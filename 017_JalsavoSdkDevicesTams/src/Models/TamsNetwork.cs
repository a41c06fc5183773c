/*
 * Pairs a hostname found by the network scan with its address.
 */
using System.Net;

namespace Jalsavo.Sdk.Devices.Tams.Models;

public class TamsNetwork
{
    public string Hostname;

    public IPAddress Address;
}
