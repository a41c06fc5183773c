using System.Text.Json;
using AutomaticInterface;
using Microsoft.Extensions.Configuration;
using Jalsavo.ElementsHub.Business.Core;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.ElementsHub.Business.Devices;

/// <summary>
/// <see cref="IDeviceConnectionParameters"/> of the hub: the installation-wide default
/// values per device class and the values last used per device, the latter kept in a
/// file.
/// </summary>
[GenerateAutomaticInterface]
public sealed class DeviceConnectionParameters : IDeviceConnectionParameters
{
    /// <summary>
    /// Configuration key of the file the remembered values are stored in. Without
    /// it, the file is placed in the <c>Devices</c> directory of the application's
    /// local data folder.
    /// </summary>
    public const string FileSetting = "Devices:ConnectionParametersFile";

    private readonly object _lock = new();
    private readonly string _path;

    /// <summary>The remembered one-off values, per device class and serial number.</summary>
    private readonly Dictionary<string, List<DeviceOperationParameter>> _remembered;

    /// <summary>The installation-wide default values, per device class.</summary>
    private readonly Dictionary<string, IReadOnlyList<DeviceOperationParameter>> _defaults =
        new(StringComparer.OrdinalIgnoreCase);

    public DeviceConnectionParameters(IConfiguration configuration)
    {
        var configured = configuration[FileSetting];
        _path = configured is { Length: > 0 }
            ? configured
            : Path.Combine(AppService.LocalAppData, "Devices", "ConnectionParameters.json");

        _remembered = Load();
    }

    /// <inheritdoc />
    public void SetDefaults(string deviceClass, IReadOnlyList<DeviceOperationParameter> defaults)
    {
        lock (_lock)
        {
            _defaults[deviceClass] = defaults;
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<DeviceOperationParameter> For(string deviceClass, string serialNumber,
        IEnumerable<DeviceOperationParameter>? requested = null)
    {
        var effective = new Dictionary<string, DeviceOperationParameter>(StringComparer.OrdinalIgnoreCase);

        lock (_lock)
        {
            // Layered: the installation defaults, then the values last used for this
            // particular device, then what is requested now.
            foreach (var parameter in _defaults.GetValueOrDefault(deviceClass) ?? [])
                effective[parameter.Key] = parameter;

            // The key lowercases the class but not the serial, and the dictionary compares
            // ignoring case, so "Scale|AB" and "scale|ab" are the same device.
            foreach (var parameter in _remembered.GetValueOrDefault(Key(deviceClass, serialNumber)) ?? [])
                effective[parameter.Key] = parameter;
        }

        // Requested values are merged outside the lock, as they belong only to this call; a
        // requested key replaces a remembered or default one of any case.
        foreach (var parameter in requested ?? [])
            effective[parameter.Key] = parameter;

        // Each key appears once, carrying the value of the last layer that named it; an unknown
        // class and serial give an empty list.
        return [.. effective.Values];
    }

    /// <inheritdoc />
    public void Remember(string deviceClass, string serialNumber, IEnumerable<DeviceOperationParameter> used)
    {
        // The sequence is read once before the lock, so a lazy or failing enumeration neither
        // holds the lock nor leaves a partial entry.
        var values = used.ToList();

        lock (_lock)
        {
            _remembered[Key(deviceClass, serialNumber)] = values;
            // Saving under the lock keeps two concurrent calls from writing the temporary file at
            // the same time.
            Save();
        }
    }

    /// <summary>
    /// The "|" splits only at its first occurrence on load, so a serial number containing "|" still
    /// maps back to its class.
    /// </summary>
    private static string Key(string deviceClass, string serialNumber) => deviceClass.ToLowerInvariant() + "|" + serialNumber;

    /// <summary>
    /// Brings a remembered key onto the current class id.
    /// </summary>
    private static string CurrentKey(string key) =>
        key.Split('|', 2) is [var deviceClass, var serialNumber]
            ? Key(DeviceClassAliases.Resolve(deviceClass), serialNumber)
            : key;

    private Dictionary<string, List<DeviceOperationParameter>> Load()
    {
        try
        {
            if (!File.Exists(_path))
                return new Dictionary<string, List<DeviceOperationParameter>>(StringComparer.OrdinalIgnoreCase);

            var bytes = File.ReadAllBytes(_path);
            using var document = JsonDocument.Parse(bytes);

            var loaded = new Dictionary<string, List<DeviceOperationParameter>>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in document.RootElement.EnumerateObject())
            {
                // A parameter without "key" throws KeyNotFoundException, which drops the whole
                // file, not just that entry.
                var parameters = entry.Value.EnumerateArray().Select(parameter => new DeviceOperationParameter
                {
                    Key = parameter.GetProperty("key").GetString() ?? string.Empty,
                    Value = parameter.TryGetProperty("value", out var value)
                        ? JsonElementToObjectConverter.Convert(value.Clone())
                        : null
                }).ToList();

                // A current entry wins over a legacy one, whatever the order of
                // the file.
                var key = CurrentKey(entry.Name);
                // The first entry for a legacy key is kept until a current one turns up; a current
                // key always overwrites, so a legacy "Scale|7" never replaces an existing
                // "scale|7".
                if (key == entry.Name || !loaded.ContainsKey(key))
                    loaded[key] = parameters;
            }

            return loaded;
        }
        catch (Exception exception) when (exception is IOException or JsonException
            or UnauthorizedAccessException or InvalidOperationException or KeyNotFoundException)
        {
            RLog.Warning("The remembered device connection parameters ({File}) could not be read: {Message}",
                _path, exception.Message);

            // An unreadable file starts the service with nothing remembered instead of failing
            // construction.
            return new Dictionary<string, List<DeviceOperationParameter>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

            // Written beside the file and moved over it, so a reader never sees half
            // a file.
            var temporary = _path + ".tmp";

            // Values are copied into plain records so the file holds only key and value, in camel
            // case from the web defaults.
            var toSave = _remembered.ToDictionary(entry => entry.Key,
                entry => entry.Value.Select(parameter => new StoredParameter(parameter.Key, parameter.Value)).ToList());

            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(toSave, Json));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception exception)
        {
            RLog.Warning("The device connection parameters could not be saved ({File}): {Message}",
                _path, exception.Message);
        }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// One remembered value as it is written to the file.
    /// </summary>
    private sealed record StoredParameter(string Key, object? Value);
}
