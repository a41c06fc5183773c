using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;

namespace Zalralix.Services;

/// <summary>
/// The Elements dimension spectrum carried on a measurement: the wavelengths in
/// <see cref="WavelengthsId"/> and the reflected intensity over them in
/// <see cref="SpectrumId"/>. Device metrics sometimes arrive with no schema entry, so the ids
/// are named here rather than looked up — the same pair the dimension graph reads.
/// </summary>
public static class DimensionSpectrumData
{
    /// <summary>
    /// These ids are fixed literals and must match the ids the dimension graph reads.
    /// </summary>
    public const string WavelengthsId = "Flt0090";
    public const string SpectrumId = "Flt0091";

    /// <summary>The Elements' dimension metric — the length it reports for the spot it measured, in microns.</summary>
    public const string DimensionId = "Flt0005";

    /// <summary>
    /// The spectrum as plottable points, or nothing when the measurement does not carry one —
    /// wrong colour (text) devices and synthetic measurements have no such values. A sample the
    /// instrument recorded without reading drops out with the rest: it names no wavelength.
    /// </summary>
    public static IReadOnlyList<GraphCoord>? Read(CompactMeasurement? measurement)
    {
        if (measurement is null)
        {
            return null;
        }

        var intensities = SpectrumData.Numbers(measurement.Data.FirstOrDefault(data => data.MetricId == SpectrumId)?.Value);
        // A spectrum needs at least two intensities; a missing or single-sample one yields null.
        if (intensities is not { Count: > 1 })
        {
            return null;
        }

        var wavelengths = SpectrumData.Numbers(measurement.Data.FirstOrDefault(data => data.MetricId == WavelengthsId)?.Value);
        // The wavelengths must pair one to one with the intensities; a length mismatch discards
        // the whole spectrum rather than truncating it.
        if (wavelengths is null || wavelengths.Count != intensities.Count)
        {
            return null;
        }

        // Points whose wavelength is not finite or not positive are dropped after pairing, so the
        // result can be shorter than the inputs, and even empty.
        return wavelengths
            .Zip(intensities, (x, y) => new GraphCoord(x, y))
            .Where(point => double.IsFinite(point.X) && point.X > 0)
            .ToList();
    }

    /// <summary>True when the measurement carries a spectrum the dimension graph can plot.</summary>
    public static bool Has(CompactMeasurement? measurement)
    {
        // The count is rechecked because filtering in Read can leave one point or none.
        return Read(measurement) is { Count: > 1 };
    }

    /// <summary>The highest sample of the spectrum — the peak readers highlight — or null when there are none.</summary>
    public static GraphCoord? Peak(IReadOnlyList<GraphCoord> spectrum)
    {
        // Non-finite intensities are skipped; a tie on the highest intensity goes to the shortest
        // wavelength, and an empty input returns null.
        return spectrum
            .Where(point => double.IsFinite(point.Y))
            .OrderByDescending(point => point.Y)
            .ThenBy(point => point.X)
            .FirstOrDefault();
    }

    /// <summary>
    /// The dimension the Elements reports for the spot it measured — the <see cref="DimensionId"/>
    /// metric — or null for a measurement that does not carry one (a synthetic measurement has no
    /// hardware to report hstep). That figure is what the graph's width label tracks.
    /// </summary>
    public static double? ReportedDimension(CompactMeasurement measurement)
    {
        object? value = measurement.Data.FirstOrDefault(data => data.MetricId == DimensionId)?.Value;
        // Strings are refused even though they are IConvertible, so only a stored number counts;
        // it round-trips through invariant text into a double, and NaN or infinity gives null.
        return value is not null and not string && value is IConvertible number
            && double.TryParse(Convert.ToString(number, System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed)
            && double.IsFinite(parsed)
                ? parsed
                : null;
    }

    /// <summary>The wavelength range the Elements measures for a 30 mm stand-off spot, in microns.</summary>
    public static readonly (double Min, double Max) ShortWave = (0.3, 1.2);

    /// <summary>The long-wave range the Elements measures alongside it, in microns.</summary>
    public static readonly (double Min, double Max) LongWave = (1.2, 12);
}
