using System.Globalization;
using Jalsavo.SeltaVex.Resources;

namespace Jalsavo.SeltaVex.Services.Localization;

/// <summary>
/// Resource text for code without an injected <see cref="ILocalizationService"/> (system checks, actions, hosts).
/// Texts fetched while a <see cref="Recorder"/> is active are remembered, so a message built from them can be
/// rendered again in another culture.
/// </summary>
public static class RText
{
    private static ILocalizationService? service;
    private static readonly AsyncLocal<Recorder?> activeRecorder = new();

    /// <summary>
    /// The service texts come from; the base library's own resources until <see cref="Configure"/> is called.
    /// </summary>
    private static ILocalizationService Service => service ??= new ResourceManagerLocalizationService(RilNetBaseText.ResourceManager);

    /// <summary>
    /// Sets the localization service to take texts from.
    /// </summary>
    public static void Configure(ILocalizationService localizationService) => service = localizationService;

    /// <summary>
    /// The text of <paramref name="key"/> in the current culture, formatted with <paramref name="args"/>;
    /// a missing key gives the key itself, formatted.
    /// </summary>
    public static string Get(string key, params object[] args)
        => Resolve(key, args) ?? Record(key, args, SafeFormat(key, args));

    /// <summary>
    /// The text of <paramref name="key"/>, or <paramref name="fallback"/> when no resource has the key.
    /// </summary>
    public static string GetOr(string key, string fallback, params object[] args)
        => Resolve(key, args) ?? fallback;

    /// <summary>
    /// Records every text fetched on this flow into <paramref name="recorder"/> until disposed.
    /// </summary>
    public static IDisposable Record(Recorder recorder)
    {
        var previous = activeRecorder.Value;
        activeRecorder.Value = recorder;
        return new Scope(() => activeRecorder.Value = previous);
    }

    /// <summary>
    /// Renders <paramref name="message"/> in <paramref name="culture"/>: each recorded text in it is replaced by
    /// the same key's text in that culture. Text that was not recorded stays as it is.
    /// </summary>
    public static string Render(string message, Recorder? recorder, CultureInfo culture)
    {
        if (string.IsNullOrEmpty(message) || recorder == null)
            return message;

        var entries = recorder.Snapshot();
        if (entries.Count == 0)
            return message;

        var uiCulture = CultureInfo.CurrentUICulture;
        var currentCulture = CultureInfo.CurrentCulture;
        var previous = activeRecorder.Value;
        try
        {
            activeRecorder.Value = null;
            CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture = culture;
            // longest first, so a text contained in another is not replaced inside it
            foreach (var entry in entries.OrderByDescending(e => e.Text.Length))
            {
                var rendered = Lookup(entry.Key, entry.Args) ?? SafeFormat(entry.Key, entry.Args);
                if (rendered != entry.Text)
                    message = message.Replace(entry.Text, rendered, StringComparison.Ordinal);
            }
            return message;
        }
        finally
        {
            activeRecorder.Value = previous;
            CultureInfo.CurrentUICulture = uiCulture;
            CultureInfo.CurrentCulture = currentCulture;
        }
    }

    private static string? Resolve(string key, object[] args)
    {
        var text = Lookup(key, args);
        return text == null ? null : Record(key, args, text);
    }

    private static string? Lookup(string key, object[] args)
        => args.Length == 0 ? Service.GetStringFromKey(key) : Service.GetStringFromKey(key, args);

    private static string Record(string key, object[] args, string text)
    {
        if (text.Length > 0)
            activeRecorder.Value?.Add(text, key, args);
        return text;
    }

    private static string SafeFormat(string format, object[] args)
    {
        if (args.Length == 0)
            return format;
        try
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            return format;
        }
    }

    /// <summary>
    /// Collects the texts fetched while it is recording.
    /// </summary>
    public sealed class Recorder
    {
        private readonly List<(string Text, string Key, object[] Args)> entries = [];

        internal void Add(string text, string key, object[] args)
        {
            lock (entries)
                entries.Add((text, key, args));
        }

        internal List<(string Text, string Key, object[] Args)> Snapshot()
        {
            lock (entries)
                return [.. entries];
        }
    }

    private sealed class Scope(Action onDispose) : IDisposable
    {
        public void Dispose() => onDispose();
    }
}
