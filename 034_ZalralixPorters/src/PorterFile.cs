using System.Globalization;
using System.Text;

namespace Zalralix.Porters;

/// <summary>
/// File content the host has already read. A porter never opens files itself.
/// </summary>
public sealed class PorterFile
{
    /// <summary>
    /// Reads a file next to this one by relative path; null means the host offers no siblings, and
    /// Sibling then returns null.
    /// </summary>
    private readonly Func<string, byte[]>? _sibling;
    private string? _text;
    private string[]? _lines;

    public PorterFile(string name, byte[] bytes, Func<string, byte[]>? sibling = null)
    {
        Name = name;
        Bytes = bytes;
        _sibling = sibling;
    }

    /// <summary>The file name as the user chose it.</summary>
    public string Name { get; }

    /// <summary>
    /// Lower-cased with its leading dot, so ".CSV" and ".csv" compare equal; empty when the name
    /// has no extension.
    /// </summary>
    public string Extension => Path.GetExtension(Name).ToLowerInvariant();

    /// <summary>The file content, exactly as read.</summary>
    public byte[] Bytes { get; }

    /// <summary>
    /// The file content as text. A UTF byte order mark decides the encoding; without one the data must
    /// decode as UTF-8, and if it does not, as Latin-1.
    /// </summary>
    public string Text => _text ??= Decode(Bytes);

    /// <summary>The file's lines, split on CRLF, LF and CR.</summary>
    public IReadOnlyList<string> Lines => _lines ??= Text.Split(["\r\n", "\n", "\r"], StringSplitOptions.None);

    /// <summary>
    /// Skips any byte order mark character left in the decoded text so a prefix check still matches
    /// at the start.
    /// </summary>
    public bool StartsWith(string text, StringComparison comparison = StringComparison.Ordinal) =>
        Text.TrimStart('\uFEFF').StartsWith(text, comparison);

    /// <summary>
    /// A file next to this one, read by the host; null when the host gives none.
    /// </summary>
    public byte[]? Sibling(string relativePath) => _sibling?.Invoke(relativePath);

    /// <summary>A number with either a point or a comma as its decimal separator.</summary>
    public static double? Number(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var trimmed = text.Trim();
        // Invariant culture first, so "1,5" fails here and is retried below as 1.5; "1e3" parses
        // as 1000 because of NumberStyles.Float.
        if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return value;
        // Every comma becomes a point, so a value with a thousands separator such as "1,234.5"
        // turns into "1.234.5" and gives null.
        return double.TryParse(trimmed.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : null;
    }

    private static string Decode(byte[] bytes)
    {
        // Each BOM is stripped before decoding, so Text never starts with U+FEFF when a BOM was in
        // the bytes.
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        if (bytes is [0xFF, 0xFE, ..]) return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes is [0xFE, 0xFF, ..]) return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);

        try
        {
            // Strict decoding throws on invalid bytes instead of substituting replacement
            // characters, which is what triggers the Latin-1 fallback.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this never fails and Text always has a
            // value.
            return Encoding.Latin1.GetString(bytes);
        }
    }
}
