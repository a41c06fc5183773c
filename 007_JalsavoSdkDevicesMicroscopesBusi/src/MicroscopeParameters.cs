using System.Globalization;
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.Sdk.Devices.Microscopes.Business;

/// <summary>
///     Reads typed values out of the generic <see cref="DeviceOperationParameter"/> list. A missing or
///     unconvertible value comes back as null.
/// </summary>
internal static class MicroscopeParameters
{
    #region Parameter Names

    // ReSharper disable InconsistentNaming
    public const string Width = "width";
    public const string Height = "height";
    public const string Subtype = "subtype";
    public const string FlipHorizontal = "flipx";
    public const string FlipVertical = "flipy";
    public const string Rotation = "rotation";
    public const string ScaleName = "scale";
    public const string MicrometresPerPixel = "micrometresPerPixel";
    public const string Automatic = "auto";
    public const string Value = "value";
    public const string Control = "control";
    public const string Notes = "notes";
    public const string IncludeImage = "includeImage";
    // ReSharper restore InconsistentNaming

    #endregion

    #region Read

    /// <summary>
    ///     Reads a string.
    /// </summary>
    /// <param name="parameters"> The parameters to read. </param>
    /// <param name="key"> Parameter key. </param>
    /// <returns> The value, or null. </returns>
    public static string? GetString(this IEnumerable<DeviceOperationParameter>? parameters, string key)
    {
        // Blank strings count as absent; non-string values are converted with their own ToString.
        object? raw = Find(parameters, key);

        return raw switch
        {
            null   => null,
            string s => string.IsNullOrWhiteSpace(s) ? null : s,
            _        => raw.ToString()
        };
    } // GetString

    /// <summary>
    ///     Reads a boolean. Accepts native booleans and the usual textual and numeric spellings.
    /// </summary>
    /// <param name="parameters"> The parameters to read. </param>
    /// <param name="key"> Parameter key. </param>
    /// <returns> The value, or null. </returns>
    public static bool? GetBool(this IEnumerable<DeviceOperationParameter>? parameters, string key)
    {
        object? raw = Find(parameters, key);

        switch (raw)
        {
            case null:
                return null;

            case bool b:
                return b;

            case string s:
                // bool.TryParse accepts "true" and "false" in any case; "1" and "0" are also
                // accepted, while "yes" or "2" give null.
                if (bool.TryParse(s, out bool parsed))
                    return parsed;

                if (s.Equals("1", StringComparison.Ordinal))
                    return true;

                if (s.Equals("0", StringComparison.Ordinal))
                    return false;

                return null;

            default:
                // Non-string values such as an int 1 go through ToString and are not parsed as
                // "1", so numeric values give null here.
                return bool.TryParse(raw.ToString(), out bool parsedRaw) ? parsedRaw : null;
        } // switch
    } // GetBool

    /// <summary>
    ///     Reads an integer (rounding any fractional value).
    /// </summary>
    /// <param name="parameters"> The parameters to read. </param>
    /// <param name="key"> Parameter key. </param>
    /// <returns> The value, or null. </returns>
    public static int? GetInt(this IEnumerable<DeviceOperationParameter>? parameters, string key)
    {
        // A value that parses as a double but is out of int range makes the cast unreliable, so
        // GetInt suits only normal-sized values.
        double? value = parameters.GetDouble(key);

        // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
        return value.HasValue ? (int)Math.Round(value.Value) : null;
    } // GetInt

    /// <summary>
    ///     Reads a floating-point value, culture-invariantly.
    /// </summary>
    /// <param name="parameters"> The parameters to read. </param>
    /// <param name="key"> Parameter key. </param>
    /// <returns> The value, or null. </returns>
    public static double? GetDouble(this IEnumerable<DeviceOperationParameter>? parameters, string key)
    {
        object? raw = Find(parameters, key);

        switch (raw)
        {
            case null:   return null;
            case double d:  return d;
            case float f:   return f;
            case int i:     return i;
            case long l:    return l;
            case decimal m: return (double)m;
        } // switch

        // Invariant culture means "1.5" parses everywhere and "1,5" does not; this also reads
        // strings and other types.
        return double.TryParse(raw.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : null;
    } // GetDouble

    /// <summary>
    ///     Finds a parameter's raw value by key (case-insensitive).
    /// </summary>
    /// <param name="parameters"> The parameters to search. </param>
    /// <param name="key"> Parameter key. </param>
    /// <returns> The raw value, or null when absent. </returns>
    private static object? Find(IEnumerable<DeviceOperationParameter>? parameters, string key)
    {
        if (parameters is null)
            return null;

        // With duplicate keys the first match wins; a match whose Value is null reads the same as
        // a missing key.
        return parameters.FirstOrDefault(parameter => string.Equals(parameter.Key, key, StringComparison.OrdinalIgnoreCase))?.Value;
    } // Find

    #endregion
} // MicroscopeParameters
