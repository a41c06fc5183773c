using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>Throughput of the link to a TAMS device.</summary>
public partial class TamsLinkProbe
{
    /// <summary>Gets or sets the address.</summary>
    public string Address { get; set; }

    /// <summary>Gets or sets the latency milliseconds.</summary>
    public double LatencyMilliseconds { get; set; }

    /// <summary>Gets or sets the megabytes per second.</summary>
    public double? MegabytesPerSecond { get; set; }

    /// <summary>Gets or sets the probe bytes.</summary>
    public long ProbeBytes { get; set; }

    /// <summary>Gets or sets the probe seconds.</summary>
    public double ProbeSeconds { get; set; }

    /// <summary>Gets or sets the interface type.</summary>
    public string InterfaceType { get; set; }

    /// <summary>Gets or sets the frequency mhz.</summary>
    public int? FrequencyMhz { get; set; }

    /// <summary>Gets or sets the signal dbm.</summary>
    public int? SignalDbm { get; set; }
}
