namespace Zalralix.Services;

using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// The measuring geometry of a measurement's rows, reduced to what matters about it.
/// </summary>
/// <remarks>
/// Geometries are compared by the mode they name, specular excluded (SCE) or specular included (SCI),
/// not by their text; where a geometry names no mode, its text is compared without white space.
/// A value is compared only with references of the same geometry, and where none are of it and no
/// geometry involved names a mode, the whole set is used.
/// </remarks>
public static class ReferenceGeometry {
    /// <summary>The geometry a measurement records, or null where it records none.</summary>
    public static string? Of(CompactMeasurement? measurement)
        => Of(id => measurement?.Data.FirstOrDefault(data => data.MetricId == id)?.Value);

    /// <summary>The same, read off anything that gives a metric's value by its id, a parsed row or a compact measurement.</summary>
    public static string? Of(Func<string, object?> value)
        => Text(value("CXF_GEOMETRY")) ?? Text(value("GEOMETRY"));

    public static bool Same(string? first, string? second) {
        if (first == null || second == null) return false;
        string? mode = Mode(first);
        // Text is compared only when at least one side names no mode. "SCE" and "(SPE)" are then
        // the same, while two unnamed texts must match ignoring case and white space.
        string? otherMode = mode != null ? Mode(second) : null;
        return mode != null && otherMode != null ? mode == otherMode : string.Equals(Normalise(first), Normalise(second), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The measuring mode a geometry name denotes, SCE or SCI, or null where it names neither.</summary>
    public static string? Mode(string? geometry) {
        if (geometry == null) return null;
        string text = Normalise(geometry).ToUpperInvariant();
        // White space is stripped first, so "de : 8" matches "DE:8". The SCE tests run before the
        // SCI ones, so a text naming both counts as SCE.
        if (text.Contains("SPEX", StringComparison.Ordinal) || text.Contains("SPE)", StringComparison.Ordinal) || text.Contains("(SPE", StringComparison.Ordinal) || text.Contains("SCE", StringComparison.Ordinal)
            || text.Contains("DE:8", StringComparison.Ordinal) || text.Contains("DE/8", StringComparison.Ordinal) || text.Contains("D/8:E", StringComparison.Ordinal) || text.Contains("SPECULAREXCLUDED", StringComparison.Ordinal) || text == "SPE") return "SCE";
        if (text.Contains("SPIN", StringComparison.Ordinal) || text.Contains("SPI)", StringComparison.Ordinal) || text.Contains("(SPI", StringComparison.Ordinal) || text.Contains("SCI", StringComparison.Ordinal)
            || text.Contains("DI:8", StringComparison.Ordinal) || text.Contains("DI/8", StringComparison.Ordinal) || text.Contains("D/8:I", StringComparison.Ordinal) || text.Contains("SPECULARINCLUDED", StringComparison.Ordinal) || text == "SPI") return "SCI";
        return null;
    }

    /// <summary>
    /// A missing geometry on either side matches everything.
    /// </summary>
    public static bool Matches(string? rowGeometry, string? referenceGeometry)
        => rowGeometry == null || referenceGeometry == null || Same(rowGeometry, referenceGeometry);

    /// <summary>The references usable against a row: those matching its geometry, or all of them where none matches and no geometry involved names a mode.</summary>
    public static IReadOnlyList<T> For<T>(IReadOnlyList<T> references, Func<T, string?> geometry, string? rowGeometry) {
        if (rowGeometry == null) return references;
        List<T> matching = [.. references.Where(reference => Matches(rowGeometry, geometry(reference)))];
        // If nothing matches and any side names a mode, the empty list is returned, so SCE values
        // are never compared against SCI references.
        return matching.Count > 0 ? matching
            : Mode(rowGeometry) == null && references.All(reference => Mode(geometry(reference)) == null) ? references : matching;
    }

    private static string? Text(object? value)
        => value is string text && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;

    /// <summary>The geometry's text without white space.</summary>
    private static string Normalise(string geometry) => new([.. geometry.Where(character => !char.IsWhiteSpace(character))]);
}
