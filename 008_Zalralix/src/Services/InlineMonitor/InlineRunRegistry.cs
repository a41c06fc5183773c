/*
 * Counts runs per device identifier, compared case-insensitively; a device reads as running while
 * its count is positive.
 */
using System.Collections.Concurrent;

namespace Zalralix.Services.InlineMonitor;

public sealed class InlineRunRegistry
{
    private readonly ConcurrentDictionary<string, int> _devices = new(StringComparer.OrdinalIgnoreCase);
    public bool IsRunning(string deviceIdentifier) => _devices.TryGetValue(deviceIdentifier, out var runs) && runs > 0;
    public void Add(string deviceIdentifier) => _devices.AddOrUpdate(deviceIdentifier, 1, (_, runs) => runs + 1);
    /// <summary>
    /// Never drops below zero; an unknown device gets an entry of 0.
    /// </summary>
    public void Remove(string deviceIdentifier) => _devices.AddOrUpdate(deviceIdentifier, 0, (_, runs) => Math.Max(0, runs - 1));
}
