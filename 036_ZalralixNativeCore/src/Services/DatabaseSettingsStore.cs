/*
 * Keeps the active database path and a most-recent-first list of up to ten opened databases in a
 * JSON file under the application config path. Nothing is held in memory between calls: every
 * update loads the file, changes it and saves it again. Read and write errors are logged as
 * warnings rather than thrown.
 */
using System.Text.Json;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.NativeCore.Services;

public static class DatabaseSettingsStore
{
    private const int MaxRecentDatabases = 10;
    private static string FilePath => Path.Combine(Constants.ApplicationConfigPath, "database-settings.json");

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A missing file, a JSON null, or any read or parse error all yield default
                // settings.
                return JsonSerializer
                    .Deserialize(File.ReadAllText(FilePath), DatabaseSettingsJsonContext.Default.Settings) ??
                       new Settings();
            }
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Could not read database settings from {Path}", FilePath);
        }

        return new Settings();
    }

    public static void Save(Settings settings)
    {
        try
        {
            // The config directory is created first, so saving works even when it does not exist
            // yet.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, DatabaseSettingsJsonContext.Default.Settings));
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Could not persist database settings to {Path}", FilePath);
        }
    }

    public static void RecordOpened(string vaultPath, string name, bool isDefault)
    {
        var settings = Load();
        // Opening the default vault stores null as the active path rather than the vault's
        // location.
        settings.ActiveDatabasePath = isDefault ? null : vaultPath;
        // Any earlier entry for the same path is removed before the new one goes to the front, so
        // each path appears once. With ten entries, opening a new path makes eleven, and the
        // oldest, at index 10, is dropped.
        settings.RecentDatabases.RemoveAll(recent => PathsEqual(recent.Path, vaultPath));
        settings.RecentDatabases.Insert(0, new RecentDatabase
        {
            Path = vaultPath,
            Name = name,
            LastOpened = DateTime.UtcNow
        });

        if (settings.RecentDatabases.Count > MaxRecentDatabases)
        {
            settings.RecentDatabases.RemoveRange(MaxRecentDatabases,
                settings.RecentDatabases.Count - MaxRecentDatabases);
        }

        Save(settings);
    }

    public static void RemoveRecent(string vaultPath)
    {
        var settings = Load();
        if (settings.RecentDatabases.RemoveAll(recent => PathsEqual(recent.Path, vaultPath)) > 0)
        {
            Save(settings);
        }
    }

    /// <summary>
    /// Compares full paths and ignores case, so relative and absolute forms of one location, or
    /// different casing, count as equal.
    /// </summary>
    public static bool PathsEqual(string left, string right)
        => string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    public sealed class Settings
    {
        public string? ActiveDatabasePath { get; set; }
        public List<RecentDatabase> RecentDatabases { get; set; } = [];
    }

    public sealed class RecentDatabase
    {
        public required string Path { get; set; }
        public string? Name { get; set; }
        public DateTime LastOpened { get; set; }
    }
}
