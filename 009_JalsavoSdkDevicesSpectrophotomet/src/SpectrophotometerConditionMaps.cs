/*
 * Converts between the text names the host uses for illuminant, observer, measurement mode and
 * "illuminant/observer" condition keys and the CM-MISDK enum values. Parsers trim input, match
 * without regard to case and report failure through a bool instead of throwing. The name methods
 * turn enums back into text, so ConditionKey and TryParseCondition round-trip a key such as
 * "D65/10".
 */
using Konicaminolta;

namespace Jalsavo.Sdk.Devices.Spectrophotometers.Business;

/// <summary>
/// Bidirectional mappings between the SPM-style condition vocabulary the host application uses
/// (illuminant "D65"/"D50"/"A"/"C"/"F2"/"F7"/"F11", observer "2°"/"10°") and the CM-MISDK enum
/// values. The UI never sees Konicaminolta types.
/// </summary>
internal static class SpectrophotometerConditionMaps
{
    /// <summary>
    /// The case-insensitive comparer lets "d65" and "D65" find the same entry; this table is also
    /// searched in reverse by IlluminantName.
    /// </summary>
    private static readonly Dictionary<string, Illuminant> IlluminantsByName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = Illuminant.StandardIlluminantA,
        ["C"] = Illuminant.StandardIlluminantC,
        ["D50"] = Illuminant.StandardIlluminantSeriesD50,
        ["D65"] = Illuminant.StandardIlluminantSeriesD65,
        ["ID50"] = Illuminant.Id50,
        ["ID65"] = Illuminant.Id65,
        ["F2"] = Illuminant.StandardIlluminantSeriesF2,
        ["F6"] = Illuminant.StandardIlluminantSeriesF6,
        ["F7"] = Illuminant.StandardIlluminantSeriesF7,
        ["F8"] = Illuminant.StandardIlluminantSeriesF8,
        ["F10"] = Illuminant.StandardIlluminantSeriesF10,
        ["F11"] = Illuminant.StandardIlluminantSeriesF11,
        ["F12"] = Illuminant.StandardIlluminantSeriesF12
    };

    public static bool TryParseIlluminant(string name, out Illuminant illuminant)
        => IlluminantsByName.TryGetValue(name.Trim(), out illuminant);

    public static string IlluminantName(Illuminant illuminant)
    {
        // Linear reverse search returns the first name mapped to the value; an illuminant with no
        // entry falls back to its enum name.
        foreach (var (name, value) in IlluminantsByName)
            if (value == illuminant)
                return name;
        return illuminant.ToString();
    }

    public static bool TryParseObserver(string name, out Observer observer)
    {
        // Trimming whitespace and then trailing degree signs makes " 10° ", "10°" and "10" all
        // select Deg10.
        switch (name.Trim().TrimEnd('°'))
        {
            case "2":
                observer = Observer.Deg2;
                return true;
            case "10":
                observer = Observer.Deg10;
                return true;
            default:
                // Even on failure the out value is set to Deg10, so callers must check the
                // returned bool.
                observer = Observer.Deg10;
                return false;
        }
    }

    /// <summary>
    /// Any value other than Deg2 is shown as 10°.
    /// </summary>
    public static string ObserverName(Observer observer) => observer == Observer.Deg2 ? "2°" : "10°";

    public static string ObserverDegrees(Observer observer) => observer == Observer.Deg2 ? "2" : "10";

    public static string ConditionKey(Illuminant illuminant, Observer observer)
        => $"{IlluminantName(illuminant)}/{ObserverDegrees(observer)}";

    /// <summary>
    /// Needs exactly one '/': "D65 / 10°" trims to "D65" and "10°" and yields (Deg10, D65),
    /// observer first; "D65" or "D65/10/2" fails.
    /// </summary>
    public static bool TryParseCondition(string condition, out (Observer Observer, Illuminant Illuminant) parsed)
    {
        // Reset first so parsed is default on every false return.
        parsed = default;
        var parts = condition.Split('/', StringSplitOptions.TrimEntries);
        if (parts.Length != 2
            || !TryParseIlluminant(parts[0], out var illuminant)
            || !TryParseObserver(parts[1], out var observer))
        {
            return false;
        }

        parsed = (observer, illuminant);
        return true;
    }

    public static bool TryParseMeasurementMode(string name, out MeasCondMode mode)
    {
        // Lower-casing with the invariant culture lets "ColorAndGloss" match "colorandgloss".
        switch (name.Trim().ToLowerInvariant())
        {
            case "colorandgloss":
            case "color-gloss":
                mode = MeasCondMode.ColorAndGlossMeas;
                return true;
            case "coloronly":
            case "color":
                mode = MeasCondMode.ColorOnlyMeas;
                return true;
            case "glossonly":
            case "gloss":
                mode = MeasCondMode.GlossOnlyMeas;
                return true;
            default:
                // Unknown names leave ColorAndGlossMeas in the out value but return false.
                mode = MeasCondMode.ColorAndGlossMeas;
                return false;
        }
    }
}
