using System.Text.Json;

namespace Zalralix.Services;

/// <summary>
/// A sample's SPECTRAL readings and the wavelength of each reading.
/// </summary>
public static class SpectralColumns
{
    /// <summary>The spectral reading column, one value per wavelength.</summary>
    public const string Spectrum = "SPECTRAL";

    /// <summary>Each Spectrum reading's wavelength column.</summary>
    public const string Wavelengths = "SPECTRAL_WAVELENGTHS";

    /// <summary>The first wavelength of a thirty-nine point spectrum.</summary>
    public const int Start = 360;

    /// <summary>The step between wavelengths.</summary>
    public const int Step = 10;

    /// <summary>The number of points a full spectrum carries.</summary>
    public const int Count = 39;

    /// <summary>The reading measured at a wavelength, or at a position.</summary>
    public static object? ValueAt(System.Collections.IEnumerable values, IReadOnlyList<double>? wavelengths, int index)
    {
        var list = values.Cast<object?>().ToList();
        // Without wavelengths the index is a plain position; ElementAtOrDefault yields null past
        // the end.
        if (wavelengths is null)
            return list.ElementAtOrDefault(index);
        // Readings and wavelengths pair up by position, so a length mismatch leaves no reading
        // that can be trusted to its wavelength.
        if (wavelengths.Count != list.Count)
            return null;
        // The index names a point of the 360 nm, 10 nm-step grid: index 0 is 360, index 4 is 400,
        // index 38 is 740.
        var target = Start + index * Step;
        for (var i = 0; i < wavelengths.Count; i++)
            if (Math.Abs(wavelengths[i] - target) < 0.01)
                return list[i];
        return null;
    }

    /// <summary>The wavelengths a SPECTRAL_WAVELENGTHS column holds, one per reading, or null.</summary>
    public static IReadOnlyList<double>? ReadWavelengths(object? value)
    {
        // A string enumerates as characters, so it is refused along with any single value.
        if (value is not System.Collections.IEnumerable many || value is string)
            return null;
        var parsed = new List<double>();
        foreach (var element in many)
        {
            // One unreadable entry voids the whole list, since skipping it would shift every later
            // wavelength against its reading.
            if (Number(element) is not { } wavelength)
                return null;
            parsed.Add(wavelength);
        }
        return parsed;
    }

    /// <summary>A number held as a double, a numeric JSON element, an invariant-culture string or a convertible value, or null.</summary>
    private static double? Number(object? value) => value switch
    {
        double number => number,
        JsonElement { ValueKind: JsonValueKind.Number } json => json.GetDouble(),
        string text => double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null,
        IConvertible convertible => TryConvert(convertible),
        _ => null
    };

    private static double? TryConvert(IConvertible value)
    {
        try
        {
            // Invariant culture keeps the decimal separator fixed whatever the host's locale.
            return value.ToDouble(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            // Only conversion failures map to null; a value such as a DateTime throws
            // InvalidCastException and is treated as not a number.
            return null;
        }
    }
}
