/*
 * Stores the Elements Hub settings as JSON in the application config folder, using a
 * source-generated serializer context. Load reads the file and falls back to empty defaults when
 * it is missing or unreadable. It also rewrites the legacy device class to the current value and
 * saves straight away. Save creates the folder and writes through AtomicFile under a lock. Both
 * methods log failures as warnings instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using Zalralix.Helpers;
using Zalralix.NativeCore;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Host.Services
{
    public static class ElementsHubSettingsStore
    {
        private const string LegacyAidoDeviceClass = "aesthetix-inline";
        private const string AidoDeviceClass = "aido";
        private static readonly string FilePath = Path.Combine(Constants.ApplicationConfigPath, "elements-hub-settings.json");
        /// <summary>
        /// Serializes Save calls within this process; Load does not take it.
        /// </summary>
        private static readonly Lock SaveGate = new();

        public sealed class Settings
        {
            public string HubUrl { get; set; }
            public int? HubPort { get; set; }
            public string ExitBehavior { get; set; }
            public string DeviceClass { get; set; }
            /// <summary>
            /// A fresh Settings starts with empty maps instead of null.
            /// </summary>
            public Dictionary<string, string> MeasurementProfiles { get; set; } = new();
            public Dictionary<string, Dictionary<string, string>> CalibrationParameters { get; set; } = new();
            public Dictionary<string, Dictionary<string, string>> MeasurementOptions { get; set; } = new();
        }

        public static Settings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    // A JSON literal null deserializes to null, so defaults replace it.
                    var settings = JsonSerializer.Deserialize(json, ElementsHubSettingsJsonContext.Default.Settings) ?? new Settings();
                    // The match ignores case, so "Aesthetix-Inline" also becomes "aido". Saving
                    // right away means the next Load sees the new value.
                    if (string.Equals(settings.DeviceClass, LegacyAidoDeviceClass, StringComparison.OrdinalIgnoreCase))
                    {
                        settings.DeviceClass = AidoDeviceClass;
                        Save(settings);
                    }
                    return settings;
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON and I/O errors end here, and the caller gets defaults.
                RLog.Warning(ex, "Could not read Elements Hub settings from {Path}", FilePath);
            }
            return new Settings();
        }

        public static void Save(Settings settings)
        {
            try
            {
                using (SaveGate.EnterScope())
                {
                    // This does nothing if the folder already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    AtomicFile.WriteAllText(
                        FilePath,
                        JsonSerializer.Serialize(settings, ElementsHubSettingsJsonContext.Default.Settings));
                }
            }
            catch (Exception ex)
            {
                RLog.Warning(ex, "Could not persist Elements Hub settings to {Path}", FilePath);
            }
        }
    }
}

namespace Zalralix.Host.Services
{
    [System.Text.Json.Serialization.JsonSerializable(typeof(ElementsHubSettingsStore.Settings))]
    internal sealed partial class ElementsHubSettingsJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
}
