/*
 * Reads and writes the MCP settings as JSON in one file in the given directory, migrating older
 * layouts on load. Neither method throws: failures are logged, Load falls back to default settings
 * and Save leaves the previous file in place.
 */
using System.Text.Json;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Mcp;

public static class McpSettingsStore
{
    private const string FileName = "mcp-settings.json";

    public static McpSettings Load(string directory)
    {
        try
        {
            var path = Path.Combine(directory, FileName);
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                // A file holding JSON null becomes default settings; every loaded object passes
                // through Migrate so legacy fields are cleared before use.
                return (JsonSerializer.Deserialize(json, McpSettingsJsonContext.Default.McpSettings) as McpSettings
                    ?? new McpSettings()).Migrate();
            }
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Could not read MCP settings from {Directory}", directory);
        }

        return new McpSettings();
    }

    public static void Save(string directory, McpSettings settings)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, FileName);
            // Writing a temporary file and moving it over the target means a failed write never
            // leaves a half-written settings file.
            var tempPath = path + ".tmp";
            var json = JsonSerializer.Serialize(settings, McpSettingsJsonContext.Default.McpSettings);
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Could not persist MCP settings to {Directory}", directory);
        }
    }
}
