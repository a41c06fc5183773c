using System.Globalization;
using System.IO;
using System.Text.Json;
using CorUI.Services.ViewStorage;

namespace CorUI.Wpf;

/// <summary>
/// View settings kept in memory and mirrored to a JSON file (when a path is given), so they
/// survive restarts. Reads come from the in-memory snapshot.
/// </summary>
public sealed class WpfViewStorage : IViewStorage, IImmediateViewStorage
{
    private readonly string? _path;
    private readonly object _sync = new();
    private readonly Dictionary<string, string> _values;

    public WpfViewStorage(string? path)
    {
        _path = path;
        _values = Load(path);
    }

    public Task<bool> GetBool(string key) => Task.FromResult(TryGetBool(key, out var value) && value);

    public Task<string?> GetString(string key) => Task.FromResult(Get(key));

    public Task<float> GetFloat(string key) => Task.FromResult(TryGetFloat(key, out var value) ? value : 0f);

    public Task<int> GetInt(string key) =>
        Task.FromResult(int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0);

    public Task SetBool(string key, bool value) => Set(key, value ? "true" : "false");

    public Task SetString(string key, string value) => Set(key, value);

    public Task SetFloat(string key, float value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

    public Task SetInt(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

    public bool TryGetBool(string key, out bool value) => bool.TryParse(Get(key), out value);

    public bool TryGetFloat(string key, out float value) =>
        float.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private string? Get(string key)
    {
        lock (_sync) return _values.GetValueOrDefault(key);
    }

    private Task Set(string key, string value)
    {
        lock (_sync)
        {
            _values[key] = value;
            if (_path is null) return Task.CompletedTask;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_values));
            }
            catch (IOException)
            {
                // The in-memory value still holds for this run.
            }
        }
        return Task.CompletedTask;
    }

    private static Dictionary<string, string> Load(string? path)
    {
        try
        {
            if (path is not null && File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
        }
        return new();
    }
}
