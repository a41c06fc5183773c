// Stand-in for InfiniLore.Lucide (not served): reads the embedded lucide-static SVGs and sizes them.
using System.Collections.Concurrent;

namespace InfiniLore.Lucide.Icons;

public static class LucideSvg
{
    private static readonly ConcurrentDictionary<string, string?> Cache = new();

    public static string Render(string? name, int size, string? cssClass)
    {
        var svg = Cache.GetOrAdd(name ?? "", Load);
        if (svg is null) return "";
        return svg
            .Replace("width=\"24\"", $"width=\"{size}\"")
            .Replace("height=\"24\"", $"height=\"{size}\"")
            .Replace($"class=\"lucide lucide-{name}\"", $"class=\"lucide lucide-{name} {cssClass}\"");
    }

    private static string? Load(string name)
    {
        using var stream = typeof(LucideSvg).Assembly.GetManifestResourceStream($"lucide/{name}.svg");
        if (stream is null) return null;
        var text = new StreamReader(stream).ReadToEnd();
        return text[text.IndexOf("<svg", StringComparison.Ordinal)..];
    }
}
