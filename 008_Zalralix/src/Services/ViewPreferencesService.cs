/*
 * Keeps string-valued view preferences in view-preferences.json under the given base path. The
 * file is read on first access and cached in memory. A Lock guards the cache. Set changes the
 * cache and serializes a snapshot inside the lock, then starts the file write outside the lock
 * without awaiting it. The typed helpers store enums, bools and doubles as text and return the
 * fallback when the stored text does not parse.
 */
using System.Globalization;
using System.Text.Json;

namespace Zalralix.Services;
public sealed class ViewPreferencesService : IViewPreferencesService
{
    private readonly string _filePath;
    private readonly Lock _lock;
    /// <summary>
    /// Allows only one file write at a time, so overlapping Set calls never write the file at the
    /// same moment.
    /// </summary>
    private readonly SemaphoreSlim _writeGate;
    private Dictionary<string, string>? _values;

    public ViewPreferencesService(string configBasePath)
    {
        _filePath = Path.Combine(configBasePath, "view-preferences.json");
        _lock = new Lock();
        _writeGate = new SemaphoreSlim(1, 1);
    }

    public string? Get(string key)
    {
        using var _ = _lock.EnterScope();

        return Load().GetValueOrDefault(key);
    }

    public void Set(string key, string? value)
    {
        string json;
        using (_lock.EnterScope())
        {
            var values = Load();
            if (value is null)
            {
                if (!values.Remove(key))
                {
                    // Removing a key that is absent changes nothing, so nothing is written.
                    return;
                }
            }
            else if (values.TryGetValue(key, out var current) && current == value)
            {
                return;
            }
            else
            {
                values[key] = value;
            }

            // The snapshot is serialized while the lock is held, so a concurrent Set cannot change
            // the dictionary in the middle of serialization.
            json = JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true });
        }

        // The write is not awaited. Failures inside the write are logged by Persist, so Set
        // returns at once.
        _ = Persist(json);
    }

    public T GetEnum<T>(string key, T fallback) where T : struct, Enum
        => Enum.TryParse(Get(key), out T value) && Enum.IsDefined(value) ? value : fallback;

    public bool GetBool(string key, bool fallback)
        => bool.TryParse(Get(key), out var value) ? value : fallback;

    public double GetDouble(string key, double fallback)
        => double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    public void SetEnum<T>(string key, T value) where T : struct, Enum => Set(key, value.ToString());

    public void SetBool(string key, bool value) => Set(key, value.ToString());

    /// <summary>
    /// "R" with the invariant culture writes text that GetDouble parses back to the same value.
    /// </summary>
    public void SetDouble(string key, double value) => Set(key, value.ToString("R", CultureInfo.InvariantCulture));

    private async Task Persist(string json)
    {
        await _writeGate.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            await File.WriteAllTextAsync(_filePath, json);
        }
        // Best effort: a view preference that does not survive a restart is not worth failing for.
        catch (Exception ex)
        {
            Console.WriteLine($"Could not persist view preferences to {_filePath}: {ex.Message}");
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private Dictionary<string, string> Load()
    {
        if (_values is not null)
        {
            return _values;
        }

        try
        {
            // A missing file or a JSON null leaves _values null. A read or parse error does too.
            _values = File.Exists(_filePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_filePath))
                : null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Could not read view preferences from {_filePath}: {ex.Message}");
        }

        // Every such case caches an empty dictionary. The file is then never read again, and the
        // next Set writes the file from that dictionary.
        return _values ??= new Dictionary<string, string>();
    }
}
