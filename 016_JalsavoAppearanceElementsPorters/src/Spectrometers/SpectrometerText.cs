/*
 * Turns spectrometer text exports into a SpectrometerReading: the bytes are decoded into lines, a
 * dialect is chosen from header patterns, and that dialect's reader collects settings and
 * wavelength/sample pairs. Both public entry points go through Lines and then the private Detect,
 * and Read then dispatches on the returned label. The readers share Fields, Number and Pairs to
 * parse numeric rows. The only shared data is the read-only Zones table used for Ocean dates.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;

namespace Jalsavo.AppearanceElements.Porters.Devices.Spectrometers;

/// <summary>Text and dialect decisions shared by this porter.</summary>
public static partial class SpectrometerText
{
    /// <summary>
    /// These labels are returned by Detect, matched in Read's switch and stored as the first value
    /// of each reading, so they must stay distinct.
    /// </summary>
    public const string Avantes = "Avantes AvaSoft";
    public const string SpectraSuite = "Ocean SpectraSuite";
    public const string OceanView = "Ocean OceanView";
    public const string Craic = "CRAIC";
    public const string TwoColumn = "Two-column spectrum";

    /// <summary>
    /// A headerless file needs at least this many non-blank lines before it is accepted as a plain
    /// two-column spectrum.
    /// </summary>
    private const int MinimumTwoColumnRows = 50;
    /// <summary>
    /// Maps time-zone abbreviations to UTC offsets in hours, ignoring case; ParseOceanDate falls
    /// back to the local offset for any abbreviation not listed here.
    /// </summary>
    private static readonly Dictionary<string, double> Zones = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GMT"] = 0, ["UTC"] = 0, ["BST"] = 1, ["CET"] = 1, ["CEST"] = 2, ["EET"] = 2, ["EEST"] = 3,
        ["EST"] = -5, ["EDT"] = -4, ["CST"] = -6, ["CDT"] = -5, ["MST"] = -7, ["MDT"] = -6,
        ["PST"] = -8, ["PDT"] = -7,
    };

    /// <summary>
    /// Returns one of the dialect labels, or null when no dialect matches.
    /// </summary>
    public static string? Detect(byte[] data)
    {
        var lines = Lines(data);
        return Detect(lines);
    }

    /// <summary>
    /// The file name is used only for the reading's name, without its extension, and for the error
    /// message; an unrecognised file throws InvalidDataException.
    /// </summary>
    public static SpectrometerReading Read(byte[] data, string fileName)
    {
        var lines = Lines(data);
        var name = Path.GetFileNameWithoutExtension(fileName);
        return Detect(lines) switch
        {
            Avantes => ReadAvantes(lines, name),
            SpectraSuite or OceanView => ReadOcean(lines, name),
            Craic => ReadCraic(lines, name),
            TwoColumn => ReadTwoColumns(lines, name),
            _ => throw new InvalidDataException(fileName + " is no spectrometer text export.")
        };
    }

    /// <summary>
    /// A bare two-column file carries no settings, so every metadata value is null.
    /// </summary>
    private static SpectrometerReading ReadTwoColumns(IReadOnlyList<string> lines, string name)
    {
        var (wavelengths, samples) = Columns(Pairs(lines));
        return new SpectrometerReading(TwoColumn, name, null, null, null, null, null, null, null, wavelengths, samples);
    }

    /// <summary>
    /// The order of the checks matters because the two-column test, which scans the whole file, is
    /// the last resort; header checks look only at the first 40 lines, and CRAIC's SciMode line
    /// must fall within the first 5.
    /// </summary>
    private static string? Detect(IReadOnlyList<string> lines)
    {
        var head = lines.Take(40).ToList();
        if (head.Any(line => line.StartsWith("Integration time [ms]", StringComparison.OrdinalIgnoreCase))
            && head.Any(line => line.TrimStart().StartsWith("Wave", StringComparison.OrdinalIgnoreCase) && line.Contains(';')))
            return Avantes;

        var marker = head.FindIndex(IsOceanMarker);
        // SpectraSuite is chosen only when its name appears above the first marker line; otherwise
        // OceanView is assumed.
        if (marker >= 0)
            return head.Take(marker).Any(line => line.Contains("SpectraSuite", StringComparison.OrdinalIgnoreCase))
                ? SpectraSuite : OceanView;

        if (head.Take(5).Any(line => line.StartsWith("SciMode", StringComparison.OrdinalIgnoreCase)))
            return Craic;

        return IsTwoColumnSpectrum(lines) ? TwoColumn : null;
    }

    private static bool IsOceanMarker(string line)
        => line.Contains(">>>>>", StringComparison.Ordinal) && line.Contains("<<<<<", StringComparison.Ordinal);

    /// <summary>
    /// Any header line rejects the file, because every non-blank line must split into exactly two
    /// numbers; e.g. 50 rows running from 200 up to 1000 pass, while a first wavelength of 100 or a
    /// last one above 3000 fail.
    /// </summary>
    private static bool IsTwoColumnSpectrum(IReadOnlyList<string> lines)
    {
        var rows = lines.Where(line => line.Trim().Length > 0).ToList();
        if (rows.Count < MinimumTwoColumnRows) return false;

        var previous = double.NegativeInfinity;
        foreach (var row in rows)
        {
            var fields = Fields(row);
            // Requiring a strictly rising first column rejects duplicate or descending
            // wavelengths.
            if (fields is not { Length: 2 } || Number(fields[0]) is not { } wavelength || Number(fields[1]) is null || wavelength <= previous)
                return false;
            previous = wavelength;
        }

        return Number(Fields(rows[0])[0]) is >= 150 and <= 3000 && previous <= 3000;
    }

    /// <summary>
    /// The header is the first semicolon line starting with "Wave", and Detect has already
    /// guaranteed one exists. Samples come from the last column; e.g.
    /// "Wave;Dark;Reference;Reflectance" gives last = 3, Reflectance quantity and a dark flag of
    /// true.
    /// </summary>
    private static SpectrometerReading ReadAvantes(IReadOnlyList<string> lines, string name)
    {
        var header = lines.Select((line, index) => (line, index))
            .First(item => item.line.TrimStart().StartsWith("Wave", StringComparison.OrdinalIgnoreCase) && item.line.Contains(';')).index;
        var columns = lines[header].Split(';').Select(column => column.Trim()).ToArray();
        var last = columns.Length - 1;
        // With only two columns, or an unrecognised last label, the quantity defaults to
        // RawCounts.
        var quantity = columns.Length > 2 ? QuantityOf(columns[last]) ?? SpectrumQuantity.RawCounts : SpectrumQuantity.RawCounts;
        var dark = columns.Any(column => column.Equals("Dark", StringComparison.OrdinalIgnoreCase))
            && columns.Any(column => column.Equals("Reference", StringComparison.OrdinalIgnoreCase));
        var wavelengths = new List<double>();
        var samples = new List<double>();
        // Data rows that are too short or have non-numeric fields are skipped, so trailing blank
        // lines drop out.
        foreach (var line in lines.Skip(header + 1))
        {
            var fields = line.Split(';');
            if (fields.Length > last && Number(fields[0]) is { } wavelength && Number(fields[last]) is { } sample)
            {
                wavelengths.Add(wavelength);
                samples.Add(sample);
            }
        }

        return new SpectrometerReading(
            Avantes,
            name,
            Setting("Data measured with spectrometer", lines),
            null,
            Number(Setting("Integration time [ms]", lines)),
            Integer(Setting("Averaging Nr.", lines)),
            Integer(Setting("Smoothing Nr.", lines)),
            dark,
            quantity,
            wavelengths,
            samples);
    }

    /// <summary>
    /// Settings are the lines above the first marker, with keys recognised in English or Spanish;
    /// Read guarantees that the marker exists.
    /// </summary>
    private static SpectrometerReading ReadOcean(IReadOnlyList<string> lines, string name)
    {
        var all = lines.ToList();
        var marker = all.FindIndex(IsOceanMarker);
        var properties = all.Take(marker).ToList();
        var manufacturer = properties.Any(line => line.Contains("SpectraSuite", StringComparison.OrdinalIgnoreCase)) ? SpectraSuite : OceanView;
        string? serial = null;
        double? integration = null;
        int? averaging = null, boxcar = null;
        bool? dark = null, reference = null;
        DateTimeOffset? created = null;
        foreach (var line in properties)
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var key = line[..colon];
            var value = line[(colon + 1)..].Trim();
            // Strips a trailing parenthesised token, so "2000 (X1)" yields the number "2000" and
            // the serial "X1".
            var number = TrailingSerial().Replace(value, "").Trim();
            // The first trailing token found becomes the serial, but a later Spectrometer line can
            // overwrite it.
            serial ??= TrailingSerial().Match(value) is { Success: true } match ? match.Groups["serial"].Value : null;
            // Integration time is stored in milliseconds: a value of 100000 usec becomes 100, and
            // 0.1 (sec) becomes 100.
            if (key.Contains("usec", StringComparison.OrdinalIgnoreCase) && Number(number) is { } microseconds)
                integration = microseconds / 1000;
            else if (key.Contains("(sec)", StringComparison.OrdinalIgnoreCase) && Number(number) is { } seconds)
                integration = seconds * 1000;
            else if (key.StartsWith("Spectrometer", StringComparison.OrdinalIgnoreCase) && !key.Contains("Present", StringComparison.OrdinalIgnoreCase))
                serial = number.Length > 0 ? number : serial;
            else if (Contains(key, "Averag", "Promedio") && Integer(number) is { } mean)
                averaging = mean;
            else if (Contains(key, "Boxcar", "Alisar") && Integer(number) is { } width)
                boxcar = width;
            else if (Contains(key, "Dark Spectrum", "Oscuro Del Espectro"))
                dark = YesNo(number);
            else if (Contains(key, "Reference Spectrum", "Referencia de Presente"))
                reference = YesNo(number);
            else if (Contains(key, "Date", "Fecha") && key.Trim().Length <= 6)
                created = ParseOceanDate(value);
        }
        // Data rows run from the first marker up to the next marker or the end of the file.
        var rows = all.Skip(marker + 1).TakeWhile(line => !IsOceanMarker(line));
        // The combined flag is false if either setting is explicitly no, true only if both are
        // yes, and null otherwise.
        bool? extra = dark is false || reference is false ? false : dark is true && reference is true ? true : null;
        var (wavelengths, samples) = Columns(Pairs(rows));
        return new SpectrometerReading(manufacturer, name, serial, created, integration, averaging, boxcar, extra, null, wavelengths, samples);
    }

    /// <summary>
    /// Positions are taken relative to the SciMode line: two lines above hold the serial and the
    /// line just above holds the quantity label. If SciMode is the very first line, both are null.
    /// </summary>
    private static SpectrometerReading ReadCraic(IReadOnlyList<string> lines, string name)
    {
        var all = lines.ToList();
        var measurement = all.FindIndex(line => line.StartsWith("SciMode", StringComparison.OrdinalIgnoreCase));
        var serial = measurement > 1 ? all[measurement - 2].Trim() : null;
        var quantity = measurement <= 0 ? null : QuantityOf(all[measurement - 1].Trim());
        var setting = all[measurement];
        // The SciMode line carries the integration time ("IT1=… ms"), the scan count ("NS1=…") and
        // a trailing parenthesised date, which is parsed as en-US local time.
        var integration = CraicSetting().Match(setting) is { Success: true } time
            ? Number(time.Groups["ms"].Value) : null;
        var count = CraicScans().Match(setting) is { Success: true } avg ? Integer(avg.Groups["n"].Value) : null;
        var filed = CraicDate().Match(setting) is { Success: true } date
            && DateTime.TryParse(date.Groups["date"].Value, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.AssumeLocal, out var local)
                ? new DateTimeOffset(local) : (DateTimeOffset?)null;
        // Every line after the settings line is a candidate data row.
        var (wavelengths, samples) = Columns(Pairs(all.Skip(measurement + 1)));
        return new SpectrometerReading(Craic, name, serial, filed, integration, count, null, null, quantity, wavelengths, samples);
    }

    private static (IReadOnlyList<double> Wavelengths, IReadOnlyList<double> Samples) Columns(IEnumerable<(double Wavelength, double Sample)> pairs)
    {
        // The pairs are materialised once so the sequence is enumerated only a single time.
        var values = pairs.ToList();
        return (values.Select(pair => pair.Wavelength).ToList(), values.Select(pair => pair.Sample).ToList());
    }

    /// <summary>
    /// Yields lazily; extra fields are ignored, and lines whose first two fields are not both
    /// numbers are skipped.
    /// </summary>
    private static IEnumerable<(double Wavelength, double Sample)> Pairs(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            var fields = Fields(line);
            if (fields is { Length: >= 2 } && Number(fields[0]) is { } x && Number(fields[1]) is { } y)
                yield return (x, y);
        }
    }

    /// <summary>
    /// Tabs and semicolons are tried first; if they give one field or none, whitespace splitting is
    /// used, so "400.5 0.12" still gives two fields.
    /// </summary>
    private static string[] Fields(string line)
    {
        var fields = line.Split(['\t', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return fields.Length > 1 ? fields : line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Matches by prefix, ignoring case, so "Reflectance [%]" gives Reflectance; any unknown label
    /// gives null.
    /// </summary>
    private static SpectrumQuantity? QuantityOf(string label)
    {
        var value = label.ToLowerInvariant();
        return value.StartsWith("reflect", StringComparison.Ordinal) ? SpectrumQuantity.Reflectance
            : value.StartsWith("transm", StringComparison.Ordinal) ? SpectrumQuantity.Transmittance
            : value.StartsWith("absorb", StringComparison.Ordinal) ? SpectrumQuantity.Absorbance
            : value.StartsWith("irrad", StringComparison.Ordinal) ? SpectrumQuantity.Irradiance
            : value.StartsWith("sample", StringComparison.Ordinal)
                || value.StartsWith("scope", StringComparison.Ordinal) || value.StartsWith("count", StringComparison.Ordinal)
                    ? SpectrumQuantity.RawCounts : null;
    }

    private static bool Contains(string key, params string[] words)
        => words.Any(word => key.Contains(word, StringComparison.OrdinalIgnoreCase));

    private static bool? YesNo(string value) => value.Trim().ToLowerInvariant() switch
    {
        "yes" or "sí" or "si" or "ja" or "true" => true,
        "no" or "nein" or "false" => false,
        _ => null
    };

    /// <summary>
    /// A comma is read as a decimal point only when there is no dot, so "1,5" gives 1.5, while
    /// "1,234.5" fails to parse and gives null; NaN and infinities also give null.
    /// </summary>
    public static double? Number(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = text.Trim();
        if (value.Contains(',') && !value.Contains('.')) value = value.Replace(',', '.');
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number : null;
    }

    /// <summary>
    /// Fractional values are rejected: "3.0" gives 3, but "2.5" gives null.
    /// </summary>
    private static int? Integer(string? text) => Number(text) is { } value && value == Math.Floor(value) && Math.Abs(value) < int.MaxValue
        ? (int)value : null;

    /// <summary>
    /// Expects six space-separated parts in the order weekday, month, day, time, zone, year, and
    /// reorders them for the exact format; e.g. a zone of CET gives an offset of +01:00.
    /// </summary>
    private static DateTimeOffset? ParseOceanDate(string value)
    {
        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 6) return null;
        var text = $"{parts[1]} {parts[2]} {parts[5]} {parts[3]}";
        if (!DateTime.TryParseExact(text, "MMM d yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
            return null;
        return Zones.TryGetValue(parts[4], out var offset) ? new DateTimeOffset(local, TimeSpan.FromHours(offset)) : new DateTimeOffset(local);
    }

    /// <summary>
    /// The strict UTF-8 decoder throws on invalid bytes, and Latin-1 then maps each byte to one
    /// character. A leading byte-order mark survives decoding and is trimmed, and empty lines are
    /// kept.
    /// </summary>
    private static IReadOnlyList<string> Lines(byte[] data)
    {
        string text;
        try
        {
            text = new UTF8Encoding(false, true).GetString(data);
        }
        catch (DecoderFallbackException exception)
        {
            Log.Information(exception, "Spectrometer text is not UTF-8; decoding as Latin-1.");
            text = Encoding.Latin1.GetString(data);
        }
        // "\r\n" is listed first so that a CRLF pair counts as a single break.
        return text.TrimStart('\uFEFF').Split(["\r\n", "\n", "\r"], StringSplitOptions.None);
    }

    /// <summary>
    /// Returns the trimmed text after the first colon of the first line starting with the key, or
    /// the whole trimmed line when there is no colon, or null when no line matches.
    /// </summary>
    private static string? Setting(string key, IReadOnlyList<string> lines)
    {
        var line = lines.FirstOrDefault(candidate => candidate.StartsWith(key, StringComparison.OrdinalIgnoreCase));
        return line is null ? null : line[(line.IndexOf(':') + 1)..].Trim();
    }

    /// <summary>
    /// Matches a parenthesised token without spaces at the very end of a value.
    /// </summary>
    [GeneratedRegex(@"\((?<serial>[^()\s]+)\)\s*$")]
    private static partial Regex TrailingSerial();

    /// <summary>
    /// Captures the digits, dots and commas after IT1=; Number then handles a decimal comma.
    /// </summary>
    [GeneratedRegex("IT1=(?<ms>[\\d.,]+)\\s*ms", RegexOptions.IgnoreCase)]
    private static partial Regex CraicSetting();

    [GeneratedRegex(@"NS1=(?<n>\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex CraicScans();

    /// <summary>
    /// Captures the last parenthesised group at the end of the line, which may contain spaces.
    /// </summary>
    [GeneratedRegex(@"\((?<date>[^()]+)\)\s*$")]
    private static partial Regex CraicDate();
}
