/*
 * Persists fixed color ranges per metric and band as a dictionary of two-number arrays in one JSON
 * file. Load reads the file once into _ranges and later calls reuse that cached dictionary, so
 * edits to the file after the first read are not seen. GetFixed and SetFixed hold _lock around
 * every access to the dictionary; SetFixed then writes the file outside the lock and raises
 * Changed.
 */
using System.Text.Json;
using Zalralix.Services.Gloss;

namespace Zalralix.Services
{
    /// <summary>
    /// Stores fixed heightmap color ranges in one JSON file under the config path
    /// (<c>heightmap-scales.json</c>), keyed <c>metricId/Band</c>.
    /// </summary>
    public sealed class HeightmapScaleService : IHeightmapScaleService
    {
        private readonly string _filePath;
        private readonly Lock _lock = new();
        /// <summary>
        /// Null until the first Load; after that it is never null.
        /// </summary>
        private Dictionary<string, double[]> _ranges;

        public HeightmapScaleService(string configBasePath)
        {
            _filePath = Path.Combine(configBasePath, "heightmap-scales.json");
        }

        public event Action<string> Changed;

        public Task<HeightmapScale> GetFixed(string metricId, TopographyBand band)
        {
            lock (_lock)
            {
                var ranges = Load();
                // Only entries with exactly two values become a scale, and an entry that IsValid
                // rejects is reported as no fixed scale.
                var scale = ranges.TryGetValue(Key(metricId, band), out var range) && range.Length == 2
                    ? new HeightmapScale(range[0], range[1], true)
                    : null;
                return Task.FromResult(scale is { IsValid: true } ? scale : null);
            }
        }

        public async Task SetFixed(string metricId, TopographyBand band, HeightmapScale scale)
        {
            string json;
            lock (_lock)
            {
                var ranges = Load();
                if (scale is { IsValid: true })
                {
                    ranges[Key(metricId, band)] = [scale.Min, scale.Max];
                }
                else
                {
                    ranges.Remove(Key(metricId, band));
                }

                // Serializing inside the lock captures a consistent copy; the file write comes
                // after it because await cannot be used inside a lock block.
                json = JsonSerializer.Serialize(ranges, new JsonSerializerOptions { WriteIndented = true });
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                await File.WriteAllTextAsync(_filePath, json);
            }
            catch (Exception ex)
            {
                // A write failure is only logged; the in-memory change stays and Changed still
                // fires.
                Console.WriteLine($"Could not persist heightmap scales to {_filePath}: {ex.Message}");
            }

            Changed?.Invoke(metricId);
        }

        private Dictionary<string, double[]> Load()
        {
            if (_ranges != null)
            {
                return _ranges;
            }

            try
            {
                _ranges = File.Exists(_filePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, double[]>>(File.ReadAllText(_filePath))
                    : null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not read heightmap scales from {_filePath}: {ex.Message}");
            }

            // A missing or unreadable file, or one that deserializes to null, results in an empty
            // dictionary being cached.
            return _ranges ?? (_ranges = new Dictionary<string, double[]>());
        }

        private static string Key(string metricId, TopographyBand band) => $"{metricId}/{band}";
    }
}
