using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Zalralix.Services;

/// <summary>
/// The gonio instrument's stored result: the identifiers under which it is kept and how it is read back.
/// </summary>
public static class GonioData
{
    public const string ValuesId = "GONIO";
    public const string AnglesId = "GONIO_ANGLES";
    public const string ComponentId = "gonio";
    public const string PointId = "gonio.point";

    /// <summary>
    /// The instrument's own sample definition, carried in the VisualRepresentation: gloss, haze and
    /// compensation ranges, each a list of start-end pairs.
    /// </summary>
    public const string RepresentationPrefix = "gonio:";

    /// <summary>
    /// Expects text like "gonio: gloss=20-60, 60-85; haze=…"; the prefix is matched ignoring case.
    /// </summary>
    public static GonioRanges? Ranges(string? visualRepresentation)
    {
        if (visualRepresentation is null ||
            !visualRepresentation.StartsWith(RepresentationPrefix, StringComparison.OrdinalIgnoreCase))
            return null;

        var parts = visualRepresentation[RepresentationPrefix.Length..].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Keys are lower-cased and split on the first '=' only; parts without '=' are ignored.
        // ToDictionary throws if the same key appears twice.
        var pairs = parts.Select(part => part.Split('=', 2, StringSplitOptions.TrimEntries))
                         .Where(pair => pair.Length == 2)
                         .ToDictionary(pair => pair[0].ToLowerInvariant(), pair => RangeList(pair[1]));
        // Missing sections become empty lists, so callers never see null lists.
        var ranges = new GonioRanges(
            pairs.GetValueOrDefault("gloss") ?? [],
            pairs.GetValueOrDefault("haze") ?? [],
            pairs.GetValueOrDefault("compensation") ?? []);
        // Null when no section held a usable range, so callers can treat that the same as no
        // definition at all.
        return ranges.All.Any() ? ranges : null;
    }

    /// <summary>
    /// Every start-end pair in the order written, keeping only those whose start lies below the end.
    /// </summary>
    private static List<(double Start, double End)> RangeList(string text)
    {
        // A pair with its ends reversed or equal, such as "60-20", is dropped rather than swapped.
        return Regex.Matches(text, @"(-?\d+(?:\.\d+)?)\s*-\s*(-?\d+(?:\.\d+)?)")
                    .Select(match => (double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                                      double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)))
                    .Where(range => range.Item1 < range.Item2)
                    .ToList();
    }

    /// <summary>The ordered data points of a gonio component, where it holds at least two.</summary>
    public static (List<double> Wavelengths, List<double> Values)? FromComponent(MeasurementComponent? component)
    {
        // Only a composite gonio component with at least two children is read.
        if (component is not { Type: MeasurementTypes.Composite, SourceIdentifier: ComponentId } ||
            component.Components is not { Count: > 1 } components)
            return null;

        // Points whose name or value is not a finite number are dropped before sorting by the
        // name's number.
        var points = components.Where(point => point.SourceIdentifier == PointId)
                               .Select(point => (Wavelength: Number(point.Name), Value: Number(point.Data?.Value)))
                               .Where(point => point.Wavelength is { } wavelength && double.IsFinite(wavelength) &&
                                               point.Value is { } value && double.IsFinite(value))
                               .OrderBy(point => point.Wavelength!.Value)
                               .Select(point => (Wavelength: point.Wavelength!.Value, Value: point.Value!.Value))
                               .ToList();
        // At least two points must survive the filter, otherwise null.
        return points.Count > 1 ? (points.Select(point => point.Wavelength).ToList(), points.Select(point => point.Value).ToList()) : null;
    }

    /// <summary>The angle curve of a stored gonio measurement, ordered by angle.</summary>
    public static IReadOnlyList<GraphCoord>? Read(CompactMeasurement? measurement)
    {
        // Values and angles must both hold at least two numbers and match in count, or nothing is
        // returned.
        if (measurement is null ||
            SpectrumData.Numbers(measurement.Data.FirstOrDefault(data => data.MetricId == ValuesId)?.Value) is not { Count: > 1 } values ||
            SpectrumData.Numbers(measurement.Data.FirstOrDefault(data => data.MetricId == AnglesId)?.Value) is not { Count: > 1 } angles ||
            angles.Count != values.Count)
            return null;

        // Only the angle has to be finite here; non-finite values stay in and Has counts finite
        // ones separately.
        return Enumerable.Zip(angles, values, (x, y) => new GraphCoord(x, y))
                         .Where(point => double.IsFinite(point.X))
                         .OrderBy(point => point.X)
                         .ToList();
    }

    /// <summary>Whether the angle curve holds at least two points worth plotting.</summary>
    public static bool Has(CompactMeasurement? measurement)
        => Read(measurement) is { } curve && curve.Count(point => double.IsFinite(point.Y)) > 1;

    /// <summary>The instrument's own result for one quantity, where there is one: first the quantity's metric, then its members.</summary>
    public static double? Reported(CompactMeasurement measurement, string quantityId)
    {
        // An unknown quantity id gives null.
        var quantity = Services.Quantities.QuantityCatalogue.Find(quantityId);
        if (quantity is null)
            return null;
        // The quantity's own metric is tried first, then each member in order; the first finite
        // number wins, and metric ids are compared ignoring case.
        foreach (var member in quantity.Members.Prepend(quantity.MetricId))
            if (Number(measurement.Data.FirstOrDefault(entry => string.Equals(entry.MetricId, member, StringComparison.OrdinalIgnoreCase))?.Value) is { } value && double.IsFinite(value))
                return value;
        return null;
    }

    /// <summary>A number from a value stored as any numeric type, as text or as a JSON element.</summary>
    private static double? Number(object? value) => value switch
    {
        null => null,
        double number => number,
        float number => number,
        decimal number => (double)number,
        int number => number,
        long number => number,
        string text => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null,
        System.Text.Json.JsonElement element => element.ValueKind == System.Text.Json.JsonValueKind.String
            ? Number(element.GetString())
            : element.ValueKind == System.Text.Json.JsonValueKind.Number ? element.GetDouble() : null,
        short number => number,
        _ => null
    };
}
