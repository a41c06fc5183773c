using System.Reflection;

namespace Jalsavo.Vault.PdfReporting.Helpers;

/// <summary>
/// Reads files embedded under the library's Assets resource folder (paths mirror the on-disk layout,
/// e.g. "Sections/cover.sbn.html" -> "Jalsavo.Vault.PdfReporting.Assets.Sections.cover.sbn.html").
/// </summary>
internal static class EmbeddedAssets
{
    private static readonly Assembly Assembly = typeof(EmbeddedAssets).Assembly;

    /// <summary>
    /// Throws InvalidOperationException when the resource is absent; call Exists first for optional
    /// assets.
    /// </summary>
    public static string ReadText(string path)
    {
        // Slashes become dots, so "Sections/a.sbn.html" maps to
        // "Jalsavo.Vault.PdfReporting.Assets.Sections.a.sbn.html".
        string resourceName = ToResourceName(path);
        using Stream stream = Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded asset '{resourceName}' not found.");
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Checks resource metadata only, without opening a stream.
    /// </summary>
    public static bool Exists(string path) => Assembly.GetManifestResourceInfo(ToResourceName(path)) is not null;

    private static string ToResourceName(string path) =>
        "Jalsavo.Vault.PdfReporting.Assets." + path.Replace('/', '.');
}
