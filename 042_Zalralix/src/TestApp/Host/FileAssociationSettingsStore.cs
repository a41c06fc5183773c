/*
 * Keeps the set of claimed file extensions in a JSON file in the application config folder. Load
 * uses the shell integration defaults when the file is missing, unreadable or has no list. Save
 * writes a sorted list through a temporary file, and both methods log failures instead of
 * throwing.
 */
using System.Text.Json;
using Zalralix.NativeCore;
using Jalsavo.SeltaVex.Logger;

namespace TestApp.Host;

/// <summary>
/// Remembers which file types Zalralix claims from Windows.
/// </summary>
public static class FileAssociationSettingsStore
{
    private static string FilePath => Path.Combine(Constants.ApplicationConfigPath, "file-associations.json");

    public static IReadOnlySet<string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                Settings? settings = JsonSerializer.Deserialize(File.ReadAllText(FilePath), FileAssociationSettingsJsonContext.Default.Settings);
                // A file that parses but has no Extensions list counts as absent, so the defaults
                // apply rather than an empty set.
                if (settings?.Extensions != null)
                    return settings.Extensions.ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception e)
        {
            RLog.Warning(e, "Could not read the file associations from {Path}", FilePath);
        }

        return ShellIntegration.DefaultExtensions.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public static void Save(IEnumerable<string> extensions)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            string temporaryPath = FilePath + ".tmp";
            // Sorting makes the same set always produce the same file.
            Settings settings = new() { Extensions = extensions.Order(StringComparer.OrdinalIgnoreCase).ToList() };
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, FileAssociationSettingsJsonContext.Default.Settings));
            // A failed write leaves the previous file intact rather than half-written.
            File.Move(temporaryPath, FilePath, overwrite: true);
        }
        catch (Exception e)
        {
            RLog.Warning(e, "Could not persist the file associations to {Path}", FilePath);
        }
    }

    public sealed class Settings
    {
        public List<string> Extensions { get; set; } = null!;
    }
}
