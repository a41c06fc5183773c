/*
 * Parses the text header of an ENVI cube into its raw fields and the typed values the decoder
 * needs. ReadFields first collects every "key = value" pair, joining braced values across lines.
 * Parse then converts the fields it knows, using defaults for missing ones, and rejects a header
 * whose dimensions or data type cannot describe a cube. LooksLikeEnviHeader is a cheap check of
 * the leading bytes.
 */
using System.Globalization;

namespace Jalsavo.AppearanceElements.Porters.Devices.Envi;

/// <summary>
/// The header of an ENVI cube, either around a reflectance file or a raw capture.
/// </summary>
public sealed class EnviHeader
{
    public required IReadOnlyDictionary<string, string> Fields { get; init; }
    public int Samples { get; init; }
    public int Lines { get; init; }
    public int Bands { get; init; }
    public long HeaderOffset { get; init; }
    public int DataType { get; init; }
    public bool BigEndian { get; init; }
    public EnviInterleave Interleave { get; init; }
    public double[] Wavelengths { get; init; } = [];
    public int[] DefaultBands { get; init; } = [];

    /// <summary>Any field of the header by name, spelled as ENVI writes it.</summary>
    public string? this[string key] => Fields.TryGetValue(key, out var value) ? value : null;

    public string? SensorType => this["sensor type"];

    /// <summary>
    /// Gives 0 for a data type BytesPer does not know, and Parse rejects such headers.
    /// </summary>
    public int BytesPerValue => BytesPer(DataType);

    /// <summary>
    /// The size the cube is described to have, so a part of a file does not pass as the whole.
    /// </summary>
    public long ExpectedDataLength =>
        HeaderOffset + (long)Samples * Lines * Bands * BytesPerValue;

    /// <summary>
    /// Whether the bytes are an ENVI header at all.
    /// </summary>
    public static bool LooksLikeEnviHeader(ReadOnlySpan<byte> data)
    {
        // The UTF-8 byte order mark is three bytes long. It and any leading spaces, tabs or line
        // breaks are skipped before looking for the word "ENVI".
        if (data.StartsWith("\uFEFF"u8))
            data = data[3..];
        return data.TrimStart(" \t\r\n"u8).StartsWith("ENVI"u8);
    }

    public static EnviHeader Parse(byte[] data) => Parse(System.Text.Encoding.UTF8.GetString(data));

    public static EnviHeader Parse(string text)
    {
        var fields = ReadFields(text);

        // A missing or non-integer field yields the fallback. Every caller below passes 0, which
        // makes the checks after construction throw for missing dimensions or data type.
        int Integer(string key, int fallback) =>
            fields.TryGetValue(key, out var value)
            && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                ? number
                : fallback;

        var header = new EnviHeader
        {
            Fields = fields,
            Samples = Integer("samples", 0),
            Lines = Integer("lines", 0),
            Bands = Integer("bands", 0),
            HeaderOffset = Integer("header offset", 0),
            DataType = Integer("data type", 0),
            BigEndian = Integer("byte order", 0) == 1,
            Interleave = (fields.GetValueOrDefault("interleave") ?? "bsq").Trim().ToLowerInvariant() switch
            {
                "bil" => EnviInterleave.Bil,
                "bip" => EnviInterleave.Bip,
                _ => EnviInterleave.Bsq,
            },
            Wavelengths = Numbers(fields.GetValueOrDefault("wavelength")),
            DefaultBands = Numbers(fields.GetValueOrDefault("default bands")).Select(value => (int)Math.Round(value)).ToArray(),
        };

        if (header.Samples <= 0 || header.Lines <= 0 || header.Bands <= 0)
            throw new FormatException(
                $"ENVI header without valid dimensions (samples {header.Samples}, lines {header.Lines}, bands {header.Bands}).");

        if (BytesPer(header.DataType) == 0)
            throw new FormatException($"ENVI data type {header.DataType} is not supported.");

        return header;
    }

    /// <summary>The width of one value, by the data types ENVI defines.</summary>
    public static int BytesPer(int dataType) => dataType switch
    {
        1 => 1,
        2 or 12 => 2,
        3 or 4 or 13 => 4,
        5 or 14 or 15 => 8,
        _ => 0,
    };

    /// <summary>
    /// Fields may run over several lines between braces.
    /// </summary>
    private static Dictionary<string, string> ReadFields(string text)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys are matched without regard to case, and a later field with the same key replaces
        // the earlier one.
        var lines = text.Replace("\r\n", "\n").Split('\n');

        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            var separator = line.IndexOf('=');
            // Lines without '=' or starting with it, such as the opening "ENVI" line, are skipped.
            if (separator <= 0)
                continue;

            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();

            if (value.StartsWith('{'))
            {
                var builder = new System.Text.StringBuilder(value);
                // A braced value takes the following lines until one of them holds a '}', and the
                // text between the leading brace and the last '}' is kept, so "{400.1," followed
                // by "401.3}" gives "400.1,\n401.3". Without a closing brace the value runs to the
                // end of the text.
                while (!builder.ToString().Contains('}') && index + 1 < lines.Length)
                    builder.Append('\n').Append(lines[++index].Trim());

                var whole = builder.ToString();
                var end = whole.LastIndexOf('}');
                value = whole[1..(end < 0 ? whole.Length : end)].Trim();
            }

            fields[key] = value;
        }

        return fields;
    }

    /// <summary>
    /// Splits on commas, line breaks, spaces and tabs. Tokens that don't parse as finite numbers
    /// are dropped, so the entries after them move up one position.
    /// </summary>
    private static double[] Numbers(string? list) => string.IsNullOrWhiteSpace(list)
        ? []
        : list.Split(new[] { ',', '\n', ' ', '\t' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number
                : double.NaN)
            .Where(double.IsFinite)
            .ToArray();
}
