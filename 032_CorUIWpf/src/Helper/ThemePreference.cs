using System.IO;

namespace CorUI.Wpf.Helper;

/// <summary>
/// The page's last theme choice ("light", "dark" or "system"), kept beside the window bounds so
/// the native chrome starts in the right colours before the page has loaded.
/// </summary>
internal static class ThemePreference
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CorUI",
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "host",
        "theme.txt");

    public static string Load()
    {
        try
        {
            return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : "system";
        }
        catch (IOException)
        {
            return "system";
        }
    }

    public static void Save(string mode)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, mode);
        }
        catch (IOException)
        {
        }
    }
}
