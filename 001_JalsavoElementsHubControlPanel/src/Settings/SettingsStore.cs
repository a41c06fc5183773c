using System.Text.Json;
using Jalsavo.ElementsHub.Runtime;

namespace Jalsavo.ElementsHub.ControlPanel.Settings;

/// <summary>
/// The Control Panel's own preferences. A null language follows the first supported one.
/// </summary>
public sealed record ControlPanelSettings
{
    public string? Language { get; init; }
    public ThemePreference Theme { get; init; }
}

/// <summary>
/// Keeps <see cref="ControlPanelSettings"/> as a JSON file beside the hub's runtime directory.
/// </summary>
public sealed class SettingsStore(string path)
{
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    public static string DefaultPath => Path.Combine(
        Path.GetDirectoryName(HubRuntimeDirectory.DefaultPath) ?? AppContext.BaseDirectory,
        "control-panel-settings.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public ControlPanelSettings Load()
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ControlPanelSettings>(File.ReadAllText(path)) ?? new()
                : new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    public void Save(ControlPanelSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, _json));
    }
}
