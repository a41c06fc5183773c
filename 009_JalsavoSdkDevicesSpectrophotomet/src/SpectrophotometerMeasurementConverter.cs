/*
 * Turns one reading into a two-level tree: a task root whose Components list holds a flat leaf for
 * each colour coordinate of each condition, plus optional gloss and spectral leaves. Convert
 * creates the root with an empty list and AddSingle appends to it, so AddSingle only works on
 * roots built that way.
 */
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.Sdk.Devices.Spectrophotometers.Business.DTOs;
using Konicaminolta;

namespace Jalsavo.Sdk.Devices.Spectrophotometers.Business;

/// <summary>
/// Maps the device-independent <see cref="SpectrophotometerReading"/> onto a DataVault
/// <see cref="MeasurementComponent"/> tree: one task root with one single-value leaf per
/// identifier, suffixed with the measurement condition where one applies.
/// </summary>
internal static class SpectrophotometerMeasurementConverter
{
    public static MeasurementComponent Convert(SpectrophotometerReading reading)
    {
        var root = new MeasurementComponent
        {
            Type = MeasurementTypes.Task,
            Name = "Measurement",
            SourceIdentifier = IdHelpers.GetUniqueId(),
            Timestamp = reading.Timestamp,
            SourceTimestamp = reading.Timestamp,
            Components = [],
        };

        foreach (var condition in reading.Conditions)
        {
            // Every leaf name from this condition ends in this suffix, so a condition named X
            // yields names such as "LAB_L@X".
            string s = "@" + condition.Condition;
            // Each colour space needs at least three values, read at indexes 0 to 2; a shorter or
            // missing entry adds no leaves for that space.
            if (condition.ColorValues.TryGetValue(ColorSpace.LAB, out var lab) && lab.Count >= 3)
            {
                AddSingle(root, "LAB_L" + s, lab[0], reading.Timestamp);
                AddSingle(root, "LAB_A" + s, lab[1], reading.Timestamp);
                AddSingle(root, "LAB_B" + s, lab[2], reading.Timestamp);
            }

            if (condition.ColorValues.TryGetValue(ColorSpace.XYZ, out var xyz) && xyz.Count >= 3)
            {
                AddSingle(root, "XYZ_X" + s, xyz[0], reading.Timestamp);
                AddSingle(root, "XYZ_Y" + s, xyz[1], reading.Timestamp);
                AddSingle(root, "XYZ_Z" + s, xyz[2], reading.Timestamp);
            }

            // For LCh only C (index 1) and h (index 2) become leaves; index 0 is not emitted.
            if (condition.ColorValues.TryGetValue(ColorSpace.LCh, out var lch) && lch.Count >= 3)
            {
                AddSingle(root, "LCH_C" + s, lch[1], reading.Timestamp);
                AddSingle(root, "LCH_H" + s, lch[2], reading.Timestamp, unit: "°");
            }

            // For Yxy only the chromaticities x and y at indexes 1 and 2 are emitted.
            if (condition.ColorValues.TryGetValue(ColorSpace.Yxy, out var yxy) && yxy.Count >= 3)
            {
                AddSingle(root, "YXY_CX" + s, yxy[1], reading.Timestamp);
                AddSingle(root, "YXY_CY" + s, yxy[2], reading.Timestamp);
            }

            if (condition.ColorValues.TryGetValue(ColorSpace.HunterLab, out var hLab) && hLab.Count >= 3)
            {
                AddSingle(root, "HLAB_L" + s, hLab[0], reading.Timestamp);
                AddSingle(root, "HLAB_A" + s, hLab[1], reading.Timestamp);
                AddSingle(root, "HLAB_B" + s, hLab[2], reading.Timestamp);
            }
        }

        // Gloss is added once per reading, outside the condition loop, so its name has no
        // condition suffix.
        if (reading.Gloss is { } gloss)
        {
            AddSingle(root, "GLOSS60_KM", gloss, reading.Timestamp, unit: "GU");
        }

        if (reading.Spectral is { Count: > 0 } spectral)
        {
            // The values are copied into a new list, so later changes to the reading's list do not
            // reach the stored leaf.
            AddSingle(root, "SPECTRAL", new List<double>(spectral), reading.Timestamp, unit: "%");

            // Wavelengths are start plus index times pitch; start 400 and pitch 10 with 31 values
            // give 400 to 700. A pitch of zero or less adds no wavelength leaf.
            if (reading.WaveLengthPitch > 0)
            {
                List<double>? wavelengths = [
                    .. Enumerable.Range(0, spectral.Count)
                        .Select(index => reading.WaveLengthStart + index * reading.WaveLengthPitch)
                ];
                AddSingle(root, "SPECTRAL_WAVELENGTHS", wavelengths, reading.Timestamp, unit: "nm");
            }
        }

        return root;
    }

    /// <summary>
    /// The name also serves as SourceIdentifier, and a null unit leaves Metadata null rather than
    /// empty.
    /// </summary>
    private static void AddSingle(MeasurementComponent root, string name, object? value, DateTimeOffset timestamp,
        string? unit = null)
    {
        root.Components!.Add(new MeasurementComponent
        {
            Type = MeasurementTypes.Single,
            Name = name,
            SourceIdentifier = name,
            Timestamp = timestamp,
            Data = new SingleMeasurementData { Value = value },
            Metadata = unit is not null ? new Metadata<MeasurementComponent> { Unit = unit } : null,
        });
    }
}
