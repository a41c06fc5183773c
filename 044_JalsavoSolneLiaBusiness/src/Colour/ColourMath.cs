namespace Jalsavo.SolneLia.Business.Colour;

/// <summary>
/// A colour on the Hunter L a b scale. The lightness ordinate is 100 times <c>sqrt(Y / Yn)</c>.
/// </summary>
/// <param name="L">Lightness.</param>
/// <param name="A">Redness (positive) against greenness (negative).</param>
/// <param name="B">Yellowness (positive) against blueness (negative).</param>
public record HunterLab(double L, double A, double B)
{
    /// <summary>
    /// Computes the colour of a tristimulus value against a reference white.
    /// </summary>
    /// <param name="x">The tristimulus X of the colour.</param>
    /// <param name="y">The tristimulus Y of the colour.</param>
    /// <param name="z">The tristimulus Z of the colour.</param>
    /// <param name="xn">The X tristimulus of the white point.</param>
    /// <param name="yn">The Y tristimulus of the white point.</param>
    /// <param name="zn">The Z tristimulus of the white point.</param>
    public static HunterLab FromXyz(double x, double y, double z, double xn, double yn, double zn)
    {
        var ratio = y / yn;
        // A zero, negative or NaN lightness ratio would divide by a zero root or take the root of
        // a negative number, so such colours are taken as black.
        if (!(ratio > 0d)) return new HunterLab(0d, 0d, 0d);

        var root = Math.Sqrt(ratio);
        // The a and b coefficients scale with the white point, so they suit any illuminant and not
        // just one fixed white.
        var a = 0.8836598666935973d * (xn + yn);
        var b = 0.3209389757461831d * (yn + zn);
        // For a perfect white, where x = xn, y = yn and z = zn, the ratio is 1 and both chromatic
        // terms are 0, so the result is (100, 0, 0).
        return new HunterLab(100d * root, a * (x / xn - ratio) / root, b * (ratio - z / zn) / root);
    }
}

/// <summary>
/// A colour on the CIE L* a* b* scale.
/// </summary>
/// <param name="L">Lightness, 0 to 100.</param>
/// <param name="A">Redness (positive) against greenness (negative).</param>
/// <param name="B">Yellowness (positive) against blueness (negative).</param>
public record CieLab(double L, double A, double B)
{
    /// <summary>
    /// Computes the colour of a tristimulus value against a reference white.
    /// </summary>
    /// <param name="x">The tristimulus X of the colour.</param>
    /// <param name="y">The tristimulus Y of the colour.</param>
    /// <param name="z">The tristimulus Z of the colour.</param>
    /// <param name="xn">The X tristimulus of the white point.</param>
    /// <param name="yn">The Y tristimulus of the white point.</param>
    /// <param name="zn">The Z tristimulus of the white point.</param>
    public static CieLab FromXyz(double x, double y, double z, double xn, double yn, double zn)
    {
        var fx = F(x / xn);
        var fy = F(y / yn);
        var fz = F(z / zn);
        // For y equal to yn, fy is 1, so L is 116 - 16 = 100.
        return new CieLab(116d * fy - 16d, 500d * (fx - fy), 200d * (fy - fz));
    }

    /// <summary>
    /// The chroma, the radial distance of the colour from the neutral axis.
    /// </summary>
    public double Chroma => Math.Sqrt(A * A + B * B);

    /// <summary>
    /// The hue angle in degrees, between 0 and 360.
    /// </summary>
    public double HueAngle => (Math.Atan2(B, A) * (180d / Math.PI) + 360d) % 360d;

    /// <summary>
    /// The CIE 1976 colour difference between two colours, the Euclidean distance in L*a*b*.
    /// </summary>
    /// <param name="first">The first colour.</param>
    /// <param name="second">The second colour.</param>
    public static double DeltaE76(CieLab first, CieLab second)
    {
        var dl = first.L - second.L;
        var da = first.A - second.A;
        var db = first.B - second.B;
        return Math.Sqrt(dl * dl + da * da + db * db);
    }

    /// <summary>
    /// Below (6/29)^3, about 0.008856, the cube root is replaced by a line that meets it in value
    /// at that point. This keeps the lightness finite and near-linear for very dark colours.
    /// </summary>
    private static double F(double t) => t > 216d / 24389d
        ? Math.Cbrt(t)
        : 841d / 108d * t + 4d / 29d;
}

/// <summary>
/// A measured spectral power distribution of an illuminant, sampled at fixed wavelengths.
/// </summary>
/// <param name="Name">The name of the illuminant.</param>
/// <param name="Wavelengths">The wavelengths in nm, increasing.</param>
/// <param name="Values">The spectral power at each wavelength. Only ratios of the spectrum are used.</param>
public sealed record Spd(string Name, double[] Wavelengths, double[] Values)
{
    /// <summary>
    /// Reads a spectral power distribution from a text of wavelengths against values, in any
    /// order, separated by tabs, commas or semicolons, with comma or point decimals.
    /// </summary>
    /// <param name="name">The name of the illuminant.</param>
    /// <param name="text">The text.</param>
    public static Spd FromText(string name, string text) => ColumnsFromText(name, text)[0];

    /// <summary>
    /// Reads spectral power distributions from a text of wavelengths against one or more value
    /// columns on the same wavelengths. A single column takes the name given. Several columns
    /// are named by their headings or numbered after the name given. Columns with no value above
    /// zero are left out.
    /// </summary>
    /// <param name="name">The name given to a single column, or to be numbered for several.</param>
    /// <param name="text">The text.</param>
    public static IReadOnlyList<Spd> ColumnsFromText(string name, string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');

        // a line starting with a number is a wavelength and its values, a line of several cells
        // before any values is a header, and anything else is skipped
        var columns = new List<SortedDictionary<double, double>>();
        string[]? header = null;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;

            // Tab is preferred over semicolon, and semicolon over comma, so that in tab or
            // semicolon text a comma can serve as the decimal mark. In comma-separated text only
            // point decimals can be read.
            var separator = line.Contains('\t') ? '\t' : line.Contains(';') ? ';' : ',';
            var cells = line.Split(separator, StringSplitOptions.TrimEntries);
            // A line whose first cell is not a number, or that has a single cell, carries no data.
            // It is kept as the header only while no values have been read, so the last such line
            // before the data wins.
            if (cells.Length < 2 || !TryNumber(cells[0], separator, out var wavelength))
            {
                if (columns.Count == 0 && cells.Length >= 2) header = cells;
                continue;
            }

            for (var i = 1; i < cells.Length; ++i)
            {
                if (!TryNumber(cells[i], separator, out var value)) continue;

                while (columns.Count < i) columns.Add([]);
                // A wavelength repeated in any column is a format error rather than a silent
                // overwrite, because the sorted dictionary would otherwise keep only one of the
                // two values.
                if (!columns[i - 1].TryAdd(wavelength, value))
                    throw new FormatException($"The wavelength {wavelength} nm appears twice.");
            }
        }

        // A column needs at least two points to interpolate. The original index is kept so that
        // names still follow the header position after shorter columns are dropped.
        var usable = columns.Select((points, index) => (points, index))
            .Where(column => column.points.Count >= 2)
            .ToList();
        if (usable.Count == 0) throw new FormatException("No lines with a wavelength and a value were found.");

        // a column holding no positive value is neither a failure nor something to return:
        // only a text in which every column is so is a failure
        if (usable.All(column => column.points.Values.All(value => value <= 0d)))
            throw new FormatException("All values are zero or negative.");

        // Columns with no positive value are dropped here, but the count passed for naming is
        // still that of all usable columns. A text with two columns, one all zero, therefore names
        // the survivor "name 1" or by its heading rather than by the bare name.
        return usable.Where(column => column.points.Values.Any(value => value > 0d))
            .Select(column => new Spd(
                ColumnName(name, header, column.index, usable.Count),
                [.. column.points.Keys],
                [.. column.points.Values]))
            .ToList();
    }

    private static string ColumnName(string name, string[]? header, int index, int count)
    {
        // Heading cells line up with value columns one place to the right, because cell 0 is the
        // wavelength. A heading that parses as a number is taken for a stray value, not a name.
        var heading = header is not null && index + 1 < header.Length
            ? header[index + 1].Trim().Trim('"') : "";
        if (count == 1) return name;
        return heading.Length > 0 && !double.TryParse(heading, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _)
            ? $"{name} {heading}" : $"{name} {index + 1}";
    }

    /// <summary>
    /// Commas are turned to points only when the comma is not the separator. Infinities and NaN are
    /// refused, so they never reach the interpolation.
    /// </summary>
    private static bool TryNumber(string text, char separator, out double value) =>
        double.TryParse(separator == ',' ? text : text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value);

    /// <summary>
    /// Looks the spectral power up at a wavelength, interpolating between the tabulated points
    /// and holding zero outside the measured range.
    /// </summary>
    /// <param name="wavelength">The wavelength in nm.</param>
    public double At(double wavelength)
    {
        // Outside the measured range the spectrum is zero, not extrapolated. An empty spectrum is
        // zero everywhere.
        if (Wavelengths.Length == 0 || wavelength < Wavelengths[0] || wavelength > Wavelengths[^1]) return 0d;

        var i = Array.BinarySearch(Wavelengths, wavelength);
        if (i >= 0) return Values[i];

        // A negative BinarySearch result is the complement of the first larger element. The range
        // check above keeps upper between 1 and Length - 1, so lower is never negative.
        var upper = ~i;
        var lower = upper - 1;
        var t = (wavelength - Wavelengths[lower]) / (Wavelengths[upper] - Wavelengths[lower]);
        return Values[lower] + t * (Values[upper] - Values[lower]);
    }
}

/// <summary>
/// The conditions in which a colour is measured or computed: the illuminant and the observer.
/// Carries the spelled label such as "D65/10°" and the key made of its letters, digits and
/// underscores, such as "D65_10".
/// </summary>
/// <param name="Illuminant">The illuminant name, as it appears in the source tables.</param>
/// <param name="Observer">The observer in degrees, 2 or 10.</param>
public sealed partial record ColourConditions(string Illuminant, int Observer)
{
    /// <summary>
    /// The default conditions every boundary falls back to: a D65 illuminant and a 10° observer.
    /// </summary>
    public static ColourConditions Default { get; } = new("D65", 10);

    /// <summary>
    /// The spelled label, such as "D65/10°".
    /// </summary>
    public string Label => $"{Illuminant}/{Observer}°";

    /// <summary>
    /// The key, such as "D65_10": the illuminant with points turned to underscores and other
    /// characters that are not letters, digits or underscores dropped, then the observer.
    /// </summary>
    public string Key => $"{KeyCharacters().Replace(Illuminant.Replace('.', '_'), "")}_{Observer}";

    /// <summary>
    /// Parses a label such as "D65/10°" into conditions. The ° sign is optional and spacing is
    /// ignored. Returns false, leaving the conditions default, for text that is not one.
    /// </summary>
    /// <param name="text">The text.</param>
    /// <param name="conditions">The conditions parsed.</param>
    public static bool TryParse(string text, out ColourConditions conditions)
    {
        // The out value is set to Default before any check, so a failed parse still hands back
        // usable conditions.
        conditions = Default;
        var match = text is null ? System.Text.RegularExpressions.Match.Empty : LabelPattern().Match(text);
        if (!match.Success) return false;

        conditions = new ColourConditions(
            Canonical(match.Groups["illuminant"].Value.Trim()),
            int.Parse(match.Groups["observer"].Value, System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// As an example, "F11" becomes "FL11" and "F3.1" becomes "FL3.1". Text already spelled FL does
    /// not match the short-name pattern and is left unchanged.
    /// </summary>
    private static string Canonical(string illuminant)
    {
        // a lone F followed by digits is an abbreviation of a fluorescent illuminant, but the
        // source tables spell it FL, so the spelling that names a source table is used
        return FluorescentShortName().IsMatch(illuminant) ? "FL" + illuminant[1..] : illuminant;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^[Ff]\d+(\.\d+)?$")]
    private static partial System.Text.RegularExpressions.Regex FluorescentShortName();

    /// <summary>
    /// The illuminant must start with a letter and is matched lazily, so trailing spaces before the
    /// slash stay out of it. Only observers 2 and 10 match, so int.Parse below never sees other
    /// text.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*(?<illuminant>[A-Za-z][A-Za-z0-9.\- ]*?)\s*/\s*(?<observer>2|10)\s*°?\s*$")]
    private static partial System.Text.RegularExpressions.Regex LabelPattern();

    [System.Text.RegularExpressions.GeneratedRegex("[^A-Za-z0-9_]")]
    private static partial System.Text.RegularExpressions.Regex KeyCharacters();
}
