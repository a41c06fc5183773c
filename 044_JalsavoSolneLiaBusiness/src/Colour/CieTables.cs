using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;

namespace Jalsavo.SolneLia.Business.Colour;

/// <summary>
/// The CIE standard illuminants and colour-matching functions behind the spectral colorimetry.
/// The tables are embedded CSVs: the standard illuminants, the D-series illuminants, the
/// fluorescents, the LEDs, and the CIE 1931 2° and 1964 10° colour-matching functions.
/// </summary>
public static class CieTables
{
    private static readonly string[] FluorescentNames =
    [
        "FL1", "FL2", "FL3", "FL4", "FL5", "FL6", "FL7", "FL8", "FL9", "FL10", "FL11", "FL12",
        "FL3.1", "FL3.2", "FL3.3", "FL3.4", "FL3.5", "FL3.6", "FL3.7", "FL3.8", "FL3.9", "FL3.10",
        "FL3.11", "FL3.12", "FL3.13", "FL3.14", "FL3.15",
    ];

    private static readonly string[] LedNames =
        ["LED-B1", "LED-B2", "LED-B3", "LED-B4", "LED-B5", "LED-BH1", "LED-RGB1", "LED-V1", "LED-V2"];

    /// <summary>
    /// Loaded lazily, once, on first use; Register also forces this load, because it has to check
    /// the CIE names.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Spd>> Illuminants = new(LoadIlluminants);
    private static readonly Lazy<Spd[]> Observer2 = new(() => LoadObserver("CIE_xyz_1931_2deg.csv"));
    private static readonly Lazy<Spd[]> Observer10 = new(() => LoadObserver("CIE_xyz_1964_10deg.csv"));

    /// <summary>The CIE standard illuminant names: <c>D65</c>, <c>D50</c>, <c>D55</c>, <c>D75</c>, <c>A</c>, <c>C</c>, <c>ID50</c>, <c>ID65</c>, the fluorescents and the LEDs.</summary>
    public static IReadOnlyList<string> IlluminantNames { get; } =
    [
        "D65", "D50", "D55", "D75", "A", "C", "ID50", "ID65", .. FluorescentNames, .. LedNames,
    ];

    /// <summary>The observers with colour-matching functions: the 2° (1931) and the 10° (1964).</summary>
    public static IReadOnlyList<int> Observers { get; } = [2, 10];

    /// <summary>
    /// A CIE or registered illuminant by name, or <c>null</c>. Case-insensitive; surrounding
    /// white space is ignored.
    /// </summary>
    public static Spd Illuminant(string name) =>
        Illuminants.Value.TryGetValue(name.Trim(), out Spd spd) ? spd
            : Registered.TryGetValue(name.Trim(), out spd) ? spd
            : null;

    /// <summary>The names of the registered illuminants, in order.</summary>
    public static IReadOnlyList<string> RegisteredNames =>
        Registered.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Register a spectral power distribution as an illuminant, after which it answers to its name
    /// everywhere an illuminant is looked up by name. The name must not be a CIE illuminant.
    /// </summary>
    public static void Register(Spd spd)
    {
        // Checked before anything else so a CIE name is always reported as such, even if it would
        // also fail the other checks.
        if (Illuminants.Value.ContainsKey(spd.Name.Trim()))
        {
            throw new ArgumentException($"{spd.Name} is a CIE illuminant and cannot be replaced.", nameof(spd));
        }
        // Round-tripping the name through the conditions parser ensures a registered name can
        // later be written as "name/10°" and parsed back to the same illuminant; anything the
        // parser alters or rejects is refused here.
        if (!ColourConditions.TryParse($"{spd.Name}/10°", out ColourConditions parsed) || parsed.Illuminant != spd.Name.Trim())
        {
            throw new ArgumentException(
                $"\"{spd.Name}\" cannot be used as an illuminant name: letters, digits, space, dot and hyphen, starting with a letter.", nameof(spd));
        }
        if (spd.Wavelengths.Length < 2 || spd.Wavelengths.Length != spd.Values.Length)
        {
            throw new ArgumentException("A spectral power distribution needs at least two wavelengths with one value each.", nameof(spd));
        }
        // The key and the stored name are both trimmed, so a lookup by the trimmed name finds the
        // same Spd that reports that name. A second registration under the same name, in any case,
        // replaces the first.
        Registered[spd.Name.Trim()] = spd with { Name = spd.Name.Trim() };
    }

    /// <summary>Remove a registered illuminant; the CIE ones cannot be removed.</summary>
    public static void Unregister(string name) => Registered.TryRemove(name.Trim(), out _);

    /// <summary>
    /// Case-insensitive to match the CIE table, so "d65" and "D65" resolve alike; concurrent so
    /// registration and lookup may happen from different threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Spd> Registered = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The colour-matching functions <c>[x̄, ȳ, z̄]</c> of one observer — 2° or the 10° supplementary one.</summary>
    public static (Spd X, Spd Y, Spd Z) ColourMatchingFunctions(int observer)
    {
        Spd[] functions = observer switch
        {
            2 => Observer2.Value,
            10 => Observer10.Value,
            _ => throw new ArgumentOutOfRangeException(nameof(observer), observer, "Only the 2° and 10° observers are defined."),
        };
        return (functions[0], functions[1], functions[2]);
    }

    private static Dictionary<string, Spd> LoadIlluminants()
    {
        Dictionary<string, Spd> illuminants = new(StringComparer.OrdinalIgnoreCase);

        void Single(string name, string file)
        {
            (double[] wl, List<double[]> cols) = Read(file);
            // A table shipped without data rows leaves its illuminant unloaded, as Several does.
            if (cols.Count > 0)
            {
                illuminants[name] = new Spd(name, wl, cols[0]);
            }
        }

        void Several(string[] names, string file)
        {
            (double[] wl, List<double[]> cols) = Read(file);
            // Both bounds are checked, so a table with fewer columns than names leaves the later
            // names unloaded, and surplus columns are ignored.
            for (int i = 0; i < names.Length && i < cols.Count; i++)
            {
                illuminants[names[i]] = new Spd(names[i], wl, cols[i]);
            }
        }

        Single("A", "CIE_std_illum_A_1nm.csv");
        Single("D50", "CIE_std_illum_D50.csv");
        Single("D65", "CIE_std_illum_D65.csv");
        Single("C", "CIE_illum_C.csv");
        Single("D55", "CIE_illum_D55.csv");
        Single("D75", "CIE_illum_D75.csv");
        Single("ID50", "CIE_illum_ID50.csv");
        Single("ID65", "CIE_illum_ID65.csv");
        Several(FluorescentNames, "CIE_illum_FLs_1nm.csv");
        Several(LedNames, "CIE_illum_LEDs_1nm.csv");
        return illuminants;
    }

    private static Spd[] LoadObserver(string file)
    {
        (double[] wl, List<double[]> cols) = Read(file);
        // The columns are taken as x̄, ȳ, z̄ in that order; a file with fewer than three value
        // columns throws here.
        return [new Spd("x̄", wl, cols[0]), new Spd("ȳ", wl, cols[1]), new Spd("z̄", wl, cols[2])];
    }

    /// <summary>A wavelength grid and its columns from a CSV that starts with a header row.</summary>
    private static (double[] Wavelengths, List<double[]> Columns) Read(string file)
    {
        Assembly assembly = typeof(CieTables).Assembly;
        // Single throws unless exactly one embedded resource ends with this file name, so a
        // missing table or two resources with the same file name fail loudly instead of loading
        // the wrong data.
        string name = assembly.GetManifestResourceNames().Single(n => n.EndsWith("." + file, StringComparison.Ordinal));
        using Stream stream = assembly.GetManifestResourceStream(name);
        using StreamReader reader = new(stream);
        List<double> wavelengths = [];
        List<double[]> rows = [];
        for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            string[] cells = line.Split(',');
            // Invariant culture keeps a decimal point a point under any locale, so "380.5" never
            // reads as 3805.
            if (cells.Length < 2 || !double.TryParse(cells[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double wl))
            {
                continue; // The header row, and anything that is not a wavelength followed by at least one value.
            }
            wavelengths.Add(wl);
            // A cell that is empty, unparsable or not finite becomes 0, so a bad value silences
            // that wavelength rather than failing the whole table.
            rows.Add(cells.Skip(1).Select(cell => double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                && double.IsFinite(v) ? v : 0).ToArray());
        }
        // Columns, each over the same grid; a short row pads to zero. A table may hold more than one
        // spectrum — the fluorescents, the LEDs, x̄, ȳ, z̄ — and they come back in order.
        int count = rows.Count == 0 ? 0 : rows.Max(row => row.Length);
        List<double[]> columns = Enumerable.Range(0, count)
            .Select(column => rows.Select(row => column < row.Length ? row[column] : 0).ToArray())
            .ToList();
        return (wavelengths.ToArray(), columns);
    }
}
