using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Zalralix.NativeCore.Helper;

/// <summary>
/// Classifies a raw CSV cell into the most specific <see cref="Schema.DataTypes"/> it is
/// unambiguously. Values are parsed once, up front, so cells are stored as properly typed
/// values rather than strings.
///
/// Cells with a leading zero in the integer part - e.g. "0022", which denotes an ID - are
/// never treated as numbers; they are kept verbatim as <see cref="Schema.DataTypes.String"/>.
/// </summary>
public static class CsvTypeParser
{
    // "0,38" - a comma decimal mark, optionally with '.' grouping as in "1.234,56". Forms such
    // as "1,234.5" are rejected: which separator groups and which decimals can't be worked out
    // without locale context, and a misparse stores a silently wrong number.
    private static readonly NumberFormatInfo CommaDecimalFormat = new NumberFormatInfo
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = ".",
    };

    /// <summary>
    /// Matches only well-formed grouping, e.g. "1.234,56"; "12.34,5" fails because groups must be
    /// exactly three digits.
    /// </summary>
    private static readonly Regex GroupedCommaDecimal = new Regex(
        @"^\s*[+-]?\d{1,3}(\.\d{3})+,\d+\s*$", RegexOptions.Compiled);

    private static readonly Regex Exponent =
        new Regex(@"[eE]([+-]?\d+)\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Parses <paramref name="raw"/>. Returns null if it is empty; otherwise a typed value:
    /// <see cref="Schema.DataTypes.String"/> for non-numbers (including zero-padded IDs),
    /// <see cref="Schema.DataTypes.Decimal"/> for numbers, or
    /// <see cref="Schema.DataTypes.Boolean"/> for booleans.
    /// </summary>
    public static ParsedCsvValue? ParseValue(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // IDs, part numbers, serial numbers: never read as numbers.
        if (HasLeadingZeroIntegerPart(raw))
            return new ParsedCsvValue(raw, Schema.DataTypes.String);

        // Runs before the Int check, so an integer cell such as "42" is always stored as a double
        // Number; the Int branch is reached only by text double rejects.
        double d;
        // Invariant first, so a de-DE device can't reinterpret a '.' as a thousands separator and ship a number 100x off.
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && double.IsFinite(d))
            return new ParsedCsvValue(d, Schema.DataTypes.Decimal, FractionDigits(raw));

        bool b;
        // bool.TryParse accepts "true"/"false" in any case and with surrounding whitespace, but
        // not "1", "yes" or "0".
        if (bool.TryParse(raw, out b))
            return new ParsedCsvValue(b, Schema.DataTypes.Boolean);

        int i;
        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
            return new ParsedCsvValue(i, Schema.DataTypes.Integer);

        decimal m;
        if (decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out m))
            return new ParsedCsvValue(m, Schema.DataTypes.Decimal, FractionDigits(raw));

        // '0,38' means 0.38.
        double lt;
        // Without AllowThousands a '.' is rejected here, so "1.234,5" is left for the grouped
        // check below.
        if (double.TryParse(raw, NumberStyles.Float, CommaDecimalFormat, out lt) && double.IsFinite(lt))
            return new ParsedCsvValue(lt, Schema.DataTypes.Decimal, FractionDigits(raw));

        double dt;
        if (GroupedCommaDecimal.IsMatch(raw) && double.TryParse(raw,
            NumberStyles.Float | NumberStyles.AllowThousands, CommaDecimalFormat, out dt) && double.IsFinite(dt))
            return new ParsedCsvValue(dt, Schema.DataTypes.Decimal, FractionDigits(raw));

        return new ParsedCsvValue(raw, Schema.DataTypes.String);
    }

    /// <summary>True for "0022", "007", "-012" - a zero-padded integer part.</summary>
    private static bool HasLeadingZeroIntegerPart(string raw)
    {
        string s = raw.Trim();
        if (s.Length > 0 && (s[0] == '+' || s[0] == '-')) s = s.Substring(1);

        int sep = s.IndexOfAny(new[] { '.', ',' });
        string integer = sep < 0 ? s : s.Substring(0, sep);

        // A single "0" and decimals such as "0.5" or "0,38" stay numeric; only two or more integer
        // digits starting with '0' count, e.g. "0022".
        return integer.Length > 1 && integer[0] == '0' && integer.All(char.IsDigit);
    }

    private static int FractionDigits(string raw)
    {
        // Scientific notation ('1.5e-7', '5E6') comes off first and shifts the fraction digits by the exponent.
        var exp = Exponent.Match(raw);
        // "1.5e-7" gives 1 - (-7) = 8 digits; "5E6" gives 0 - 6, clamped to 0. The result is
        // limited to 0..15.
        if (exp != null && exp.Success)
            return System.Math.Clamp(FractionDigits(raw.Substring(0, exp.Index)) - int.Parse(exp.Groups[1].Value, CultureInfo.InvariantCulture), 0, 15);

        // The last '.' or ',' is taken as the decimal mark, so "1.234,56" gives 2; a grouped
        // integer like "1,234" would count its group as 3 fraction digits.
        int sep = raw.LastIndexOfAny(new[] { '.', ',' });
        if (sep < 0) return 0;
        int count = 0;
        for (int i = sep + 1; i < raw.Length && char.IsDigit(raw[i]); i++) count++;
        return count;
    }
}

/// <summary>A raw CSV cell parsed into the most specific type it unambiguously is.</summary>
public record ParsedCsvValue(
    object Value, 
    Schema.DataTypes DataType,
    int? MaxDecimalPlaces = null); // fraction digits for numbers; null otherwise
