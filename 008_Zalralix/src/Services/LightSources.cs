namespace Zalralix.Services;

/// <summary>
/// A light source's spectral power distribution, kept under a name and a version.
/// </summary>
/// <param name="Name">Base name, without the version.</param>
/// <param name="Version">The version, shown after the name in <see cref="Label"/>.</param>
public sealed record LightSource(string Name, int Version, double[] Wavelengths, double[] Values, string Source, DateTime ImportedOn)
{
    /// <summary>What is shown of it: the name, then the version.</summary>
    public string Label => $"{Name} v{Version}";

    /// <summary>The source as a spectral power distribution, labelled with <see cref="Label"/>.</summary>
    public Jalsavo.SolneLia.Business.Colour.Spd ToSpd() =>
        new(Label, Wavelengths, Values);
}

/// <summary>
/// Turns a proposed light source name into the form the names are kept in.
/// </summary>
public static partial class LightSourceNames
{
    /// <summary>
    /// Replaces every character other than letters, digits, dot, hyphen and space with a
    /// space, collapses runs of whitespace, and prefixes "Light " where the name does not
    /// open with a letter.
    /// </summary>
    public static string Clean(string raw)
    {
        // Letters, digits, dot, hyphen and space are kept. Anything else becomes a
        // space, and the spaces that remain collapse to one apiece.
        string cleaned = Invalid().Replace(raw, " ").Trim();
        // Needed after Replace, since Invalid keeps only plain spaces and \s+ also collapses the
        // runs it leaves. Example: "D65 / 10°" becomes "D65 10".
        cleaned = Spaces().Replace(cleaned, " ");

        // A name that does not open with a letter is prefixed.
        if (cleaned.Length == 0 || !char.IsLetter(cleaned[0]))
        {
            // An empty or symbol-only input yields "Light " here, so the result is never empty.
            // Example: "2856K" becomes "Light 2856K".
            cleaned = "Light " + cleaned;
        }
        // Removes the trailing space added when cleaned was empty, giving "Light".
        return cleaned.Trim();
    }

    /// <summary>
    /// ASCII letters only, so accented letters become spaces.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[^A-Za-z0-9.\- ]")]
    private static partial System.Text.RegularExpressions.Regex Invalid();

    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial System.Text.RegularExpressions.Regex Spaces();
}
