using System;
using System.Collections.Generic;
using System.IO;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// Keeps one durable harvest catalogue and transfer queue per devices data directory.
/// </summary>
public static class TamsHarvestRuntime
{
    private static readonly object Lock = new();
    private static readonly Dictionary<string, ITamsHarvestService> Services = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lazy defers building the HTTP client until the first service is created.
    /// </summary>
    private static Lazy<ITamsInstrumentClientFactory> _clientFactory = new(() => new TamsInstrumentClientFactory(TamsInstrumentClientFactory.CreateHttpClient()));

    /// <summary>Resolves the catalogue directory below a devices data directory.</summary>
    public static string DefaultDirectory(string? devicesDataDirectory, string deviceClass = "tams") =>
        Path.Combine(devicesDataDirectory ?? AppContext.BaseDirectory, deviceClass, "harvest");

    /// <summary>Returns the singleton-backed TAMS service for a harvest directory.</summary>
    public static ITamsHarvestService ServiceFor(string harvestDirectory)
    {
        // Normalising to a full path makes relative and absolute spellings of one folder share a
        // service; keys compare ignoring case, so "Harvest" and "harvest" also match.
        string key = Path.GetFullPath(harvestDirectory);
        lock (Lock)
        {
            if (Services.TryGetValue(key, out var existing))
            {
                return existing;
            }

            // Creation happens inside the lock so two concurrent callers for one directory never
            // get separate stores over the same files.
            var created = new TamsHarvestService(_clientFactory.Value, new HarvestStore(key));
            Services[key] = created;
            return created;
        }
    }

    internal static void UseClientFactoryForTests(ITamsInstrumentClientFactory clientFactory)
    {
        lock (Lock)
        {
            // New services are then built around the caller's fake while existing tests retain their handles.
            _clientFactory = new(clientFactory);
            // Clearing the cache forces later ServiceFor calls to build fresh services with the
            // replacement factory.
            Services.Clear();
        }
    }
}
