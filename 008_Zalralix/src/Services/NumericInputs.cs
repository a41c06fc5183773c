namespace Zalralix.Services;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// Reads the numbers the Measurement Data Model chooses from, out of a measurement's own data,
/// and keys the network's cache entry by those values.
/// </summary>
public static class NumericInputs {
    /// <summary>The values of the given metrics in the order given, NaN where one is missing or not a number.</summary>
    public static float[] Read(CompactMeasurement measurement, IReadOnlyList<string> metricIds)
        => [.. metricIds.Select(metricId => ToFloat(measurement.GetDataFor(metricId)))];

    /// <summary>True when the measurement carries a finite value for at least one of them.</summary>
    public static bool CarriesAny(CompactMeasurement measurement, IReadOnlyList<string> metricIds)
        => metricIds.Any(metricId => float.IsFinite(ToFloat(measurement.GetDataFor(metricId))));

    /// <summary>The cache key for one image with one set of values: the image's own key and a digest of the values, in their order.</summary>
    public static string ImageKey(string imageKey, float[] values) {
        // "R" in the invariant culture gives each value one fixed text, so equal values in equal
        // order always give the same key. NaN is written as "NaN" and still keys.
        string joined = string.Join(";", values.Select(value => value.ToString("R", CultureInfo.InvariantCulture)));
        // Only the first 16 hex digits, 64 bits of the SHA-256 digest, are kept to keep the key
        // short.
        string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(joined)))[..16];
        return imageKey + "::n" + hash;
    }

    /// <summary>
    /// Narrowing to float can lose precision, and doubles beyond float's range become infinities,
    /// which CarriesAny does not count.
    /// </summary>
    private static float ToFloat(object? value) => value switch {
        null => float.NaN,
        double d => (float)d,
        float f => f,
        decimal m => (float)m,
        int i => i,
        long l => l,
        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) => (float)parsed,
        IConvertible c => TryConvert(c),
        _ => float.NaN
    };

    private static float TryConvert(IConvertible convertible) {
        try { return (float)convertible.ToDouble(CultureInfo.InvariantCulture); }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException) { return float.NaN; }
    }
}
