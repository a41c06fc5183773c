using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalralix.Host.Services;

/// <summary>
/// User-configurable Jalsavo ElementsHub settings: where the hub lives, what to
/// do when Zalralix exits, and per-device profile/class overrides. Persisted as
/// JSON in %APPDATA%\Zalralix\elementshub-settings.json. If the file is missing,
/// malformed, or holds an out-of-range port, the store falls back to defaults.
/// </summary>
public static class ElementsHubSettingsStore
{
    public sealed class Settings
    {
        public string? HubUrl { get; set; }
        public int? HubPort { get; set; }
        /// <summary>
        /// New and defaulted settings start as "leave", but a file that sets this to null keeps
        /// null.
        /// </summary>
        public string? ExitBehavior { get; set; } = "leave";
        public string? DeviceClass { get; set; }

        /// <summary>
        /// Last-used measurement profile id per device, keyed by normalised (upper-cased)
        /// device name so it survives renames and reconnects.
        /// </summary>
        public Dictionary<string, string> MeasurementProfiles { get; set; } = new();

        /// <summary>
        /// Calibration option values per device (normalised device name → option key →
        /// value), restored when the device reconnects — calibration is not held in the
        /// device's own storage, so Zalralix re-applies it at connect time.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> CalibrationParameters { get; set; } = new();

        /// <summary>
        /// Last-chosen non-calibration measurement options (illuminant, field of view, …)
        /// per device (normalised device name → option key → value), surfaced again on the
        /// next connect.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> MeasurementOptions { get; set; } = new();
    }

    public static string DefaultDirectory =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Zalralix";

    public static string FilePath => DefaultDirectory + @"\elementshub-settings.json";

    public static bool TrySave(Settings settings, string? directory = null)
    {
        try
        {
            string dir = directory ?? DefaultDirectory;
            // Creates the folder on first save; this is a no-op when it already exists.
            Directory.CreateDirectory(dir);
            // With no directory given, the fixed per-user path is used; a supplied directory gets
            // the same file name inside it.
            string path = directory is null ? FilePath : Path.Combine(dir, "elementshub-settings.json");
            string json = JsonSerializer.Serialize(settings, ElementsHubSettingsJsonContext.Default.Settings);
            File.WriteAllText(path, json);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static Settings Load(string? directory = null)
    {
        string path = directory is null ? FilePath : Path.Combine(directory, "elementshub-settings.json");
        try
        {
            if (!File.Exists(path))
                return new Settings();

            string json = File.ReadAllText(path);
            Settings? loaded = JsonSerializer.Deserialize(json, ElementsHubSettingsJsonContext.Default.Settings);
            // A JSON literal null deserialises to null rather than throwing, so it is treated like
            // a missing file.
            if (loaded is null)
                return new Settings();

            // A port outside 1..65535 is dropped rather than rejecting the file, so the remaining
            // settings still load and callers see no hub port at all; a null port also passes this
            // pattern unchanged.
            if (loaded.HubPort is < 1 or > 65535)
                loaded.HubPort = null;

            return loaded;
        }
        catch
        {
            return new Settings();
        }
    }
}

/// <summary>
/// Source-generated serializer metadata for <see cref="ElementsHubSettingsStore.Settings"/>,
/// used by <see cref="ElementsHubSettingsStore.Load"/> and <see cref="ElementsHubSettingsStore.TrySave"/>.
/// </summary>
[JsonSerializable(typeof(ElementsHubSettingsStore.Settings))]
internal sealed partial class ElementsHubSettingsJsonContext : JsonSerializerContext;
