/*
 * Builds the metric definitions that describe color measurement data. These are fixed L*a*b* and
 * measurement-info metrics, plus a spectral reflectance array with one child metric per wavelength
 * sample. Each spectral child links to its array through the parent id and a zero-based position.
 * All names are given for the same three locales. The spectral set is yielded lazily, so nothing
 * is built until it is enumerated.
 */
using System.Collections.Generic;
using Schema;

namespace Jalsavo.AppearanceElements.Porters.Cxf.Business;

public static class CxfMetrics
{
    public const string LabL = "LAB_L";
    public const string LabA = "LAB_A";
    public const string LabB = "LAB_B";
    public const string LabC = "LAB_C";
    public const string LabH = "LAB_H";
    public const string ObjectType = "CXF_TYPE";
    public const string StandardName = "CXF_STANDARD";
    public const string Geometry = "CXF_GEOMETRY";
    public const string Illuminant = "CXF_ILLUMINANT";
    public const string Aperture = "CXF_APERTURE";
    public const string Device = "CXF_DEVICE";
    public const string SerialNumber = "CXF_SERIAL";

    /// <summary>
    /// The id encodes range and step, so (400, 700, 10) gives "SPECTRAL_400_700_10" and each
    /// distinct sampling gets its own array id.
    /// </summary>
    public static string SpectralMetricId(int startWavelength, int endWavelength, int increment)
    {
        return $"SPECTRAL_{startWavelength}_{endWavelength}_{increment}";
    }

    /// <summary>
    /// Yields the array metric first, then its elements. With (400, 700, 10) the loop runs for 400
    /// to 700 inclusive, giving 31 elements at positions 0 to 30. If start exceeds end, only the
    /// array metric is yielded.
    /// </summary>
    public static IEnumerable<Metric> SpectralMetrics(int startWavelength, int endWavelength, int increment)
    {
        var arrayId = SpectralMetricId(startWavelength, endWavelength, increment);
        var category = $"{startWavelength}–{endWavelength} nm";
        yield return new Metric(
            arrayId,
            "color",
            Names($"Spectral Reflectance ({category})", $"Spektrale Reflexion ({category})"),
            DataTypes.DecimalArray,
            Unit: "%",
            Format: MetricFormats.Percent,
            IsArray: true);

        // Because the bound is inclusive and steps are whole increments, (400, 705, 10) stops at
        // 700 and no sample lies past the end wavelength.
        for (var wavelength = startWavelength; wavelength <= endWavelength; wavelength += increment)
        {
            // The element id and ArrayLocation must both use the same zero-based position, so that
            // "SPECTRAL_400_700_10[3]" is the 430 nm sample of array "SPECTRAL_400_700_10".
            yield return new Metric(
                $"{arrayId}[{(wavelength - startWavelength) / increment}]",
                "color",
                Names($"{wavelength} nm", $"{wavelength} nm"),
                DataTypes.Decimal,
                Parent: arrayId,
                Unit: "%",
                ArrayLocation: (wavelength - startWavelength) / increment,
                Format: MetricFormats.Percent);
        }
    }

    /// <summary>
    /// Color values go under the "color" category as decimals, and only hue carries a unit.
    /// Instrument and measurement details go under "device" as strings.
    /// </summary>
    public static IEnumerable<Metric> StaticMetrics()
    {
        yield return DecimalMetric(LabL, "L*", "L*");
        yield return DecimalMetric(LabA, "a*", "a*");
        yield return DecimalMetric(LabB, "b*", "b*");
        yield return DecimalMetric(LabC, "C*", "C*");
        yield return DecimalMetric(LabH, "h°", "h°", unit: "°");
        yield return StringMetric(ObjectType, "Type", "Typ");
        yield return StringMetric(StandardName, "Standard", "Standard");
        yield return StringMetric(Geometry, "Geometry", "Geometrie");
        yield return StringMetric(Illuminant, "Illuminant/Observer", "Lichtart/Beobachter");
        yield return StringMetric(Aperture, "Aperture", "Blende");
        yield return StringMetric(Device, "Device", "Gerät");
        yield return StringMetric(SerialNumber, "Serial Number", "Seriennummer");
    }

    private static Metric DecimalMetric(string metricId, string englishName, string germanName, string? unit = null)
    {
        return new Metric(
            metricId,
            "color",
            Names(englishName, germanName),
            DataTypes.Decimal,
            Unit: unit);
    }

    private static Metric StringMetric(string metricId, string englishName, string germanName)
    {
        return new Metric(
            metricId,
            "device",
            Names(englishName, germanName),
            DataTypes.String);
    }

    /// <summary>
    /// Both English locales share one text, so any added locale must be given its own entry here.
    /// </summary>
    private static Dictionary<string, string> Names(string english, string german)
    {
        return new Dictionary<string, string>
        {
            ["en-US"] = english,
            ["en-GB"] = english,
            ["de-DE"] = german
        };
    }
}
