/*
 * Holds a measurement's identity and its list of fields, and looks a field up by id or name to
 * return its value as text or as a number.
 */
using System.Globalization;

namespace Zalralix.ImageLab;

public sealed record MeasurementDetails(
    string Id,
    string Name,
    string Comment,
    string Batch,
    IReadOnlyList<MeasurementField> Fields)
{
    /// <summary>
    /// A match on id wins over a match on name, both ignoring case; if several fields match, the
    /// first in list order is returned.
    /// </summary>
    public MeasurementField? Field(string idOrName)
        => Fields.FirstOrDefault(field => string.Equals(field.Id, idOrName, StringComparison.OrdinalIgnoreCase))
           ?? Fields.FirstOrDefault(field => string.Equals(field.Name, idOrName, StringComparison.OrdinalIgnoreCase));

    public string? Text(string idOrName) => Field(idOrName)?.Value;

    public double? Number(string idOrName)
    {
        var field = Field(idOrName);
        if (field is null)
            return null;

        if (field.Number is { } value)
            return value;

        // Only reached when no stored Number exists; the invariant culture makes "1.5" parse while
        // "1,5" gives null.
        return double.TryParse(field.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }
}
