/*
 * Merges operator-supplied key/value parameters onto an existing set of four calibration targets
 * and returns a new record; the old one is left as it is. Apply reads each known key through Read.
 * Read keeps the current value when the key is absent and otherwise converts the raw value through
 * TryConvert. If any value cannot become a finite double, Apply throws and no partial update comes
 * back. UnusedKeys checks supplied keys against the same Keys array.
 */
namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Errors;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;

/// <summary>
/// Operator-tunable Aesthetix calibration targets, read from
/// DeviceOperationParameter keys.
/// </summary>
/// <param name="Gloss">Gloss calibration target.</param>
/// <param name="VisualContrast">Visual contrast calibration target.</param>
/// <param name="RadianceFactor">Radiance factor calibration target.</param>
/// <param name="Height">Height calibration target.</param>
public sealed record AesthetixCalibrationTargets(double Gloss, double VisualContrast, double RadianceFactor, double Height)
{
    public const string GlossKey = "gloss";

    public const string VisualContrastKey = "visualContrast";

    public const string RadianceFactorKey = "radianceFactor";

    public const string HeightKey = "height";

    /// <summary>
    /// Apply reads these four keys and UnusedKeys compares against them, so a new target key must
    /// be added here too or it will be reported as unused.
    /// </summary>
    private static readonly string[] Keys = [GlossKey, VisualContrastKey, RadianceFactorKey, HeightKey];

    /// <summary>
    /// Applies the parameters an operator supplied over <paramref name="current"/>.
    /// Absent keys leave the current target unchanged.
    /// </summary>
    /// <exception cref="DeviceCommunicationException">A target value is not a number.</exception>
    public static AesthetixCalibrationTargets Apply(IReadOnlyCollection<DeviceOperationParameter>? parameters, AesthetixCalibrationTargets current)
    {
        // The new record is built only after all four reads succeed, so a bad value under any key
        // leaves the caller holding its current targets.
        return new AesthetixCalibrationTargets(
            Read(parameters, GlossKey, current.Gloss),
            Read(parameters, VisualContrastKey, current.VisualContrast),
            Read(parameters, RadianceFactorKey, current.RadianceFactor),
            Read(parameters, HeightKey, current.Height));
    }

    /// <summary>The supplied parameter keys this calibration does not interpret.</summary>
    public static IReadOnlyList<string> UnusedKeys(IReadOnlyCollection<DeviceOperationParameter>? parameters)
    {
        // A null collection yields an empty list. Matching is ordinal and case-sensitive, so
        // "Gloss" counts as unused, and an unknown key supplied twice is listed twice.
        return parameters?.Select(parameter => parameter.Key).Where(key => !Keys.Contains(key)).ToList() ?? [];
    }

    private static double Read(IReadOnlyCollection<DeviceOperationParameter>? parameters, string key, double current)
    {
        // Only the first parameter with a matching key counts, and later duplicates are ignored. A
        // null collection also gives null here.
        DeviceOperationParameter? parameter = parameters?.FirstOrDefault(item => item.Key == key);
        if (parameter == null)
        {
            return current;
        }

        // For example, gloss = "abc" throws E92 with a message quoting "abc", and a null value is
        // quoted as "null".
        return TryConvert(parameter.Value, out double value)
            ? value
            : throw new DeviceCommunicationException(
                AesthetixErrorCodes.E92InvalidCalibrationTarget,
                $"The calibration target \"{key}\" must be a number, but was \"{parameter.Value ?? "null"}\". No calibration target was changed.",
                ExceptionCategory.UserError);
    }

    private static bool TryConvert(object? raw, out double value)
    {
        // Numeric types convert directly. Plain strings and JSON strings parse with the invariant
        // culture, so "1.5" succeeds but "1,5" fails. A JSON number that TryGetDouble rejects, and
        // any other type, falls through to NaN.
        value = raw switch
        {
            double d => d,
            float or decimal or int or long or short or byte or sbyte or ushort or uint or ulong
                => Convert.ToDouble(raw, CultureInfo.InvariantCulture),
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            JsonElement { ValueKind: JsonValueKind.Number } element when element.TryGetDouble(out var parsed) => parsed,
            JsonElement { ValueKind: JsonValueKind.String } element
                when double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => double.NaN,
        };

        // NaN and infinities are rejected, which also catches strings such as "NaN", "Infinity" or
        // "1e999" that double.TryParse accepts.
        return double.IsFinite(value);
    }
}
