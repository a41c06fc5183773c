/*
 * Holds the typed file list from a Specim acquisition manifest and looks up its capture and
 * metadata paths. LooksLikeManifest is a cheap text check on the first bytes of a file.
 * ParseManifest reads the root's file elements into Files, and Find, Capture and Metadata then
 * select paths from that list. ParseMetadata separately flattens a metadata XML document into a
 * case-insensitive field dictionary.
 */
using System.Text;
using System.Xml.Linq;

namespace Jalsavo.AppearanceElements.Porters.Devices.Envi;

/// <summary>
/// Specim stores each cube as an ENVI header/payload pair. This reader follows the manifest when a
/// Specim acquisition session provides one.
/// </summary>
public sealed class SpecimDataset
{
    public required IReadOnlyList<(string Type, string Path)> Files { get; init; }

    /// <summary>
    /// Returns the first entry whose type matches exactly and whose path ends in the given
    /// extension, ignoring case. When nothing matches, the default tuple's null Path is returned.
    /// </summary>
    public string? Find(string type, string extension) =>
        Files.FirstOrDefault(file => file.Type.Equals(type, StringComparison.OrdinalIgnoreCase)
            && file.Path.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase)).Path;

    /// <summary>
    /// A "raw" entry takes precedence over a "capture" entry with the same extension.
    /// </summary>
    public string? Capture(string extension) => Find("raw", extension) ?? Find("capture", extension);

    public string? Metadata => Find("metadata", "xml") ?? Find("properties", "xml");

    public static bool LooksLikeManifest(ReadOnlySpan<byte> data)
    {
        // Only the first 2048 bytes are decoded, so the markers must appear near the start of the
        // file.
        string text = Encoding.UTF8.GetString(data[..Math.Min(data.Length, 2048)]);
        return text.Contains("<manifest", StringComparison.Ordinal)
            && text.Contains("<file", StringComparison.Ordinal)
            && (text.Contains("darkref", StringComparison.OrdinalIgnoreCase)
                || text.Contains(".hdr", StringComparison.OrdinalIgnoreCase));
    }

    public static SpecimDataset ParseManifest(byte[] data)
    {
        using MemoryStream stream = new(data);
        XDocument document = XDocument.Load(stream);
        // Only the root's direct file children are read. A missing type attribute becomes an empty
        // string, backslashes become forward slashes, and entries with blank paths are dropped.
        List<(string, string)>? files = document.Root?
            .Elements("file")
            .Select(element => (Type: (string?)element.Attribute("type") ?? "", Path: element.Value.Trim().Replace('\\', '/')))
            .Where(file => file.Path.Length > 0)
            .ToList();
        return new SpecimDataset { Files = files ?? [] };
    }

    /// <summary>Reads the Specim measurement metadata as a flat field dictionary (case-insensitive).</summary>
    public static Dictionary<string, string> ParseMetadata(byte[] data)
    {
        using MemoryStream stream = new(data);
        XDocument document = XDocument.Load(stream);
        Dictionary<string, string> fields = new(StringComparer.OrdinalIgnoreCase);
        // Key elements are read at any depth. Underscores in field names become spaces, and
        // because TryAdd ignores case, the first of two names like "A_b" and "a b" wins.
        foreach (XElement key in document.Descendants("key"))
        {
            string? name = ((string?)key.Attribute("field"))?.Trim();
            string value = key.Value.Trim();
            if (!string.IsNullOrEmpty(name) && value.Length > 0)
            {
                fields.TryAdd(name.Replace('_', ' '), value);
            }
        }

        return fields;
    }
}
