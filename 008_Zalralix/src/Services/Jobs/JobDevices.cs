using Microsoft.Extensions.Localization;

namespace Zalralix.Services.Jobs;

/// <summary>
/// Turns a job's device class into something a person recognises.
/// </summary>
public static class JobDevices
{
    public static string Title(string deviceClass, IStringLocalizer localizer)
    {
        // Mock devices get the same title as the real class.
        var normalised = Normalize(deviceClass);
        // Matching is exact and case-sensitive; an unknown class is shown as its own name, minus
        // any -mock suffix.
        return normalised switch
        {
            "glossmeter" => localizer["Gloss meter"],
            "aesthetix" => "Aesthetix",
            "aesthetix-inline" or "aido" => "AIDO",
            "id-inline" => "ID Inline",
            "spectrophotometer" => localizer["Spectrophotometer"],
            "tams" => "TAMS",
            _ => normalised,
        };
    }

    /// <summary>The device class without a trailing <c>-mock</c> suffix.</summary>
    public static string Normalize(string deviceClass)
        => deviceClass.EndsWith("-mock", StringComparison.OrdinalIgnoreCase)
            ? deviceClass[..^"-mock".Length]
            : deviceClass;

    /// <summary>The class under its current name: "aesthetix-inline" is now "aido"; a -mock suffix stays.</summary>
    public static string Current(string deviceClass)
        => deviceClass.StartsWith("aesthetix-inline", StringComparison.OrdinalIgnoreCase)
            ? "aido" + deviceClass["aesthetix-inline".Length..]
            : deviceClass;

    /// <summary>Whether two device classes are the same instrument, a mock counting as its real class.</summary>
    public static bool SameClass(string? first, string? second)
        => first != null && second != null
           && string.Equals(Normalize(Current(first)), Normalize(Current(second)), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The measurement a job's node means when it names no metric: <c>GLOSS60</c> for the
    /// gloss-measuring classes, <c>null</c> for the rest.
    /// </summary>
    public static string PrimaryMetric(string deviceClass)
    {
        // Title and Normalize have no such guard and throw on null.
        if (deviceClass == null) return null;

        var normalised = Normalize(deviceClass);

        // "TAMS" e.g. has no default, so a node on it must name its metric.
        return normalised == "glossmeter" || normalised == "aesthetix" || normalised == "aesthetix-inline" || normalised == "aido"
            ? "GLOSS60"
            : null;
    }
}
