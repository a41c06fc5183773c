using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Avalonia;

namespace Jalsavo.ElementsHub.ControlPanel.Localization;

/// <summary>
/// A language the Control Panel is translated into; the name is what the language list shows.
/// </summary>
public sealed record LanguageOption(string Code, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// The Control Panel's strings. The current language's strings are also application resources,
/// so XAML takes them as DynamicResource and follows a change of language at once.
/// </summary>
public static class Loc
{
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> _tables = [];

    /// <summary>
    /// The first language is the fallback for an unknown code and for a missing key.
    /// </summary>
    public static IReadOnlyList<LanguageOption> Languages { get; } = [new("en", "English"), new("de", "Deutsch")];

    public static string Current { get; private set; } = "en";

    public static event Action? LanguageChanged;

    public static void Apply(Application application, string? code)
    {
        Current = Languages.Any(l => l.Code == code) ? code! : Languages[0].Code;
        CultureInfo.CurrentUICulture = new CultureInfo(Current);

        foreach (var (key, text) in Table(Current))
            application.Resources[key] = text;

        LanguageChanged?.Invoke();
    }

    public static string T(string key) =>
        Table(Current).TryGetValue(key, out string? text) || Table(Languages[0].Code).TryGetValue(key, out text) ? text : key;

    public static string F(string key, params object?[] args) => string.Format(CultureInfo.CurrentCulture, T(key), args);

    private static IReadOnlyDictionary<string, string> Table(string code)
    {
        lock (_tables)
        {
            if (!_tables.TryGetValue(code, out var table))
            {
                using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"Strings.{code}.json");
                _tables[code] = table = stream is null ? new Dictionary<string, string>() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
            }

            return table;
        }
    }
}
