/*
 * Builds one root curve component whose children are single-value components, one per quantity.
 * For each colour condition in the reading, a SpectralColorimetry turns the reflectance into XYZ
 * against that condition's white point, and Lab, LCH, chromaticity and HunterLab values are
 * derived from it. Each child is named with a quantity prefix plus an "@" suffix built by
 * ConditionKey. The spectral curve and its wavelengths are appended once, after all conditions.
 */
using System.Globalization;
using System.Text.RegularExpressions;

using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SolneLia.Business.Colour;

using HunterB = Jalsavo.Sdk.Devices.HunterLab.Business;
using DataVaultB = Jalsavo.DataVault.Entities.Business;

namespace Jalsavo.Sdk.Devices.HunterLab.Business;

using HunterLab = Jalsavo.SolneLia.Business.Colour.HunterLab;

/// <summary>
/// Turns a decoded ColorFlex reading into SDK measurement components: spectral reflectance, plus
/// tristimulus values, CIE L*a*b*, LCH, HunterLab and chromaticity colour quantities for every returned lighting and
/// observer condition.
/// </summary>
internal static partial class ColorFlexMeasurementConverter
{
    public static DataVaultB.Measurements.MeasurementComponent Convert(HunterB.DTOs.ColorFlexReading reading)
    {
        DateTimeOffset timestamp = reading.Timestamp;

        var root = new DataVaultB.Measurements.MeasurementComponent
        {
            Type = MeasurementTypes.Curve,
            Name = "Measurement"
        };

        // The root gets a fresh unique identifier per conversion, while each child uses its own
        // name as its source identifier.
        root.SourceIdentifier = IdHelpers.GetUniqueId();
        root.Timestamp = timestamp;
        root.SourceTimestamp = timestamp;
        // This list must exist before any AddSingle call, because AddSingle appends straight into
        // it.
        root.Components = new List<DataVaultB.Measurements.MeasurementComponent>();

        foreach (ColourConditions conditions in reading.Conditions)
        {
            SpectralColorimetry? colorimetry = SpectralColorimetry.For(reading.Wavelengths, conditions);
            // When the spectral data cannot be evaluated for a condition, that condition is
            // skipped and yields no components.
            if (colorimetry is null)
            {
                continue;
            }

            (double X, double Y, double Z) tristimulus = colorimetry.Xyz(reading.Reflectance);
            (double X, double Y, double Z) white = colorimetry.White;

            // CIE Lab and HunterLab are both computed from the same tristimulus values and the
            // same white point.
            CieLab lab = CieLab.FromXyz(tristimulus.X, tristimulus.Y, tristimulus.Z, white.X, white.Y, white.Z);
            HunterLab hunter = HunterLab.FromXyz(tristimulus.X, tristimulus.Y, tristimulus.Z, white.X, white.Y, white.Z);
            // For an illuminant "FL2", the suffix begins "@F2/", followed by the observer.
            string condition = '@' + ConditionKey(conditions);

            AddSingle(root, "LAB_L" + condition, lab.L, timestamp);
            AddSingle(root, "LAB_A" + condition, lab.A, timestamp);
            AddSingle(root, "LAB_B" + condition, lab.B, timestamp);
            AddSingle(root, "XYZ_X" + condition, tristimulus.X, timestamp);
            AddSingle(root, "XYZ_Y" + condition, tristimulus.Y, timestamp);
            AddSingle(root, "XYZ_Z" + condition, tristimulus.Z, timestamp);
            AddSingle(root, "LCH_C" + condition, lab.Chroma, timestamp);
            AddSingle(root, "LCH_H" + condition, lab.HueAngle, timestamp, "°");
            double sum = tristimulus.X + tristimulus.Y + tristimulus.Z;
            // Chromaticity is written only when X+Y+Z is positive, so an all-zero reading has no
            // YXY components. For example, X=20, Y=30, Z=50 gives x=0.2 and y=0.3.
            if (sum > 0)
            {
                AddSingle(root, "YXY_CX" + condition, tristimulus.X / sum, timestamp);
                AddSingle(root, "YXY_CY" + condition, tristimulus.Y / sum, timestamp);
            }
            AddSingle(root, "HLAB_L" + condition, hunter.L, timestamp);
            AddSingle(root, "HLAB_A" + condition, hunter.A, timestamp);
            AddSingle(root, "HLAB_B" + condition, hunter.B, timestamp);
        }

        // Spectral reflectance in percent, followed by its wavelengths.
        AddSingle(root, "SPECTRAL", reading.Reflectance.Select(v => v * 100).ToList(), timestamp, "%");
        // The wavelength list keeps the same order as the reflectance list, so each index pairs
        // one value with one wavelength.
        AddSingle(root, "SPECTRAL_WAVELENGTHS", reading.Wavelengths.ToList(), timestamp, "nm");

        return root;
    }

    /// <summary>
    /// Component-name stem for one colour condition: "&lt;Illuminant&gt;/&lt;observer&gt;".
    /// CIE fluorescent-series illuminant names are shortened by dropping the "L" ("FL7" -> "F7").
    /// </summary>
    internal static string ConditionKey(ColourConditions conditions)
    {
        // Only a full match such as "FL12" becomes "F12"; names like "D65" or "F7" pass through
        // unchanged.
        string light = CieFluorescentName().IsMatch(conditions.Illuminant)
            ? "F" + conditions.Illuminant[2..]
            : conditions.Illuminant;
        // Invariant culture makes the observer's formatting independent of the machine's locale.
        return string.Create(CultureInfo.InvariantCulture, $"{light}/{conditions.Observer}");
    }

    /// <summary>Matches a CIE fluorescent-series illuminant name such as "FL2".</summary>
    [GeneratedRegex(@"^FL\d+$")]
    private static partial Regex CieFluorescentName();

    /// <summary>
    /// When no unit is given, the component is created with no Metadata at all.
    /// </summary>
    private static void AddSingle(DataVaultB.Measurements.MeasurementComponent root, string name, object? value, DateTimeOffset timestamp, string? unit = null)
    {
        root.Components.Add(new DataVaultB.Measurements.MeasurementComponent
        {
            Type = MeasurementTypes.Single,
            Name = name,
            SourceIdentifier = name,
            Timestamp = timestamp,
            Data = new DataVaultB.Measurements.SingleMeasurementData { Value = value },
            Metadata = unit is null ? null : new DataVaultB.Measurements.Metadata<DataVaultB.Measurements.MeasurementComponent> { Unit = unit }
        });
    }
}
