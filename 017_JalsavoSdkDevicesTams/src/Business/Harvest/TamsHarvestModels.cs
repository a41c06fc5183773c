using System;
using System.Text.Json;
using Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>One point-in-time observation made while offline-licence access was held.</summary>
public sealed record TamsInstrumentInfo(string Address, TamsDeviceInfo Device, JsonElement? Licence);

/// <summary>User-triggered network diagnostic for planning future transfers.</summary>
public sealed record TamsLinkProbe
{
    public required string Address { get; init; }
    public double LatencyMilliseconds { get; init; }
    /// <summary>
    /// Null when no throughput figure was obtained; LatencyMilliseconds is always set.
    /// </summary>
    public double? MegabytesPerSecond { get; init; }
    /// <summary>
    /// Bytes moved during the probe over ProbeSeconds; for example 5,000,000 bytes in 2 seconds is
    /// 2.5 MB/s.
    /// </summary>
    public long ProbeBytes { get; init; }
    public double ProbeSeconds { get; init; }
    public string? InterfaceType { get; init; }
    public int? FrequencyMhz { get; init; }
    public int? SignalDbm { get; init; }
}

/// <summary>Raised when a target supports only one harvest transfer at a time.</summary>
public sealed class TamsHarvestConflictException(string message) : InvalidOperationException(message);
