/*
 * Keeps the user's crash-report upload choice in crash-reporting.json under the application config
 * path, and defaults to on. The first read of SendReports loads the file and caches the value.
 * SetSendReports updates the cache and rewrites the file. Both run under one lock, so reads and
 * writes do not interleave. Read and write failures are only logged and fall back to the default
 * or the cached value.
 */
using Zalralix.NativeCore;
using Jalsavo.SeltaVex.Logger;
using Zalralix.Services;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalralix.Host.Services;

/// <summary>
/// User choice for crash evidence upload, kept in a small JSON file of its own.
/// </summary>
public sealed class CrashReportingSettingsStore : ICrashReportingSettings
{
    /// <summary>
    /// Shape of the JSON file; a missing property keeps the default of true.
    /// </summary>
    public sealed class Settings
    {
        public bool SendReports { get; set; } = true;
    }

    private static readonly string FilePath = Path.Combine(Constants.ApplicationConfigPath, "crash-reporting.json");
    private readonly Lock _lock = new();
    /// <summary>
    /// Null until the first read or set; after that the file is not read again in this process.
    /// </summary>
    private bool? _sendReports;

    public bool IsAvailable => true;


    public bool SendReports
    {
        get
        {
            using (_lock.EnterScope())
            {
                // Loading inside the lock means two concurrent first readers parse the file only
                // once.
                _sendReports ??= Load().SendReports;
                return _sendReports.Value;
            }
        }
    }

    public void SetSendReports(bool sendReports)
    {
        using (_lock.EnterScope())
        {
            _sendReports = sendReports;
            // The cache is set before saving, so a failed save still changes the value for this
            // run but not for the next.
            Save(new Settings { SendReports = sendReports });
        }

        RLog.Info("Crash reporting {State} in the settings.", sendReports ? "enabled" : "disabled");
    }

    private static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding the JSON literal null deserialises to null and falls back to the
                // default.
                return JsonSerializer.Deserialize(File.ReadAllText(FilePath), CrashReportingSettingsJsonContext.Default.Settings) ?? new Settings();
            }
        }
        catch (Exception e)
        {
            RLog.Warning(e, "Could not read the crash reporting settings from {Path}", FilePath);
        }

        return new Settings();
    }

    private static void Save(Settings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));

            // Written aside and moved over so a crash during the write leaves the old file in
            // place instead of a truncated one to fall back to the default from.
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, CrashReportingSettingsJsonContext.Default.Settings));
            File.Move(temporary, FilePath, true);
        }
        catch (Exception e)
        {
            RLog.Warning(e, "Could not persist the crash reporting settings to {Path}", FilePath);
        }
    }
}

[JsonSerializable(typeof(CrashReportingSettingsStore.Settings))]
internal sealed partial class CrashReportingSettingsJsonContext : JsonSerializerContext;
