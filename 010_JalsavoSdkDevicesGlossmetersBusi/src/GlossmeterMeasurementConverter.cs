using System.Globalization;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.Sdk.Devices.Glossmeters.Business.DTOs;

namespace Jalsavo.Sdk.Devices.Glossmeters.Business;

/// <summary>
/// Builds a <c>MeasurementComponent</c> from a parsed <see cref="GlossmeterFrame"/>. Unit mapping is
/// sourced from <see cref="GlossmeterUnitMap"/>, and hidden keys (plus, for the Detailometer, its
/// extra hidden keys) are excluded. Numeric values are emitted as <c>double</c> where parseable
/// (culture-invariant) and as strings otherwise so the receiver can detect failed reads.
/// </summary>
internal static class GlossmeterMeasurementConverter
{
    /// <summary>Finished measurement component containing scalar leaves and, when present and the device is not a Detailometer, an extra gonio branch.</summary>
    public static MeasurementComponent Convert(GlossmeterFrame frame, string deviceCode)
    {
        // A new set per call so the Detailometer additions never leak into the shared hidden list.
        var hidden = new HashSet<string>(GlossmeterUnitMap.HiddenValues, StringComparer.Ordinal);
        // "DO" is the Detailometer code.
        if (deviceCode == "DO")
        {
            foreach (var key in GlossmeterUnitMap.DetailometerHiddenValues)
            {
                hidden.Add(key);
            }
        }

        var root = new MeasurementComponent
        {
            Type = MeasurementTypes.Measurement,
            Name = "Measurement",
            SourceIdentifier = IdHelpers.GetUniqueId(),
            Timestamp = frame.Timestamp,
            SourceTimestamp = frame.Timestamp,
            Components = new List<MeasurementComponent>(),
        };

        foreach (var (name, value) in frame.Values)
        {
            if (hidden.Contains(name))
            {
                continue;
            }

            // A GLOSS85 reading of exactly zero is dropped when GLOSS20 plus GLOSS60 is positive,
            // e.g. 20=12.4, 60=0, 85=0 drops 85; if both are 0 or unparsable the zero is kept.
            if (ShouldDropGloss85Zero(name, value, frame.Values))
            {
                continue;
            }

            root.Components.Add(new MeasurementComponent
            {
                Type = MeasurementTypes.Value,
                Name = name,
                SourceIdentifier = name,
                Timestamp = frame.Timestamp,
                Data = new SingleMeasurementData { Value = ParseValue(value) },
                Metadata = BuildUnitMetadata(name),
            });
        }

        // Detailometer frames never get the gonio curve, even when gonio points were parsed.
        if (frame.GonioPoints.Count > 0 && deviceCode != "DO")
        {
            // Points keep the order they appeared in the frame; names are the angle with up to two
            // decimals, e.g. 20.5 gives "20.5" and 20 gives "20".
            var gonio = new MeasurementComponent
            {
                Type = MeasurementTypes.Curve,
                Name = "Goniometer",
                SourceIdentifier = "gonio",
                Timestamp = frame.Timestamp,
                Components = frame.GonioPoints.Select(point => new MeasurementComponent
                {
                    Type = MeasurementTypes.Value,
                    Name = point.Angle.ToString("0.##", CultureInfo.InvariantCulture),
                    SourceIdentifier = "gonio.point",
                    Data = new SingleMeasurementData { Value = point.Value },
                }).ToList(),
            };
            root.Components.Add(gonio);
        }

        return root;
    }

    /// <summary>Drops a zero <c>GLOSS85</c> value when <c>GLOSS20</c> or <c>GLOSS60</c> contributed in the same frame.</summary>
    private static bool ShouldDropGloss85Zero(string name, string value, IReadOnlyDictionary<string, string> all)
    {
        static double Sum(IReadOnlyDictionary<string, string> dict, string key) =>
            dict.TryGetValue(key, out var raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0d;

        // Matches any key containing GLOSS85 in any case, while the GLOSS20 and GLOSS60 lookups
        // require exact keys.
        if (!name.Contains("GLOSS85", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || parsed != 0)
        {
            return false;
        }

        return Sum(all, "GLOSS20") + Sum(all, "GLOSS60") > 0;
    }

    /// <summary>
    /// Unparsable text stays a string so a failed read remains visible downstream.
    /// </summary>
    private static object ParseValue(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number
            : value;

    private static IMetadata<MeasurementComponent>? BuildUnitMetadata(string name)
    {
        var unit = GlossmeterUnitMap.GetUnit(name);
        // No unit metadata is attached when the map has no unit for the key.
        if (string.IsNullOrEmpty(unit))
        {
            return null;
        }

        return new Metadata<MeasurementComponent> { Unit = unit };
    }
}
