using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Zalralix.Services;

namespace Zalralix.Components;

/// <summary>How a measurement is named in legends, titles and lists: its number and its name.</summary>
public static class CompareMeasurementLabels
{
    /// <summary>The measurement's number in its table ("Meta_Index", else its index); null when it has none.</summary>
    public static string? Number(CompactMeasurement measurement)
    {
        var index = measurement.GetMetaFor("Meta_Index")?.ToString();
        if (!string.IsNullOrWhiteSpace(index))
            return index;
        return measurement.Index > 0 ? measurement.Index.ToString(System.Globalization.CultureInfo.CurrentCulture) : null;
    }

    /// <summary>The name the user gave it, else the name it was imported with; null when it has neither.</summary>
    public static string? Name(CompactMeasurement measurement)
    {
        var name = measurement.GetMetaFor(MeasurementTextFields.Name)?.ToString();
        if (string.IsNullOrWhiteSpace(name))
            name = measurement.Name;
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>"#3 Plate A", or either part alone, or the identifier when both are missing.</summary>
    public static string Describe(CompactMeasurement measurement)
    {
        var number = Number(measurement);
        var name = Name(measurement);
        return (number, name) switch
        {
            ({ } n, { } text) => $"#{n} {text}",
            ({ } n, null) => $"#{n}",
            (null, { } text) => text,
            _ => measurement.Identifier ?? "",
        };
    }
}
